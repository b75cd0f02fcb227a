/*
 * Wraps the Netapi32 share functions to list, add and delete shares on a server at information
 * level 502. Each method is static, and any nonzero result becomes a SharesException carrying that
 * code.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;

namespace Deployment.NetUtils
{
    class RemoteShares
    {
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetShareEnum([MarshalAs(UnmanagedType.LPWStr)] string ServerName, int level, ref IntPtr bufPtr, int prefmaxlen, ref int entriesread, ref int totalentries, ref int resume_handle);

        [DllImport("Netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Field order and sizes must match native SHARE_INFO_502, because EnumerateShares steps
        /// through the buffer by this struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SHARE_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_netname;
            public SHARE_TYPE shi502_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_remark;
            public Int32 shi502_permissions;
            public Int32 shi502_max_uses;
            public Int32 shi502_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_passwd;
            public Int32 shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }

        public enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            /// <summary>
            /// STYPE_SPECIAL is a flag bit combined with a base type, so special shares come back
            /// with values not named here.
            /// </summary>
            STYPE_SPECIAL = 0x80000000,
        }

        [DllImport("Netapi32.dll")]
        static extern int NetShareAdd([MarshalAs(UnmanagedType.LPWStr)] string server, int dwLevel, ref SHARE_INFO_502 buf, out int parm_err);

        [DllImport("netapi32.dll")]
        static extern int NetShareDel([MarshalAs(UnmanagedType.LPWStr)] string server, [MarshalAs(UnmanagedType.LPWStr)] string netName, int reserved);

        public static List<SHARE_INFO_502> EnumerateShares(string server)
        {
            List<SHARE_INFO_502> shareInfoList = new List<SHARE_INFO_502>();

            IntPtr buffer = IntPtr.Zero;
            int shareInfoSize = Marshal.SizeOf(typeof(SHARE_INFO_502));
            int entriesread = 0;
            int totalentries = 0;
            int resume_handle = 0;

            // A prefmaxlen of -1 asks the API to allocate room for every entry in one call.
            int result = NetShareEnum(server, 502, ref buffer, -1, ref entriesread, ref totalentries, ref resume_handle);

            if (result == 0)
            {
                IntPtr offset = buffer;
                // PtrToStructure copies each entry's strings into managed strings, so the list
                // stays valid after the buffer is freed.
                for (int i = 0; i < entriesread; i++)
                {
                    SHARE_INFO_502 shi = (SHARE_INFO_502)Marshal.PtrToStructure(offset, typeof(SHARE_INFO_502));
                    shareInfoList.Add(shi);
                    offset = new IntPtr(offset.ToInt64() + shareInfoSize);
                }

                // The buffer is freed only on success; on failure none is handed back to free.
                NetApiBufferFree(buffer);
            }
            else
            {
                throw new SharesException("Failed to enumerate shares", result);
            }

            return shareInfoList;
        }

        public static void AddShare(string server, string shareName, string sharePath)
        {
            SHARE_INFO_502 shi = new SHARE_INFO_502();

            shi.shi502_netname = shareName;
            shi.shi502_type = SHARE_TYPE.STYPE_DISKTREE;
            shi.shi502_remark = "";
            shi.shi502_permissions = 0;
            // -1 allows an unlimited number of connections.
            shi.shi502_max_uses = -1;
            shi.shi502_current_uses = 0;
            shi.shi502_path = sharePath;
            shi.shi502_passwd = null;
            shi.shi502_reserved = 0;
            // With no security descriptor, the share gets default access permissions.
            shi.shi502_security_descriptor = IntPtr.Zero;

            int parm_err = 0;
            int rc = NetShareAdd(server, 502, ref shi, out parm_err);
            if(rc != 0)
            {
                throw new SharesException("Failed to add share", rc);
            }
        }

        public static void DeleteShare(string server, string shareName)
        {
            // The reserved argument must be 0.
            int rc = NetShareDel(server, shareName, 0);
            if (rc != 0)
            {
                throw new SharesException("Failed to delete share", rc);
            }
        }

    }
}
