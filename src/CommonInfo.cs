/*
 * Reads installation settings once into static fields the first time the class is touched, then
 * serves them through read-only static properties. Initialize returns early once a data folder
 * path is stored, so later calls do nothing unless that first read came back empty.
 * RebootAfterInstall reads the reboot flag and message again on each access, so RebootMessage
 * holds whatever that property or Initialize read last.
 */
using System;
using ESECCrmi;
using ESECCrmi.Settings;

namespace Deployment
{
    class CommonInfo
    {
        #region Fields
        static string dataFolderPath = null;
        static string debugFolderPath = null;
        static string policiesFolderPath = null;
        static string agentFolderPath = null;
        static string languageId = null;
        static int currentVersion = -1;
        static int currentBuild = -1;
        static bool rebootAfterInstall = false;
        static string rebootMessage = null;
        #endregion

        #region Class Constructors
        static CommonInfo()
        {
            Initialize();
        }
        #endregion

        internal static void Initialize()
        {
            // The data folder path also marks "already loaded": when DataDir is empty, each later
            // call reads every setting again.
            if (!string.IsNullOrEmpty(dataFolderPath))
                return;
            
            Branding brand = new Branding();
            CRMIIni ini = new CRMIIni();
            CustomMessages cmessages = new CustomMessages();

            dataFolderPath = ini.GetProperty("DataDir");
            policiesFolderPath = dataFolderPath + "\\Policies";
            // The agent folder comes from the install path, not from the data folder as the
            // policies folder does.
            agentFolderPath = ini.GetProperty("Path") + "\\Agent";
            languageId = ini.GetProperty("LanguageID");
            debugFolderPath = ini.GetProperty("LogDir");
            currentVersion = 4;
            currentBuild = 0;

            Int32.TryParse((string)brand.GetProperty("ProductMajorVer"), out currentVersion);
            Int32.TryParse(ini.GetProperty("Build"), out currentBuild);

            rebootMessage = cmessages.GetText("RebootMessage");
            // The flag is true only when the "show" attribute of RebootMessage is exactly "1"; any
            // other text gives false.
            rebootAfterInstall = cmessages.GetProperty("RebootMessage", "show") == "1";
        }

        #region Public properties
        public static string DataFolderPath
        {
            get { return dataFolderPath; }
        }

        public static string DebugFolderPath
        {
            get { return debugFolderPath; }
        }

        public static string PoliciesFolderPath
        {
            get { return policiesFolderPath; }
        }

        public static string AgentFolderPath
        {
            get { return agentFolderPath; }
        }

        public static string LanguageId
        {
            get { return languageId; }
        }

        public static int CurrentVersion
        {
            get { return currentVersion; }
        }

        public static int CurrentBuild
        {
            get { return currentBuild; }
        }

        public static bool RebootAfterInstall
        {
            get 
            {
                // Reading again on each get means later changes to the custom messages take
                // effect; if the read throws, the error is logged and the last known value is
                // returned.
                try
                {
                    CustomMessages cmessages = new CustomMessages();
                    rebootAfterInstall = cmessages.GetProperty("RebootMessage", "show") == "1";
                    // This also refreshes the message text, so reading this property before
                    // RebootMessage keeps the two in step.
                    rebootMessage = cmessages.GetText("RebootMessage");
                }
                catch (Exception ex)
                {
                    GfiLogging.GFILog.LogError(ex.Message);
                }
                return rebootAfterInstall; 
            }
        }

        public static string RebootMessage
        {
            get { return rebootMessage; }
        }
        #endregion
    }
}
