/*
 * Opens and closes a network connection to a remote computer's root UNC name through Mpr.dll,
 * either with given credentials or with the current logon context. OpenConnection does nothing for
 * the local machine; otherwise it records the UNC name and whether the connection opened, and
 * CloseConnection acts only after a successful open. RemoteRegistry also calls IsLocalComputer
 * directly, and it matches a name first against local names and then against the addresses DNS
 * returns for this machine.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;
using GfiLogging;

namespace Deployment.NetUtils
{
    class RemoteConnection
    {
        /// <summary>
        /// Set only after WNetAddConnection2 succeeds, so closing after a local or failed open does
        /// nothing.
        /// </summary>
        bool isConnectionOpened;
        /// <summary>
        /// Held in UNC form with the leading backslashes, as the name to cancel later.
        /// </summary>
        string computer;

        internal enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }

        internal enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003,
        }

        internal enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }

        internal enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000a,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b,
        }

#pragma warning disable 0169

        /// <summary>
        /// The layout must match the native NETRESOURCE: the enums pass as 32-bit ints and the
        /// strings as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLocalName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpRemoteName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpComment;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpProvider;
        };

#pragma warning restore 0169

        [DllImport("Mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, uint dwFlags);

        [DllImport("Mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetCancelConnection(string name, bool force);

        public void OpenConnection(string computer, bool inherit, string user, string password)
        {
            if (IsLocalComputer(computer))
            {
                return;
            }
            // "PC01" becomes \\PC01; a name that already starts with two backslashes is kept as it
            // is.
            this.computer = computer.StartsWith("\\\\") ? computer : "\\\\" + computer;

            NETRESOURCE resources = new NETRESOURCE();
            resources.dwType = ResourceType.RESOURCETYPE_ANY;
            // The local name stays null, so the connection is made without mapping a drive letter.
            resources.lpRemoteName = this.computer;

            int rc = 0;
            if (!inherit)
            {
                GFILog.LogInfo("Openning connection with credentials...");
                // Flags 0 make a connection that is not remembered for later logons.
                rc = WNetAddConnection2(ref resources, password, user, 0);
            }
            else
            {
                GFILog.LogInfo("Openning connection without credentials...");
                // A null password and user tell the call to use the default credentials of the
                // current context.
                rc = WNetAddConnection2(ref resources, null, null, 0);
            }

            if (rc != 0)
            {
                isConnectionOpened = false;
                // The Win32 error code from the call goes into the exception.
                throw new ConnectionException("Failed to open connection", rc);
            }
            GFILog.LogInfo("Connection open.");
            isConnectionOpened = true;
        }

        public void CloseConnection()
        {
            if (isConnectionOpened)
            {
                GFILog.LogInfo("Closing connection...");
                int rc = WNetCancelConnection(computer, false);
                // ERROR_OPEN_FILES means files are still open through the connection, so the code
                // waits one second and tries once more, still without forcing the close.
                if (rc == (int)ErrorCodes.ERROR_OPEN_FILES)
                {
                    GFILog.LogInfo("Wait for the handles to close...");
                    Thread.Sleep(1000);
                    GFILog.LogInfo("Retry to close the connection...");
                    rc = WNetCancelConnection(computer, false);
                }
                if (rc != 0)
                {
                    // A failed close is only logged; isConnectionOpened stays true.
                    GFILog.LogWarning("Failed to close connection {0}", rc);
                    return;
                }
                GFILog.LogInfo("Connection was closed.");
            }
        }

        public static bool IsLocalComputer(string computer)
        {
            // "\\localhost" becomes "localhost" before the checks below.
            string machineName = computer.StartsWith("\\\\") ? 
                computer.Substring(2, computer.Length - 2) : computer;

            // First check the name
            if (string.Compare(machineName, "127.0.0.1", true) == 0 ||
                string.Compare(machineName, "localhost", true)==0 ||
                string.Compare(machineName, System.Environment.MachineName, true) == 0)
            {
                return true;
            }

            // Now check the IP Addresses
            IPHostEntry hostEntry = Dns.GetHostEntry(System.Environment.MachineName);
            foreach (IPAddress address in hostEntry.AddressList)
            {
                // Matches only the exact text of one of the machine's addresses as
                // IPAddress.ToString writes it.
                if (string.Compare(address.ToString(), machineName) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
