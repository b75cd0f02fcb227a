/*
 * Runs the deployment manager as a Windows service named Deployment. OnStart creates the manager,
 * hooks its three events to info log lines and starts a timer whose callback refreshes the
 * deployments and then reports their status. OnStop disposes the timer and then waits on the
 * manager. The manager and the timer are created only in OnStart, so OnStop needs OnStart to have
 * run first.
 */
using System.ServiceProcess;
using System.Threading;
using GfiLogging;

namespace Deployment
{
    /// <summary>
    /// The Windows service: at start and then every minute it refreshes the deployments and
    /// reports the status of the queued ones; on stop it waits for the running tasks to end.
    /// </summary>
    class DeploymentService : ServiceBase
    {
        const int refreshPeriod = 60000;
        DeploymentManager manager;
        Timer timer;

        public DeploymentService()
        {
            ServiceName = "Deployment";
        }

        static void Main()
        {
            ServiceBase.Run(new DeploymentService());
        }

        protected override void OnStart(string[] args)
        {
            manager = new DeploymentManager();
            manager.StatusChanged += new DeploymentStatusHandler(manager_StatusChanged);
            manager.ComputerUpdate += new ComputerUpdateDelegate(manager_ComputerUpdate);
            manager.ComputerDeployed += new ComputerUpdateDelegate(manager_ComputerDeployed);
            // System.Threading.Timer calls timer_Tick on a thread-pool thread, first at once (due
            // time 0) and then every 60000 ms, that is every minute.
            timer = new Timer(new TimerCallback(timer_Tick), null, 0, refreshPeriod);
        }

        protected override void OnStop()
        {
            // The timer goes first so that no new refresh queues tasks while the manager is
            // waiting for its running ones.
            timer.Dispose();
            manager.WaitToStop();
        }

        void timer_Tick(object state)
        {
            // Refresh comes before ReportStatus, so the report also includes the tasks queued by
            // this tick.
            manager.Refresh();
            manager.ReportStatus();
        }

        void manager_StatusChanged(object sender, DeploymentComm.DeploymentStatusArgs e)
        {
            GFILog.LogInfo("Deployment {0} {1} {2}: {3} {4} {5}% {6}", e.ComputerName, e.ComputerId, e.DeploymentType,
                e.Type, e.Status, e.Progress, e.Message);
        }

        void manager_ComputerUpdate(bool removed, ESECCrmi.Computer computer)
        {
            GFILog.LogInfo("Computer updated {0} {1}, removed: {2}", computer.ComputerName, computer.ComputerGuid, removed);
        }

        void manager_ComputerDeployed(bool removed, ESECCrmi.Computer computer)
        {
            GFILog.LogInfo("Computer deployed {0} {1}, removed: {2}", computer.ComputerName, computer.ComputerGuid, removed);
        }
    }
}
