/*
 * Exception types for the remote helpers. The three Win32Exception subclasses carry a Windows
 * error code in NativeErrorCode, which DeploymentTask maps for connection errors and logs for
 * share errors. The other two only wrap an inner exception with a message.
 */
using System;
using System.ComponentModel;

namespace Deployment.NetUtils
{
    /// <summary>
    /// Where an int is passed it is a Windows error code, kept in NativeErrorCode.
    /// </summary>
    class ServiceException : Win32Exception
    {
        /// <summary>
        /// Without an error argument, Win32Exception takes NativeErrorCode from the last Win32
        /// error of the calling thread; the same holds for the constructor that takes an inner
        /// exception.
        /// </summary>
        public ServiceException(string message) : base(message) { }
        public ServiceException(string message, int error) : base(error, message) { }
        public ServiceException(string message, Exception inner) : base(message, inner) { }
    }

    class ConnectionException : Win32Exception
    {
        public ConnectionException(string message, int error) : base(error, message) { }
    }

    class SharesException : Win32Exception
    {
        public SharesException(string message, int error) : base(error, message) { }
    }

    class RegistryException : Exception
    {
        public RegistryException(string message, Exception inner) : base(message, inner) { }
    }

    class RemoteInformationException : Exception
    {
        public RemoteInformationException(string message, Exception inner) : base(message, inner) { }
    }
}
