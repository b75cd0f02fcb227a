/*
 * Finds computers that are due for deployment, queues one task for each and runs a configured
 * number of them at once on the thread pool. Refresh reads the thread count and timeout, walks the
 * computer list, queues each pending computer whose scheduled time has passed, then starts tasks.
 * When a task finishes, its handler removes it from the managed dictionary, lowers the running
 * count and starts more, so queued tasks start as slots free up. The queue object is the lock for
 * both the queue and the dictionary, and task events are passed on to the manager's own
 * subscribers. WaitToStop sets a static flag that each entry point checks, signals the managed
 * tasks and polls until none are running.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Deployment
{
    class DeploymentManager
    {
        /// <summary>
        /// The scan in Refresh stops once 30 tasks are waiting; this limits queued tasks, not
        /// running ones.
        /// </summary>
        const int maxQueueDeployments = 30;
        /// <summary>
        /// Replaced by the deploymentThreads setting on each Refresh.
        /// </summary>
        int maxDeployments = 20;
        /// <summary>
        /// Copied into each new task's TimeOut; replaced by the deploymentTimeout setting on each
        /// Refresh.
        /// </summary>
        int deploymentTimeout = 190000;
        Queue<DeploymentTask> queueDeployments;
        /// <summary>
        /// Keyed by computer GUID, a task stays here from the moment it is queued until it
        /// finishes, so a computer that is queued or running is not added a second time.
        /// </summary>
        Dictionary<string, DeploymentTask> managedDeploymentsHash;
        /// <summary>
        /// Counts tasks handed to the thread pool that have not yet finished; changed only through
        /// Interlocked.
        /// </summary>
        int countDeployments;
        /// <summary>
        /// Static, so one stop request reaches every manager in the process; the constructor clears
        /// it again.
        /// </summary>
        internal static bool stopSignaled;

        public DeploymentManager()
        {
            queueDeployments = new Queue<DeploymentTask>();
            managedDeploymentsHash = new Dictionary<string, DeploymentTask>();
            countDeployments = 0;
            DeploymentManager.stopSignaled = false;
        }

        public void Refresh()
        {
            try
            {
                if (stopSignaled)
                {
                    return;
                }

                ESECCrmi.Settings.AdvancedSettings advSettings = new ESECCrmi.Settings.AdvancedSettings();
                int.TryParse((string) advSettings.GetProperty("deploymentThreads"), out maxDeployments);
                int.TryParse((string) advSettings.GetProperty("deploymentTimeout"), out deploymentTimeout);

                ESECCrmi.Computers computers = new ESECCrmi.Computers();
                ESECCrmi.Computer computer = computers.GetFirstComputer("");

                while (computer != null)
                {
                    if (stopSignaled)
                    {
                        return;
                    }
                    
                    // ScheduleDeployment holds an OLE Automation date, and 0 means no schedule, so
                    // the computer is skipped.
                    if (computer.ScheduleDeployment != 0)
                    {
                        DateTime scheduledTime = DateTime.FromOADate(computer.ScheduleDeployment);
                        // A computer due an hour ago with PendingDeployment set is queued now; one
                        // due later is left for a later Refresh.
                        if (computer.PendingDeployment && scheduledTime <= DateTime.Now)
                        {
                            AddDeployment(computer);
                            if (queueDeployments.Count >= maxQueueDeployments)
                            {
                                break;
                            }
                        }
                    }

                    computer = computers.GetNextComputer("");
                }

                StartDeployments();
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError(e.Message);
            }
        }

        /// <summary>
        /// Only waiting tasks report here, since a task leaves the queue when it is handed to the
        /// thread pool.
        /// </summary>
        public void ReportStatus()
        {
            lock (queueDeployments)
            {
                foreach (DeploymentTask task in queueDeployments)
                {
                    task.ReportStatus();
                }
            }
        }

        public event DeploymentStatusHandler StatusChanged;
        public event ComputerUpdateDelegate ComputerUpdate;
        public event ComputerUpdateDelegate ComputerDeployed;

        /// <summary>
        /// Returns the new task, or null when a stop was signalled or the computer already has a
        /// managed task.
        /// </summary>
        protected DeploymentTask AddDeployment(ESECCrmi.Computer computer)
        {
            if (stopSignaled)
            {
                return null;
            }

            bool queue = false;
            lock (queueDeployments)
            {
                queue = !managedDeploymentsHash.ContainsKey(computer.ComputerGuid);
            }

            if (queue)
            {
                string user = "", password = "";
                bool inherit = false;
                ESECCrmi.PolicySettings policy = new ESECCrmi.PolicySettings(computer.PolicyGuid);
                // Credentials come from the LogonCredentials node of the computer's policy;
                // without that node the task gets an empty user and password and inherit false.
                if (policy.SelectNode("LogonCredentials"))
                {
                    user = policy.GetNodeProperty("userName");
                    password = policy.GetNodeProperty("password");
                    inherit = policy.GetNodeProperty("inherit") == "1";
                }
                DeploymentTask task = new DeploymentTask();
                task.Canceled = false;
                task.ComputerId = computer.ComputerGuid;
                task.ComputerName = computer.ComputerName;
                task.PolicyId = computer.PolicyGuid;
                task.DeploymentType = (ESECCrmi.DeploymentHistory.DeploymentType)computer.DeploymentType;
                task.Status = DeploymentComm.DeploymentStatus.STATUS_IDLE;
                task.InheritSecContext = inherit;
                task.User = user;
                task.Password = password;
                task.TimeOut = deploymentTimeout;
                task.PreviouseExtraData = computer.ExtraData;
                task.StatusChanged += new DeploymentStatusHandler(task_StatusChanged);
                task.DeploymentFinished += new DeploymentFinishedDelegate(task_DeploymentFinished);
                task.ComputerUpdate += new ComputerUpdateDelegate(task_ComputerUpdate);
                task.ComputerDeployed += new ComputerUpdateDelegate(task_ComputerDeployed);
                // CREATED is raised before the task goes into the queue, so subscribers see it
                // before it can start.
                OnStatus(ESECCrmi.DeploymentHistory.StatusType.CREATED, task, "", -1);
                lock (queueDeployments)
                {
                    queueDeployments.Enqueue(task);
                    managedDeploymentsHash.Add(task.ComputerId, task);
                }
                return task;
            }
            return null;
        }

        protected void StartDeployments()
        {
            lock (queueDeployments)
            {
                try
                {
                    // The loop starts at the running count, so it fills only free slots: with 20
                    // allowed and 17 running it starts at most 3. When the queue runs dry, Dequeue
                    // throws InvalidOperationException, and the empty catch turns that into a
                    // normal exit.
                    for (int i = countDeployments; i < maxDeployments; ++i)
                    {
                        if (stopSignaled)
                        {
                            return;
                        }
                        DeploymentTask task = queueDeployments.Dequeue();
                        GfiLogging.GFILog.LogInfo("Start deployment {0} ", task.ComputerName);
                        System.Threading.ThreadPool.QueueUserWorkItem(task.Execute);
                        // Each increment here is matched by the decrement in
                        // task_DeploymentFinished.
                        System.Threading.Interlocked.Increment(ref countDeployments);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Blocks the caller until every started task has raised DeploymentFinished.
        /// </summary>
        public void WaitToStop()
        {
            stopSignaled = true;
            
            // Signal all tasks to stop.
            lock (queueDeployments)
            {
                foreach (KeyValuePair<string, DeploymentTask> kvp in managedDeploymentsHash)
                {
                    kvp.Value.SignalStop();
                }
            }

            // Wait stop all the running deployments
            while (true)
            {
                // Polls every 200 ms with no upper limit on the wait.
                if (countDeployments <= 0)
                    break;
                GfiLogging.GFILog.LogInfo("Waiting for the deployments to finish. Remaining deployment {0}", countDeployments);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Builds the event arguments from the task's current status, for events the manager raises
        /// itself rather than forwards.
        /// </summary>
        private void OnStatus(ESECCrmi.DeploymentHistory.StatusType type, DeploymentTask task, string message, int progress)
        {
            if (StatusChanged != null)
            {
                StatusChanged(
                    this, new DeploymentComm.DeploymentStatusArgs(type, task.Status, message,
                      task.ComputerId, task.ComputerName, progress, task.DeploymentType)
                    );
            }
        }

        void task_StatusChanged(object sender, DeploymentComm.DeploymentStatusArgs e)
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, e);
            }
        }

        /// <summary>
        /// Runs when a task ends; the decrement comes before StartDeployments so that the freed
        /// slot is counted when new tasks are started.
        /// </summary>
        void task_DeploymentFinished(DeploymentTask task)
        {
            lock (queueDeployments)
            {
                managedDeploymentsHash.Remove(task.ComputerId);
            }
            System.Threading.Interlocked.Decrement(ref countDeployments);
            StartDeployments();
        }

        /// <summary>
        /// Passes task events on with the same arguments, and only when someone has subscribed.
        /// </summary>
        void task_ComputerUpdate(bool removed, ESECCrmi.Computer computer)
        {
            if (ComputerUpdate != null)
            {
                ComputerUpdate(removed, computer);
            }
        }

        void task_ComputerDeployed(bool removed, ESECCrmi.Computer computer)
        {
            if (ComputerDeployed != null)
            {
                ComputerDeployed(removed, computer);
            }
        }
    }
}
