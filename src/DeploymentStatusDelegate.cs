/*
 * Declares an event-style callback taking a sender and DeploymentStatusArgs.
 */
using DeploymentComm;

namespace Deployment
{
    internal delegate void DeploymentStatusHandler(object sender, DeploymentStatusArgs e);
    
}
