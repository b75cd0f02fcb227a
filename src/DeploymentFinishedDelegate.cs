/*
 * Declares a void callback that receives one DeploymentTask from DeploymentComm.
 */
using DeploymentComm;

namespace Deployment
{
    internal delegate void DeploymentFinishedDelegate(DeploymentTask task);
}
