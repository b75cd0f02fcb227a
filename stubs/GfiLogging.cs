// Stand-in for the server's logging library (GfiLogging): each call writes one timestamped line
// to the console.
using System;

namespace GfiLogging
{
    public static class GFILog
    {
        public static void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        static void Write(string level, string format, object[] args)
        {
            // Messages hold GUIDs in braces, so they are formatted only when arguments are given.
            string text = args.Length > 0 ? string.Format(format, args) : format;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
