using ESECCrmi;

namespace Deployment
{
    /// <summary>
    /// bool = computer removed
    /// Computer = computer that has been removed or added to monitoring
    /// </summary>
    internal delegate void ComputerUpdateDelegate(bool removed, Computer computer);
}
