/*
 * Each test class drives one part of NetUtils through the calls a deployment makes.
 * RemoteInformationTests starts every test from a new installation and an emptied registry, writes
 * the keys a computer would hold with Set, connects RemoteRegistry to "localhost" and checks what
 * GatherInformation reads and what SaveData and SaveExData write back. Because xUnit builds a new
 * instance for each test, the constructor's setup runs again before every one of them. The other
 * classes check which names IsLocalComputer takes for this machine and call share and service
 * operations on named computers.
 */
using System;
using System.Linq;
using System.Net;
using Deployment.NetUtils;
using Microsoft.Win32;
using Xunit;

namespace Deployment.Tests
{
    public class RemoteInformationTests
    {
        /// <summary>
        /// The version 4 agent's settings key, where the ComputerID (under Config) and ExtraData
        /// are expected to land.
        /// </summary>
        internal const string Agent4Settings = @"SOFTWARE\GFI\EndpointSecurity4\AgentSettings";
        RemoteRegistry registry = new RemoteRegistry();
        RemoteInformation information = new RemoteInformation();

        /// <summary>
        /// Each test starts with zero deployment threads, no computers, and only a Windows root and
        /// an x86 processor identifier left in SOFTWARE and HARDWARE.
        /// </summary>
        public RemoteInformationTests()
        {
            Installation.Create(0);
            Installation.ClearRegistry();
            Set(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot", @"C:\Windows");
            Set(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "x86 Family 6 Model 158 Stepping 10");
            registry.ConnectRegistry("localhost");
        }

        /// <summary>
        /// CreateSubKey makes any missing parents too, so one call can write a deep key; the key is
        /// closed right after writing.
        /// </summary>
        internal static void Set(string key, string name, object value)
        {
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
            }
        }

        /// <summary>
        /// Gives null both when the key is missing and when the value is missing, so tests can
        /// assert on absence.
        /// </summary>
        internal static object Get(string key, string name)
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return subKey == null ? null : subKey.GetValue(name);
            }
        }

        /// <summary>
        /// Each registered uninstall GUID maps to its own root key and agent version; the settings
        /// beneath it are the same for all three.
        /// </summary>
        [Theory]
        [InlineData(ProductGuids.EndPointSecurity4Agent, @"SOFTWARE\GFI\EndpointSecurity4\", 4)]
        [InlineData(ProductGuids.EndPointSecurity3Agent, @"SOFTWARE\GFI\EndpointSecurity3\", 3)]
        [InlineData(ProductGuids.LanguardPSCAgent, @"SOFTWARE\GFI\LPSC2\", 2)]
        public void ReadsTheInstalledAgentAndItsSettings(string uninstallKey, string rootKey, int version)
        {
            Set(RegistryPaths.WindowsUninstallKey + uninstallKey, "DisplayName", "Agent");
            Set(rootKey + "AgentSettings", "Build", 130);
            Set(rootKey + @"AgentSettings\Config", "DataDir", @"C:\Agent\Data");
            Set(rootKey + @"AgentSettings\Config", "LastUpdated", 86400);

            information.GatherInformation(registry);

            Assert.Equal(version, information.AgentVersion);
            Assert.Equal(130, information.AgentBuildNumber);
            Assert.Equal(@"C:\Agent\Data", information.AgentDataFolder);
            // 86400 seconds is exactly one day past the Unix epoch, which gives the date asserted
            // here.
            Assert.Equal(new DateTime(1970, 1, 2), information.AgentLastUpdated);
            Assert.Equal(@"C:\Windows", information.WindowsFolder);
            // The constructor's identifier starts with "x86", which is not read as x64.
            Assert.False(information.IsX64System);
        }

        [Fact]
        public void TheNewestAgentWinsAndNoneLeavesItUninstalled()
        {
            information.GatherInformation(registry);
            // With no uninstall entry for any agent, none is reported as installed.
            Assert.False(information.IsAgentInstalled);

            Set(RegistryPaths.WindowsUninstallKey + ProductGuids.EndPointSecurity3Agent, "DisplayName", "Agent 3");
            Set(RegistryPaths.WindowsUninstallKey + ProductGuids.EndPointSecurity4Agent, "DisplayName", "Agent 4");
            information.GatherInformation(registry);
            Assert.Equal(4, information.AgentVersion);
            // Only the uninstall entries exist, with no Build value, so the build number falls
            // back to -1.
            Assert.Equal(-1, information.AgentBuildNumber);
        }

        [Fact]
        public void ProcessorIdentifierTellsX64()
        {
            Set(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "Intel64 Family 6 Model 158 Stepping 10");
            Set(RegistryPaths.WindowsUninstallKey + ProductGuids.EndPointSecurity4Agent, "DisplayName", "Agent");
            // Version 3 is registered only under the 64-bit uninstall key, so the version read
            // shows which key was used.
            Set(RegistryPaths.WindowsUninstallKey64 + ProductGuids.EndPointSecurity3Agent, "DisplayName", "Agent");
            Set(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", "6.1");
            information.GatherInformation(registry);
            Assert.True(information.IsX64System);
            // The computer's Windows is 5.2 or newer, so the registry is redirected and the plain keys are read.
            Assert.Equal(4, information.AgentVersion);
            // At Windows 5.1 the 64-bit uninstall key is read instead, where only version 3 is
            // registered.
            Set(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", "5.1");
            information.GatherInformation(registry);
            Assert.Equal(3, information.AgentVersion);

            // The "Intel64" prefix alone, without family, model and stepping, makes gathering
            // fail.
            Set(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "Intel64");
            Assert.Throws<RemoteInformationException>(() => information.GatherInformation(registry));
        }

        [Fact]
        public void SavesComputerIdAndExtraDataOnlyUnderAnInstalledAgent()
        {
            information.GatherInformation(registry);
            information.SaveData(registry, "id-pc1");
            information.SaveExData(registry, "extra");
            // With no agent installed, saving writes nothing and does not even create the settings
            // key.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Agent4Settings));

            // An existing Config key, even with an empty DataDir and with no new gathering, is
            // enough for both saves to write.
            Set(Agent4Settings + @"\Config", "DataDir", "");
            information.SaveData(registry, "id-pc1");
            information.SaveExData(registry, "extra");
            Assert.Equal("id-pc1", Get(Agent4Settings + @"\Config", "ComputerID"));
            Assert.Equal("extra", Get(Agent4Settings, "ExtraData"));
        }
    }

    public class RemoteConnectionTests
    {
        [Fact]
        public void IsLocalComputerKnowsThisMachineByNameAndAddress()
        {
            // Names are matched without regard to case.
            Assert.True(RemoteConnection.IsLocalComputer("LocalHost"));
            Assert.True(RemoteConnection.IsLocalComputer("127.0.0.1"));
            // A UNC-style name with leading backslashes still matches the machine name.
            Assert.True(RemoteConnection.IsLocalComputer(@"\\" + Environment.MachineName.ToLower()));
            Assert.True(RemoteConnection.IsLocalComputer(Dns.GetHostEntry(Environment.MachineName).AddressList[0].ToString()));
            // A name that is neither this machine's name nor one of its addresses is not local.
            Assert.False(RemoteConnection.IsLocalComputer("WKS-SALES-07"));
        }
    }

    public class RemoteSharesTests
    {
        [Fact]
        public void SharesAreEnumeratedAndAMissingOneCannotBeDeleted()
        {
            RemoteShares.AddShare("pc-shares", "ADMIN$", @"C:\Windows");
            RemoteShares.AddShare("pc-shares", "Data", @"C:\Data");
            RemoteShares.AddShare("pc-shares", "Logs", @"C:\Logs");
            RemoteShares.DeleteShare("pc-shares", "Data");

            // Enumeration order isn't asserted, so both sides are compared as sorted "name path"
            // strings.
            Assert.Equal(new[] { @"ADMIN$ C:\Windows", @"Logs C:\Logs" }, RemoteShares.EnumerateShares("pc-shares")
                .Select(share => share.shi502_netname + " " + share.shi502_path).OrderBy(share => share));
            SharesException e = Assert.Throws<SharesException>(() => RemoteShares.DeleteShare("pc-shares", "Data"));
            // The error code the test expects when the share no longer exists.
            Assert.Equal(2310, e.NativeErrorCode);
        }
    }

    public class RemoteServiceTests
    {
        [Fact]
        public void AStoppedServiceOfTheSameNameIsReplaced()
        {
            RemoteService.InstallService("pc-services", "setup.exe /i", "Setup", "Setup");
            // The same service name with another command line replaces the first install instead
            // of failing.
            RemoteService.InstallService("pc-services", "setup.exe /x", "Setup", "Setup");

            Assert.True(RemoteService.WaitForService("pc-services", "Setup", 1000, null));
        }
    }
}
