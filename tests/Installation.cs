using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the working folder, CRMI.ini and the registry of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deployment.Tests
{
    /// <summary>
    /// An installation of the tests' own: CRMI.ini beside Deployment.exe, a new working folder
    /// holding Data\, Agent\ and Windows\Temp (the paths in CRMI.ini are relative), and a registry
    /// folder of its own.
    /// </summary>
    static class Installation
    {
        static Installation()
        {
            // Mono reads it at the first registry access of the process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "deployment-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A record of Computers.xml whose id is "id-" and its name.
        /// </summary>
        public static string Computer(string name, bool pending, double schedule, int deploymentType = 0)
        {
            return string.Format("<Computer ComputerGuid=\"id-{0}\" ComputerName=\"{0}\" PolicyGuid=\"policy\" " +
                "PendingDeployment=\"{1}\" ScheduleDeployment=\"{2}\" DeploymentType=\"{3}\" ExtraData=\"\" />",
                name, pending, schedule.ToString(System.Globalization.CultureInfo.InvariantCulture), deploymentType);
        }

        public static double Due
        {
            get { return DateTime.Now.AddMinutes(-1).ToOADate(); }
        }

        public static void Create(int deploymentThreads, params string[] computers)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CRMI.ini"),
                "[CRMI]\nPath=.\nDataDir=Data\nLogDir=Logs\nLanguageID=1033\nBuild=120\n[Branding]\nProductMajorVer=4\n" +
                "[AdvancedSettings]\ndeploymentThreads=" + deploymentThreads + "\ndeploymentTimeout=5000\n");
            Environment.CurrentDirectory = NewFolder();
            Directory.CreateDirectory(Path.Combine("Data", "Policies"));
            File.WriteAllText(Path.Combine("Data", "Computers.xml"), "<Computers>" + string.Concat(computers) + "</Computers>");
            File.WriteAllText(Path.Combine("Data", "Policies", "policy.xml"), "<Policy><LogonCredentials inherit=\"1\" /></Policy>");
            File.WriteAllText(Path.Combine("Data", "CustomMessages.xml"),
                "<CustomMessages><RebootMessage show=\"1\">Restarting</RebootMessage></CustomMessages>");
            Directory.CreateDirectory(Path.Combine("Windows", "Temp"));
            Directory.CreateDirectory("Agent");
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent")))
            {
                File.Copy(file, Path.Combine("Agent", Path.GetFileName(file)));
            }
        }

        public static ESECCrmi.Computer Record(string name)
        {
            return new ESECCrmi.Computers().GetComputer("id-" + name);
        }

        public static void ClearRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("HARDWARE", false);
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
