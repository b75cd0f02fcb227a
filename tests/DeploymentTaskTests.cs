/*
 * Runs real deployments to this computer through the manager with one thread. The constructor
 * gives the computer a relative Windows folder, so the copies land in Windows/Temp under the
 * working directory. Console output is captured in log to check the setup command line. Msiinfo
 * reads the edited package back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Deployment.Tests
{
    /// <summary>
    /// Deployments to this computer, run by the manager as the service runs them.
    /// </summary>
    public class DeploymentTaskTests
    {
        const string Agent4Settings = RemoteInformationTests.Agent4Settings;
        List<string> events = new List<string>();
        StringWriter log = new StringWriter();

        public DeploymentTaskTests()
        {
            // SystemRoot "Windows" makes the Windows folder relative, and the x86 processor
            // identifier leads the tests to expect Agent.msi rather than Agent64.msi.
            Installation.ClearRegistry();
            RemoteInformationTests.Set(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot", "Windows");
            RemoteInformationTests.Set(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "x86 Family 6 Model 158 Stepping 10");
        }

        /// <summary>
        /// Registers a version 4 agent at build 130, above the store's current build of 120, so an
        /// install leaves it alone.
        /// </summary>
        static void InstallAgent4()
        {
            RemoteInformationTests.Set(NetUtils.RegistryPaths.WindowsUninstallKey + NetUtils.ProductGuids.EndPointSecurity4Agent, "DisplayName", "Agent");
            RemoteInformationTests.Set(Agent4Settings, "Build", 130);
            RemoteInformationTests.Set(Agent4Settings + @"\Config", "DataDir", @"C:\Agent\Data");
        }

        /// <summary>
        /// Deploys to localhost and returns the events in the order they came.
        /// </summary>
        string[] Deploy(int deploymentType)
        {
            // deploymentType follows DeploymentHistory.DeploymentType: 0 installs and 1
            // uninstalls.
            Installation.Create(1, Installation.Computer("localhost", true, Installation.Due, deploymentType));
            DeploymentManager manager = new DeploymentManager();
            manager.StatusChanged += (sender, e) => { lock (events) events.Add(e.Type + " " + e.Status + " " + e.Message); };
            manager.ComputerUpdate += (removed, computer) => { lock (events) events.Add("ComputerUpdate " + removed); };
            manager.ComputerDeployed += (removed, computer) => { lock (events) events.Add("ComputerDeployed " + removed); };
            TextWriter console = Console.Out;
            // GFILog writes to the console, so its lines go into log until the finally block
            // restores the console.
            Console.SetOut(log);
            try
            {
                manager.Refresh();
                // ComputerDeployed is the last event of a successful task, so waiting for it waits
                // for the whole deployment.
                Installation.WaitFor(() => { lock (events) return events.Any(e => e.StartsWith("ComputerDeployed")); });
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.False(Installation.Record("localhost").PendingDeployment);
            return events.ToArray();
        }

        static string Msiinfo(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("msiinfo", string.Join(" ", arguments));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void InstallWritesTheComputersSettingsIntoTheCopiedPackage()
        {
            string[] steps = Deploy(0);

            // CREATED comes from the queue with an empty message, then come the three steps, the
            // result, and the two computer events in the order Finish raises them.
            Assert.Equal(new[] { "CREATED STATUS_IDLE ", "PROGRESS STATUS_CONNECTING Connecting to the computer",
                "PROGRESS STATUS_COPYING Copying the agent setup", "PROGRESS STATUS_INSTALLING Running the agent setup",
                "SUCCEEDED STATUS_FINISHED Agent installed", "ComputerUpdate False", "ComputerDeployed False" }, steps);
            Assert.Contains("Service Path is \"Windows\\Temp\\AgentSetup.exe\" /i \"Windows\\Temp\\Agent.msi\"", log.ToString());
            Assert.True(File.Exists(@"Windows/Temp/AgentSetup.exe"));
            string properties = Msiinfo("export", "Windows/Temp/Agent.msi", "Property");
            Assert.Contains("COMPUTERID\tid-localhost", properties);
            Assert.Contains("LANGUAGEID\t1033", properties);
            // Force and "Restarting" show that the store asks for a reboot after install and
            // supplies that message.
            Assert.Contains("REBOOT\tForce", properties);
            Assert.Contains("REBOOTMESSAGE\tRestarting", properties);
            // The policy file is embedded byte for byte as the Binary row named Policy.
            Assert.Equal(File.ReadAllText("Data/Policies/policy.xml"), Msiinfo("extract", "Windows/Temp/Agent.msi", "Binary.Policy"));
        }

        [Fact]
        public void InstalledAgentIsLeftAndGetsTheComputerId()
        {
            InstallAgent4();

            Assert.Contains("SUCCEEDED STATUS_FINISHED Agent already installed", Deploy(0));
            // Nothing was copied, since the installed agent was left alone.
            Assert.Empty(Directory.GetFiles(@"Windows/Temp"));
            // SaveData still wrote the computer id into the agent's settings.
            Assert.Equal("id-localhost", RemoteInformationTests.Get(Agent4Settings + @"\Config", "ComputerID"));
        }

        [Fact]
        public void UninstallRunsTheSetupWithTheAgentsProductCode()
        {
            InstallAgent4();

            string[] steps = Deploy(1);

            // Skip(4) drops the CREATED event and the three step events.
            Assert.Equal(new[] { "SUCCEEDED STATUS_FINISHED Agent removed", "ComputerUpdate True", "ComputerDeployed True" }, steps.Skip(4));
            // The setup is given the version 4 product code, since InstallAgent4 registered that
            // version.
            Assert.Contains("\"Windows\\Temp\\AgentSetup.exe\" /x {927D8F90-AC7D-495B-B696-702BDAD8ED7C}", log.ToString());
        }

        [Fact]
        public void MsiUpdateInsertsOrUpdatesPropertiesAndReplacesAFile()
        {
            // This test edits Agent\Agent.msi itself, not a copy, so it creates the store first.
            Installation.Create(0);
            File.WriteAllText("old.xml", "old");
            File.WriteAllText("new.xml", "new");
            MsiUpdate msi = new MsiUpdate();
            msi.OpenDatabase(@"Agent\Agent.msi");
            msi.SetProperty("ProductName", "Renamed");
            msi.InsertFile("Policy", "old.xml");
            // The second insert replaces the first Policy row rather than adding a second one.
            msi.InsertFile("Policy", "new.xml");
            // A file that can't be read leaves the old row, also once a later change is committed.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => msi.InsertFile("Policy", "missing.xml"));
            // COMPUTERID is not in the package yet, so it is inserted as a new property.
            msi.SetProperty("COMPUTERID", "id-1");
            msi.CloseDatabase();

            string properties = Msiinfo("export", "Agent/Agent.msi", "Property");
            Assert.Contains("ProductName\tRenamed", properties);
            Assert.DoesNotContain("ProductName\tAgent", properties);
            Assert.Contains("COMPUTERID\tid-1", properties);
            // Exactly one Policy row remains after the two inserts and the failed one.
            Assert.Single(Msiinfo("export", "Agent/Agent.msi", "Binary").Split('\n'), line => line.StartsWith("Policy"));
            Assert.Equal("new", Msiinfo("extract", "Agent/Agent.msi", "Binary.Policy"));
        }
    }
}
