/*
 * Reads a machine's registry through a RemoteRegistry to find its Windows folder and version,
 * whether its processor is 64-bit, and which agent generation (4, 3 or 2) is installed, with that
 * agent's build, folders, last update time and extra data; it can also write extra data or a
 * computer ID back. GatherInformation must run first: it resets state and calls
 * LoadWindowsInformation, which sets isRedirectionRequired, before LoadESECInformation, which uses
 * that flag to choose Wow6432Node or plain paths. SaveExData and SaveData read the same flag.
 * Gathering failures are rethrown as RemoteInformationException; saving failures are only logged.
 */
using System;
using Microsoft.Win32;
using GfiLogging;

namespace Deployment.NetUtils
{
    internal class RemoteInformation
    {
        /// <summary>
        /// Holds -1 when no agent key was found, otherwise 4, 3 or 2 as set by LoadESECInformation;
        /// IsAgentInstalled tests only this field.
        /// </summary>
        private int agentVersion;
        private int agentBuildNumber;
        private string agentFolder;
        private string agentDataFolder;
        private DateTime agentLastUpdated;
        private string extraData;
        private string windowsFolder;
        private string windowsVersion;
        /// <summary>
        /// True only for a 64-bit processor whose Windows version gives Major*10+Minor below 52;
        /// then every agent key is read and written under its Wow6432Node path.
        /// </summary>
        private bool isRedirectionRequired;
        private bool isX64;

        public int AgentVersion
        {
            get
            {
                return agentVersion;
            }
        }

        public int AgentBuildNumber
        {
            get
            {
                return agentBuildNumber;
            }
        }

        public string AgentFolder
        {
            get
            {
                return agentFolder;
            }
        }

        public string AgentDataFolder
        {
            get
            {
                return agentDataFolder;
            }
        }

        public string WindowsFolder
        {
            get
            {
                return windowsFolder;
            }
        }

        public string WindowsVersion
        {
            get
            {
                return windowsVersion;
            }
        }

        public DateTime AgentLastUpdated
        {
            get
            {
                return agentLastUpdated;
            }
        }

        public bool IsAgentInstalled
        {
            get
            {
                // Before GatherInformation has run the field still holds 0, so this returns true;
                // call GatherInformation first.
                return agentVersion != -1;
            }
        }

        public string ExtraData
        {
            get
            {
                return extraData;
            }
        }

        public bool IsX64System
        {
            get
            {
                return isX64;
            }
        }

        public void GatherInformation(RemoteRegistry registry)
        {
            // init
            agentVersion = -1;
            agentBuildNumber = -1;
            agentFolder = "";
            agentDataFolder = "";
            windowsFolder = "";
            // Cleared here so that when the processor key cannot be opened, the plain
            // (non-Wow6432Node) paths are used.
            isRedirectionRequired = false;

            try
            {
                GFILog.LogInfo("Gathering windows information...");

                // gather windows information
                LoadWindowsInformation(registry);

                GFILog.LogInfo("Gathering information about ESEC...");

                // gather ESEC information
                LoadESECInformation(registry);

            }
            catch (Exception e)
            {
                // Any failure, such as a registry value of the wrong type or a Windows version
                // that does not parse, reaches the caller wrapped, with the original as the inner
                // exception.
                throw new RemoteInformationException(e.Message, e);
            }



        }

        public void SaveExData(RemoteRegistry registry, string extraData)
        {
            try
            {
                // Writes under the version 4 root key whatever agentVersion holds, so this depends
                // on GatherInformation having set the redirection flag; a missing AgentSettings
                // key means nothing is written.
                if (isRedirectionRequired)
                    SaveESECExtraData(registry, extraData, RegistryPaths.EndPointSecurity4RootKey64);
                else
                    SaveESECExtraData(registry, extraData, RegistryPaths.EndPointSecurity4RootKey);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller cannot tell whether the value was
                // written.
                GFILog.LogError(e.Message);
               
            }

        }

        public void SaveData(RemoteRegistry registry, string computerID)
        {
            try
            {
                // Same key choice as SaveExData, but the ComputerID value goes into the Config
                // subkey of AgentSettings; errors are likewise only logged.
                if (isRedirectionRequired)
                    SaveComputerId(registry, computerID, RegistryPaths.EndPointSecurity4RootKey64);
                else
                    SaveComputerId(registry, computerID, RegistryPaths.EndPointSecurity4RootKey);
            }
            catch (Exception e)
            {
                GFILog.LogError(e.Message);

            }
        }

        public override string ToString()
        {
            // Leaves out the agent folder, last update time, extra data and the 64-bit flag.
            return string.Format("AgentVersion: {0} " +
                      "AgentBuildNumber: {1} " +
                      "AgentDataFolder: {2} " +
                      "WindowsVersion: {3} " +
                      "WindowsFolder: {4}", agentVersion, agentBuildNumber, agentDataFolder, windowsVersion, windowsFolder);

        }

        #region Private Methods
        private void LoadWindowsInformation(RemoteRegistry registry)
        {

            // If this key cannot be opened, windowsFolder stays empty and windowsVersion keeps
            // whatever it held before.
            RegistryKey key = registry.OpenSubKey(RegistryPaths.WindowsCurrentVersionKey);
            if (key != null)
            {
                // get windows parameters
                windowsFolder = (string)key.GetValue(RegistryPaths.SystemRoot, "");
                // The cast throws InvalidCastException if the value is stored as anything but a
                // string.
                windowsVersion = (string)key.GetValue(RegistryPaths.WindowsCurrentVersion, "");

                key.Close();
            }
            

            key = registry.OpenSubKey(RegistryPaths.WindowsProcessorVersionKey);
           
            if (key != null)
            {
                try
                {
                    string processorVersion = (string)key.GetValue(RegistryPaths.ProcessorVersion, "");
                    GFILog.LogInfo("Processor identifier {0}", processorVersion);

                    // The first word of the identifier decides the bitness: for "x86 Family 6
                    // Model 15" pos is 3, the prefix is "x86" and isX64 is false. With no space
                    // pos is -1 and Substring throws, which GatherInformation rewraps.
                    int pos = processorVersion.IndexOf(' ');

                    isX64 = processorVersion.Substring(0,pos).IndexOf("64") != -1;

                    // the beginning of processorVersion will be an information about processor Bits( 32 or 64)
                    isRedirectionRequired = isX64;
                    GFILog.LogInfo("Processor is64 {0}", isRedirectionRequired);

                    if (isRedirectionRequired)
                    {
                        // The computer's own Windows version, as its registry reports it.
                        Version osVersion = new Version(windowsVersion);
                        GFILog.LogInfo("Current OS {0}.{1}", osVersion.Major, osVersion.Minor);
                        // We have a 64 bit system
                        // so we need to see if registry redirection is enabled
                        if (osVersion.Major * 10 + osVersion.Minor >= 52)
                        {
                            GFILog.LogInfo("Registry redirection is enabled");
                            isRedirectionRequired = false;
                        }
                    }
                }
                finally
                {
                    // Closes the key even when parsing the identifier or the version throws.
                    key.Close();
                }
                
            }
          

        }

        private void LoadESECInformation(RemoteRegistry registry)
        {
            string uninstallationBase = "";
            string installerProductsBase = "";

            //Solution - select redirectred part of registry and try to find the agent installation
            if (isRedirectionRequired)
            {
                uninstallationBase = RegistryPaths.WindowsUninstallKey64;
                installerProductsBase = RegistryPaths.WindowsInstallerKey64;

            }

            else
            {
                uninstallationBase = RegistryPaths.WindowsUninstallKey;
                installerProductsBase = RegistryPaths.WindowsInstallerKey;
            }

            // These two product-ID checks only log; they never change agentVersion.
            if (registry.KeyExists(installerProductsBase + ProductGuids.EndPointSecurity4AgentProductId))
                GFILog.LogInfo("The ESEC4 Product ID key was found in the registry");
            else if (registry.KeyExists(installerProductsBase + ProductGuids.EndPointSecurity3AgentProductId))
                    GFILog.LogInfo("The ESEC3 Product ID key was found in the registry");

            

            // Checks run newest first and the first match wins: if both the version 4 and version
            // 3 uninstall keys exist, agentVersion is 4. With none of the three present,
            // agentVersion stays -1 and no build information is loaded.
            if (registry.KeyExists(uninstallationBase + ProductGuids.EndPointSecurity4Agent))
            {
                agentVersion = 4;

                if (isRedirectionRequired)
                {
                    LoadESECBuildInformation(registry, RegistryPaths.EndPointSecurity4RootKey64);
                }
                else
                {
                    LoadESECBuildInformation(registry, RegistryPaths.EndPointSecurity4RootKey);
                }
            }
            else if (registry.KeyExists(uninstallationBase + ProductGuids.EndPointSecurity3Agent))
            {
                agentVersion = 3;

                if (isRedirectionRequired)
                {
                    LoadESECBuildInformation(registry, RegistryPaths.EndPointSecurity3RootKey64);
                }
                else
                {
                    LoadESECBuildInformation(registry, RegistryPaths.EndPointSecurity3RootKey); 
                }


            }
            else if (registry.KeyExists(uninstallationBase + ProductGuids.LanguardPSCAgent))
            {
                // Generation 2 reads its settings from the LPSC2 root key.
                agentVersion = 2;

                if (isRedirectionRequired)
                {
                    LoadESECBuildInformation(registry, RegistryPaths.LanguardPSCRootKey64);
                }
                else
                {
                    LoadESECBuildInformation(registry, RegistryPaths.LanguardPSCRootKey); 
                }
            }
            
        }

        private void LoadESECBuildInformation(RemoteRegistry registry,string registryBaseKey)
        {
            // If AgentSettings is missing, build, folders and extra data keep their reset or
            // earlier values.
            RegistryKey key = registry.OpenSubKey(registryBaseKey + RegistryPaths.AgentSettings);
            if (key != null)
            {

                // get build
                agentBuildNumber = (int)key.GetValue(RegistryPaths.Build, 0);

                // get extra data as well
                extraData = (string)key.GetValue(RegistryPaths.ExtraData, "-");
                // A missing ExtraData value yields "-", and a missing Path yields an empty string.
                agentFolder = (string)key.GetValue(RegistryPaths.Path, "");



                // open sub key to retrieve data folder
                RegistryKey subKey = key.OpenSubKey(RegistryPaths.AgentConfiguration);
                // Without a Config subkey the data folder stays empty and agentLastUpdated keeps
                // its earlier value.
                if (subKey != null)
                {
                    agentDataFolder = (string)subKey.GetValue(RegistryPaths.DataDir, "");
                    // LastUpdated holds seconds since the start of 1970 as a DWORD; 0 or a missing
                    // value gives DateTime.MinValue.
                    int lastUpdatedUnixTime = (int)subKey.GetValue(RegistryPaths.LastUpdated, 0);
                    if (lastUpdatedUnixTime != 0)
                    {
                        agentLastUpdated = this.ConvertToDateTime(lastUpdatedUnixTime);
                    }
                    else
                    {
                        agentLastUpdated = DateTime.MinValue;
                    }
                    subKey.Close();
                }



                key.Close();
            }

        }

        private DateTime ConvertToDateTime(int unixTime)
        {
            // Adds the seconds to the 1970 base with an unspecified DateTimeKind: 86400 adds
            // exactly one day, and a negative value lands before the base.
            return new DateTime(1970, 1, 1).AddSeconds(unixTime);
        }

        private void SaveESECExtraData(RemoteRegistry registry, string extraData,string registryBaseKey)
        {
            // Opens the key writable; if it does not exist, nothing is created or written.
            RegistryKey key = registry.OpenSubKey(registryBaseKey + RegistryPaths.AgentSettings, true);
            if (key != null)
            {
                key.SetValue(RegistryPaths.ExtraData, extraData,RegistryValueKind.String);
                key.Close();
            }
        }

        private void SaveComputerId(RemoteRegistry registry, string computerId, string registryBaseKey)
        {
            // Builds <root>AgentSettings\Config, for example
            // SOFTWARE\GFI\EndpointSecurity4\AgentSettings\Config.
            RegistryKey key = registry.OpenSubKey(registryBaseKey + RegistryPaths.AgentSettings + @"\" + RegistryPaths.AgentConfiguration, true);
            if (key != null)
            {
                key.SetValue(RegistryPaths.ComputerId, computerId, RegistryValueKind.String);
                key.Close();
            }
        }

        #endregion
    }
}
