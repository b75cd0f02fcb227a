/*
 * Deploys or removes the agent on one computer in one pass of Execute. Execute connects to the
 * computer and its registry, gathers information about it, then calls Install or Uninstall. Both
 * copy files through CopyAgent and run the setup through RunSetup. Each stage reports through
 * Step, which first checks the Canceled flag. Outcomes go through Finish, which also clears the
 * computer's pending flag, while a cancel only reports and leaves the computer pending. OnStatus
 * stores the type, message and progress of each report, so ReportStatus can raise the latest one
 * again at any time.
 */
using System;
using System.IO;
using DeploymentComm;
using ESECCrmi;
using GfiLogging;
using Deployment.NetUtils;

namespace Deployment
{
    /// <summary>
    /// Installs or removes the agent on one computer. Execute runs on a thread-pool thread and
    /// raises DeploymentFinished when it ends, whatever the outcome.
    /// </summary>
    class DeploymentTask
    {
        const string setupFile = "AgentSetup.exe";
        const string setupService = "AgentSetup";
        const string adminShare = "ADMIN$";

        /// <summary>
        /// Until the first step these give CREATED, an empty message and a progress of -1, which is
        /// what ReportStatus sends for a task that is still queued.
        /// </summary>
        DeploymentHistory.StatusType lastType = DeploymentHistory.StatusType.CREATED;
        string lastMessage = "";
        int lastProgress = -1;
        /// <summary>
        /// Set only when CopyAgent had to create the admin share, so Execute deletes only a share
        /// that this task made.
        /// </summary>
        bool shareAdded;

        public bool Canceled { get; set; }
        public string ComputerId { get; set; }
        public string ComputerName { get; set; }
        public string PolicyId { get; set; }
        public DeploymentHistory.DeploymentType DeploymentType { get; set; }
        public DeploymentStatus Status { get; set; }
        public bool InheritSecContext { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// How long the setup may run, in milliseconds.
        /// </summary>
        public int TimeOut { get; set; }
        public string PreviouseExtraData { get; set; }

        public event DeploymentStatusHandler StatusChanged;
        public event DeploymentFinishedDelegate DeploymentFinished;
        public event ComputerUpdateDelegate ComputerUpdate;
        public event ComputerUpdateDelegate ComputerDeployed;

        /// <summary>
        /// The object parameter fits the WaitCallback signature of the thread pool, and the state
        /// is not used.
        /// </summary>
        public void Execute(object state)
        {
            // Both objects are created outside the try so that the finally block can disconnect
            // and close them even when connecting throws.
            RemoteConnection connection = new RemoteConnection();
            RemoteRegistry registry = new RemoteRegistry();
            try
            {
                // The Step call checks Canceled first, so a task that was stopped before it
                // started throws here, before any connection is made.
                Step(DeploymentStatus.STATUS_CONNECTING, "Connecting to the computer", 10);
                connection.OpenConnection(ComputerName, InheritSecContext, User, Password);
                registry.ConnectRegistry(ComputerName);
                RemoteInformation information = new RemoteInformation();
                information.GatherInformation(registry);
                GFILog.LogInfo(information.ToString());

                string message;
                if (DeploymentType == DeploymentHistory.DeploymentType.UNINSTALL)
                    message = Uninstall(information);
                else
                    message = Install(information, registry);
                Finish(DeploymentHistory.StatusType.SUCCEEDED, message);
            }
            catch (OperationCanceledException)
            {
                // The computer stays pending, so the next refresh queues it again.
                OnStatus(DeploymentHistory.StatusType.CANCELED, DeploymentStatus.STATUS_FINISHED, "Deployment canceled", 100);
            }
            catch (ConnectionException e)
            {
                // A ConnectionException gets a readable message from its Windows error code; see
                // ConnectionError.
                Finish(DeploymentHistory.StatusType.FAILED, ConnectionError(e));
            }
            catch (Exception e)
            {
                // Any other failure is logged, and its message becomes the outcome, for example
                // "The agent setup timed out" from RunSetup.
                GFILog.LogError(e.Message);
                Finish(DeploymentHistory.StatusType.FAILED, e.Message);
            }
            finally
            {
                registry.DisconnectRegistry();
                connection.CloseConnection();
                // The share is deleted after the connection is closed, and only if this task
                // created it.
                if (shareAdded)
                {
                    try
                    {
                        RemoteShares.DeleteShare(ComputerName, adminShare);
                    }
                    catch (SharesException e)
                    {
                        // A failure to delete the share is logged as a warning only, so
                        // DeploymentFinished is still raised.
                        GFILog.LogWarning("{0} {1}", e.Message, e.NativeErrorCode);
                    }
                }
                // Raised on every path: success, failure and cancel.
                if (DeploymentFinished != null)
                {
                    DeploymentFinished(this);
                }
            }
        }

        /// <summary>
        /// Raises the last status again; a task still queued reports CREATED.
        /// </summary>
        public void ReportStatus()
        {
            if (StatusChanged != null)
            {
                // A new args object is built from the stored fields on each call, so repeated
                // calls report the same step.
                StatusChanged(this, new DeploymentStatusArgs(lastType, Status, lastMessage, ComputerId, ComputerName,
                    lastProgress, DeploymentType));
            }
        }

        /// <summary>
        /// The task stops before its next step.
        /// </summary>
        public void SignalStop()
        {
            // Only sets the flag. A running task sees it at its next Step, or through the stop
            // check that RunSetup passes to WaitForService.
            Canceled = true;
        }

        string Install(RemoteInformation information, RemoteRegistry registry)
        {
            string message = "Agent already installed";
            // The agent is reinstalled when it is missing, when its version differs, or when its
            // build is older. With a current version of 4 and build 120, an installed version 4 at
            // build 130 is left alone, while build 119 or version 3 is reinstalled.
            if (!information.IsAgentInstalled || information.AgentVersion != CommonInfo.CurrentVersion ||
                information.AgentBuildNumber < CommonInfo.CurrentBuild)
            {
                // The package is chosen by the architecture of the target computer.
                string package = information.IsX64System ? "Agent64.msi" : "Agent.msi";
                string folder = CopyAgent(information, setupFile, package);

                // The copy in the target's Temp folder is edited, not the package in the agent
                // folder, so each computer's package carries its own COMPUTERID and policy.
                MsiUpdate msi = new MsiUpdate();
                try
                {
                    msi.OpenDatabase(folder + "\\" + package);
                    msi.SetProperty("COMPUTERID", ComputerId);
                    msi.SetProperty("LANGUAGEID", CommonInfo.LanguageId);
                    // RebootAfterInstall rereads the reboot message as well, so it is read first.
                    msi.SetProperty("REBOOT", CommonInfo.RebootAfterInstall ? "Force" : "ReallySuppress");
                    // REBOOTMESSAGE is written only when there is a message, so an empty one
                    // leaves the package's own value.
                    if (!string.IsNullOrEmpty(CommonInfo.RebootMessage))
                    {
                        msi.SetProperty("REBOOTMESSAGE", CommonInfo.RebootMessage);
                    }
                    // The policy file is embedded under the name Policy; the tests read it back
                    // from the Binary table.
                    msi.InsertFile("Policy", CommonInfo.PoliciesFolderPath + "\\" + PolicyId + ".xml");
                }
                finally
                {
                    // The database is closed in finally, so it is also closed when a property or
                    // the policy file fails.
                    msi.CloseDatabase();
                }

                // The setup runs on the target computer, so it gets the package's local
                // Windows\Temp path, not the share path returned by CopyAgent.
                RunSetup(information, "/i \"" + information.WindowsFolder + "\\Temp\\" + package + "\"");
                message = "Agent installed";
            }

            // This runs even when no install was needed, so the computer id is written to the
            // registry on every install deployment.
            information.SaveData(registry, ComputerId);
            if (!string.IsNullOrEmpty(PreviouseExtraData))
            {
                information.SaveExData(registry, PreviouseExtraData);
            }
            return message;
        }

        string Uninstall(RemoteInformation information)
        {
            if (!information.IsAgentInstalled)
            {
                return "No agent to remove";
            }

            // Version 4 and version 3 agents have their own product codes, and any other version
            // uses the default code.
            string productCode = ProductGuids.LanguardPSCAgent;
            if (information.AgentVersion == 4)
                productCode = ProductGuids.EndPointSecurity4Agent;
            else if (information.AgentVersion == 3)
                productCode = ProductGuids.EndPointSecurity3Agent;

            // Only the setup is copied, since removal goes by product code and needs no package.
            CopyAgent(information, setupFile);
            RunSetup(information, "/x " + productCode);
            return "Agent removed";
        }

        /// <summary>
        /// Copies the files into the computer's Windows\Temp folder, through its admin share when it
        /// is another computer, and returns that folder.
        /// </summary>
        string CopyAgent(RemoteInformation information, params string[] files)
        {
            Step(DeploymentStatus.STATUS_COPYING, "Copying the agent setup", 30);
            string folder = information.WindowsFolder + "\\Temp";
            // For the local computer, the Windows Temp folder is used directly and no share is
            // touched.
            if (!RemoteConnection.IsLocalComputer(ComputerName))
            {
                bool found = false;
                foreach (RemoteShares.SHARE_INFO_502 share in RemoteShares.EnumerateShares(ComputerName))
                {
                    // The compare ignores case, and the |= keeps found true once any share
                    // matches, so the loop never needs to break.
                    found |= string.Compare(share.shi502_netname, adminShare, true) == 0;
                }
                if (!found)
                {
                    // The share points at the Windows folder, so \\computer\ADMIN$\Temp is that
                    // computer's Windows\Temp.
                    RemoteShares.AddShare(ComputerName, adminShare, information.WindowsFolder);
                    shareAdded = true;
                }
                folder = "\\\\" + ComputerName + "\\" + adminShare + "\\Temp";
            }

            foreach (string file in files)
            {
                // Existing files are overwritten, so files left by an earlier deployment are
                // replaced.
                File.Copy(CommonInfo.AgentFolderPath + "\\" + file, folder + "\\" + file, true);
            }
            return folder;
        }

        /// <summary>
        /// Runs the copied setup as a one-shot service on the computer and waits for it to stop.
        /// </summary>
        void RunSetup(RemoteInformation information, string arguments)
        {
            Step(DeploymentStatus.STATUS_INSTALLING, "Running the agent setup", 60);
            // The command line is the quoted setup path followed by the arguments, for example
            // "Windows\Temp\AgentSetup.exe" /i "Windows\Temp\Agent.msi" when the Windows folder is
            // Windows.
            RemoteService.InstallService(ComputerName,
                "\"" + information.WindowsFolder + "\\Temp\\" + setupFile + "\" " + arguments, setupService, "Agent Setup");
            // The wait is bounded by TimeOut in milliseconds, and CheckCanceled serves as the stop
            // check. A false result becomes a plain Exception, which Execute reports as FAILED.
            if (!RemoteService.WaitForService(ComputerName, setupService, TimeOut, new RemoteService.StopCheckDelegate(CheckCanceled)))
            {
                throw new Exception("The agent setup timed out");
            }
        }

        /// <summary>
        /// Reports the outcome, and takes the computer out of the pending deployments.
        /// </summary>
        void Finish(DeploymentHistory.StatusType type, string message)
        {
            // The outcome is reported before the record is saved, so listeners see the result even
            // if the save throws.
            OnStatus(type, DeploymentStatus.STATUS_FINISHED, message, 100);

            bool succeeded = type == DeploymentHistory.StatusType.SUCCEEDED;
            // removed is true only for a successful uninstall. A failed uninstall leaves the
            // computer in place.
            bool removed = succeeded && DeploymentType == DeploymentHistory.DeploymentType.UNINSTALL;
            Computers computers = new Computers();
            Computer computer = computers.GetComputer(ComputerId);
            // The pending flag is cleared on failure as well as on success, so a failed computer
            // is not queued again by the next refresh.
            computer.PendingDeployment = false;
            computers.SaveComputer(computer);
            if (ComputerUpdate != null)
            {
                ComputerUpdate(removed, computer);
            }
            // ComputerUpdate is raised for every outcome, while ComputerDeployed is raised only on
            // success.
            if (succeeded && ComputerDeployed != null)
            {
                ComputerDeployed(removed, computer);
            }
        }

        static string ConnectionError(ConnectionException e)
        {
            // Three network codes share one text. Any code not listed falls back to the
            // exception's own message.
            switch ((ErrorCodes)e.NativeErrorCode)
            {
                case ErrorCodes.ERROR_ACCESS_DENIED:
                    return "Access denied";
                case ErrorCodes.ERROR_INVALID_PASSWORD:
                    return "The user name or password is incorrect";
                case ErrorCodes.ERROR_BAD_NET_NAME:
                case ErrorCodes.ERROR_NO_NETWORK:
                case ErrorCodes.ERROR_NO_NET_OR_BAD_PATH:
                    return "The computer was not found or there is no network";
                case ErrorCodes.ERROR_DEVICE_ALREADY_REMEMBERED:
                    return "A connection to the computer with other credentials already exists";
            }
            return e.Message;
        }

        void Step(DeploymentStatus status, string message, int progress)
        {
            // The check comes before the report, so a canceled task reports no further progress.
            CheckCanceled();
            OnStatus(DeploymentHistory.StatusType.PROGRESS, status, message, progress);
        }

        void CheckCanceled()
        {
            if (Canceled)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Every report goes through here, so the stored fields always hold the latest report that
        /// ReportStatus will send again.
        /// </summary>
        void OnStatus(DeploymentHistory.StatusType type, DeploymentStatus status, string message, int progress)
        {
            Status = status;
            lastType = type;
            lastMessage = message;
            lastProgress = progress;
            ReportStatus();
        }
    }
}
