// Stand-in for the server's deployment messages library (DeploymentComm): the step a deployment
// task is at, and the arguments of its status events.
using System;
using ESECCrmi;

namespace DeploymentComm
{
    public enum DeploymentStatus
    {
        STATUS_IDLE,
        STATUS_CONNECTING,
        STATUS_COPYING,
        STATUS_INSTALLING,
        STATUS_FINISHED
    }

    public class DeploymentStatusArgs : EventArgs
    {
        public DeploymentStatusArgs(DeploymentHistory.StatusType type, DeploymentStatus status, string message,
            string computerId, string computerName, int progress, DeploymentHistory.DeploymentType deploymentType)
        {
            Type = type;
            Status = status;
            Message = message;
            ComputerId = computerId;
            ComputerName = computerName;
            Progress = progress;
            DeploymentType = deploymentType;
        }

        public DeploymentHistory.StatusType Type { get; private set; }
        public DeploymentStatus Status { get; private set; }
        public string Message { get; private set; }
        public string ComputerId { get; private set; }
        public string ComputerName { get; private set; }
        public int Progress { get; private set; }
        public DeploymentHistory.DeploymentType DeploymentType { get; private set; }
    }
}
