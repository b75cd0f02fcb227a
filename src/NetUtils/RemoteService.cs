/*
 * Installs, starts, stops, checks and waits on Windows services on a local or remote machine.
 * InstallService and WaitForService call the Service Control Manager through advapi32 P/Invoke and
 * close their raw handles themselves, while StartService, StopService and IsServiceInstalled go
 * through ServiceController. InstallService deletes a stopped service of the same name, creates an
 * auto-start service in its own process and starts it. InstallService, StartService and
 * StopService report failures as ServiceException; IsServiceInstalled returns false only for a
 * missing service, and WaitForService returns false only on timeout.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using GfiLogging;

namespace Deployment.NetUtils
{
    internal class RemoteService
    {
        #region Windows-Native ServiceManager Methods

        /// <summary>
        /// Service types passed to CreateService; only SERVICE_WIN32_OWN_PROCESS is used here.
        /// </summary>
        [Flags]
        enum SERVICE_TYPE : uint
        {
            SERVICE_KERNEL_DRIVER = 0x00000001,
            SERVICE_FILE_SYSTEM_DRIVER = 0x00000002,
            SERVICE_WIN32_OWN_PROCESS = 0x00000010,
            SERVICE_WIN32_SHARE_PROCESS = 0x00000020,
            SERVICE_INTERACTIVE_PROCESS = 0x00000100,
        }
        /// <summary>
        /// Int-typed service types used for the dwServiceType field of SERVICE_STATUS.
        /// </summary>
        [Flags]
        public enum SERVICE_TYPES : int
        {
            SERVICE_KERNEL_DRIVER = 0x00000001,
            SERVICE_FILE_SYSTEM_DRIVER = 0x00000002,	///Driver service
            SERVICE_ADAPTER = 0x00000004,
            SERVICE_RECOGNIZER_DRIVER = 0x00000008,
            SERVICE_DRIVER = (SERVICE_KERNEL_DRIVER | SERVICE_FILE_SYSTEM_DRIVER | SERVICE_RECOGNIZER_DRIVER),	///Combination of Kernel,FileSystem and Recognizer driver services
            SERVICE_WIN32_OWN_PROCESS = 0x00000010,	///Service that runs in its own process
            SERVICE_WIN32_SHARE_PROCESS = 0x00000020,	///Service that shares a process with one or more other services
            SERVICE_WIN32 = SERVICE_WIN32_OWN_PROCESS | SERVICE_WIN32_SHARE_PROCESS, ///Combination of Own and Share services
        }

        /// <summary>
        /// Values of dwCurrentState; InstallService and WaitForService compare only against
        /// SERVICE_STOPPED.
        /// </summary>
        public enum SERVICE_STATE : uint
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }


        [Flags]
        enum SCM_ACCESS : int
        {
            STANDARD_RIGHTS_REQUIRED = 0xF0000,
            SC_MANAGER_CONNECT = 0x00001,
            SC_MANAGER_CREATE_SERVICE = 0x00002,
            SC_MANAGER_ENUMERATE_SERVICE = 0x00004,
            SC_MANAGER_LOCK = 0x00008,
            SC_MANAGER_QUERY_LOCK_STATUS = 0x00010,
            SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020,
            /// <summary>
            /// 983103 is 0xF003F: STANDARD_RIGHTS_REQUIRED plus the six SC_MANAGER bits above.
            /// OpenService calls in this class pass it as a service access mask, where the same
            /// bits grant DELETE, the other standard rights and the six lowest SERVICE_ACCESS
            /// rights, including QUERY_STATUS and START.
            /// </summary>
            SC_MANAGER_ALL_ACCESS = 983103,
        }

        [Flags]
        enum SERVICE_ACCESS : uint
        {
            SERVICE_QUERY_CONFIG = 0x00001,
            SERVICE_CHANGE_CONFIG = 0x00002,
            SERVICE_QUERY_STATUS = 0x00004,
            SERVICE_ENUMERATE_DEPENDENTS = 0x00008,
            SERVICE_START = 0x00010,
            SERVICE_STOP = 0x00020,
            SERVICE_PAUSE_CONTINUE = 0x00040,
            SERVICE_INTERROGATE = 0x00080,
            SERVICE_USER_DEFINED_CONTROL = 0x00100,
            /// <summary>
            /// 983551 is 0xF01FF: STANDARD_RIGHTS_REQUIRED plus all nine specific rights from
            /// QUERY_CONFIG to USER_DEFINED_CONTROL.
            /// </summary>
            SERVICE_ALL_ACCESS = 983551,
            /// <summary>
            /// These GENERIC_* members are combinations of specific rights, not the single high
            /// bits of the same names in ACCESS_MASK.
            /// </summary>
            GENERIC_READ = READ_CONTROL | SERVICE_INTERROGATE | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_QUERY_STATUS | SERVICE_QUERY_CONFIG,
            GENERIC_WRITE = READ_CONTROL | SERVICE_CHANGE_CONFIG,
            GENERIC_EXECUTE = READ_CONTROL | SERVICE_USER_DEFINED_CONTROL | SERVICE_PAUSE_CONTINUE | SERVICE_STOP | SERVICE_START,
            ACCESS_SYSTEM_SECURITY = 0x01000000,

            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
        }

        /// <summary>
        /// Start types for CreateService; InstallService uses SERVICE_AUTO_START.
        /// </summary>
        private enum SERVICE_START:uint
        {
            SERVICE_BOOT_START = 0x00000000,
            SERVICE_SYSTEM_START = 0x00000001,
            SERVICE_AUTO_START = 0x00000002,
            SERVICE_DEMAND_START = 0x00000003,
            SERVICE_DISABLED = 0x00000004,
        }

        [Flags]
        enum ACCESS_MASK : uint
        {
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,

            STANDARD_RIGHTS_REQUIRED = 0x000F0000,

            STANDARD_RIGHTS_READ = 0x00020000,
            STANDARD_RIGHTS_WRITE = 0x00020000,
            STANDARD_RIGHTS_EXECUTE = 0x00020000,

            STANDARD_RIGHTS_ALL = 0x001F0000,

            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,

            ACCESS_SYSTEM_SECURITY = 0x01000000,

            MAXIMUM_ALLOWED = 0x02000000,

            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL = 0x10000000,

            DESKTOP_READOBJECTS = 0x00000001,
            DESKTOP_CREATEWINDOW = 0x00000002,
            DESKTOP_CREATEMENU = 0x00000004,
            DESKTOP_HOOKCONTROL = 0x00000008,
            DESKTOP_JOURNALRECORD = 0x00000010,
            DESKTOP_JOURNALPLAYBACK = 0x00000020,
            DESKTOP_ENUMERATE = 0x00000040,
            DESKTOP_WRITEOBJECTS = 0x00000080,
            DESKTOP_SWITCHDESKTOP = 0x00000100,

            WINSTA_ENUMDESKTOPS = 0x00000001,
            WINSTA_READATTRIBUTES = 0x00000002,
            WINSTA_ACCESSCLIPBOARD = 0x00000004,
            WINSTA_CREATEDESKTOP = 0x00000008,
            WINSTA_WRITEATTRIBUTES = 0x00000010,
            WINSTA_ACCESSGLOBALATOMS = 0x00000020,
            WINSTA_EXITWINDOWS = 0x00000040,
            WINSTA_ENUMERATE = 0x00000100,
            WINSTA_READSCREEN = 0x00000200,

            WINSTA_ALL_ACCESS = 0x0000037F
        }


        /// <summary>
        /// Filled by QueryServiceStatus; seven 4-byte fields with no padding make 28 bytes, and the
        /// static SizeOf is not part of the marshalled layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SERVICE_STATUS
        {
            public SERVICE_TYPES dwServiceType;
            public SERVICE_STATE dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
            public readonly static int SizeOf = Marshal.SizeOf(typeof(SERVICE_STATUS)); 
        }
        
        /// <summary>
        /// A null lpSCDB selects the default services database; a null or empty machine name means
        /// the local machine.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);
        [DllImport("Advapi32.dll", SetLastError = true)]
        static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName, int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName, string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);
        /// <summary>
        /// Declared without SetLastError, so calling it does not replace the error saved by an
        /// earlier SetLastError call.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern void CloseServiceHandle(IntPtr SCHANDLE);
        /// <summary>
        /// Returns 0 on failure; the Win32 error is then available from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwDesiredAccess);
        [DllImport("advapi32.dll")]
        static extern int DeleteService(IntPtr SVHANDLE);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);
        #endregion

        public static void InstallService(string machine, string svcPath, string svcName, string svcDispName)
        {
            GFILog.LogInfo("Install service on machine {0} Service Path is {1} Service Name {2}",machine,svcPath,svcName);

            // Requests only SC_MANAGER_CREATE_SERVICE; if this fails, control goes to the final
            // else branch.
            IntPtr sc_handle = OpenSCManager(machine, null, (int)SCM_ACCESS.SC_MANAGER_CREATE_SERVICE);

            if (sc_handle != IntPtr.Zero)
            {
                SERVICE_STATUS svc_status;
                // A non-zero handle means a service with this name already exists.
                IntPtr schService = OpenService(sc_handle, svcName, (int)SCM_ACCESS.SC_MANAGER_ALL_ACCESS);
                if (schService != IntPtr.Zero)
                {
                    svc_status = new SERVICE_STATUS();
                    bool result = QueryServiceStatus(schService, ref svc_status);
                    // An existing service is replaced only when its status was read and it is
                    // stopped; a running, paused or pending one, or a failed status query, aborts
                    // with "Service already exists".
                    if (result && svc_status.dwCurrentState == SERVICE_STATE.SERVICE_STOPPED)
                    {
                        DeleteService(schService);
                        CloseServiceHandle(schService);
                    }
                    else
                    {
                        // Close both handles before throwing, since nothing else releases them
                        // on this path.
                        CloseServiceHandle(schService);
                        CloseServiceHandle(sc_handle);
                        throw new ServiceException("Service already exists");
                    }

                }

                // Creates an auto-start service running in its own process from svcPath, with full
                // access on the new handle, no load-order group or dependencies, and no account
                // name, which Windows treats as LocalSystem.
                IntPtr sv_handle = CreateService(sc_handle, svcName, svcDispName, (int)SERVICE_ACCESS.SERVICE_ALL_ACCESS, (int)SERVICE_TYPE.SERVICE_WIN32_OWN_PROCESS, (int)SERVICE_START.SERVICE_AUTO_START, 1, svcPath, null, 0, null, null, null);


                if (sv_handle == IntPtr.Zero)
                {
                    CloseServiceHandle(sc_handle);
                    // GetLastWin32Error still reports the CreateService failure, because the
                    // CloseServiceHandle call before it does not set the last error.
                    throw new ServiceException("Failed to create the service", Marshal.GetLastWin32Error());

                }

                // try to start the service
                int status = StartService(sv_handle, 0, null);

                // Both handles are closed before the start result is checked, so the throw below
                // leaves none open; the saved StartService error survives these calls for the same
                // reason as above.
                CloseServiceHandle(sv_handle);
                CloseServiceHandle(sc_handle);

                if (status == 0)
                {
                    throw new ServiceException("Failed to start the service", Marshal.GetLastWin32Error());
                }

            }
            else
            {
                // Reached only when OpenSCManager returned a null handle.
                throw new ServiceException("Failed to open the service manager", Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Overloads the StartService P/Invoke by parameter types. Stopped and StopPending services
        /// are started, paused or pausing ones are continued, and running or start-pending ones are
        /// left as they are; any exception is rewrapped as ServiceException.
        /// </summary>
        public static void StartService(string machine, string svcName)
        {

            try
            {
                using (ServiceController sc = new ServiceController(svcName, machine))
                {
                    // A StopPending service is started once its stop has ended, since Start is
                    // rejected while the stop is still in progress.
                    if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                    {
                        // WaitForStatus without a timeout blocks until the status is reached,
                        // however long the stop takes.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running);

                    }
                    else if (sc.Status == ServiceControllerStatus.Paused || sc.Status == ServiceControllerStatus.PausePending)
                    {
                        // Continue is sent while PausePending too, then the call waits for Running
                        // without a limit.
                        sc.Continue();
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ServiceException("Failed to start the service", e);
            }




        }

        /// <summary>
        /// Sends Stop only to a Running service and returns without waiting for it to reach
        /// Stopped; WaitForService can do the waiting.
        /// </summary>
        public static void StopService(string machine,string svcName)
        {
            
            try
            {

                using (ServiceController sc = new ServiceController(svcName, machine))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();

                    }
                }
            }
            catch (Exception e)
            {
                throw new ServiceException("Failed to stop the service", e);
            }
        }

        public static bool IsServiceInstalled(string machine,string svcName)
        {
            bool result = true;
            try
            {
                ServiceController sc;

                // A null or empty machine name uses the local-machine constructor.
                if (!String.IsNullOrEmpty(machine))
                {
                    sc = new ServiceController(svcName, machine);
                }
                else
                {
                    sc = new ServiceController(svcName);
                    
                }

                 // Reading ServiceHandle opens the service, and for an unknown name that open is
                 // what throws; the handle it opens and the controller are closed again.
                 using (sc)
                 using (SafeHandle handle = sc.ServiceHandle)
                 {
                     // result stays true unless the opened handle is invalid.
                     result=!handle.IsInvalid;
                 }
            }
            catch (InvalidOperationException e)
            {
                if (e.InnerException is System.ComponentModel.Win32Exception)
                {
                    System.ComponentModel.Win32Exception inner = (System.ComponentModel.Win32Exception)e.InnerException;
                    // 1060 is the Win32 error for a service that does not exist, so only that case
                    // returns false; every other failure propagates.
                    if (inner.NativeErrorCode == 1060)
                    {
                        return false;
                    }
                }
                throw e;
               
            }

               return result;
            
        }

        /// <summary>
        /// Callback type for the StopCheck parameter of WaitForService.
        /// </summary>
        public delegate void StopCheckDelegate();

        /// <summary>
        /// Polls the service once a second until it reports Stopped, with timeout in milliseconds:
        /// a timeout of 5000 allows five one-second sleeps, and after the fifth timeRemaining
        /// reaches 0 and the wait fails. A timeout of 0 or less still sleeps once before failing.
        /// </summary>
        public static bool WaitForService(string machine, string svcName, int timeout, StopCheckDelegate StopCheck)
        {

            bool result = true;
            try
            {
                
                

                // get access to controller manager
                IntPtr sc_handle = OpenSCManager(machine, null, (int)SCM_ACCESS.SC_MANAGER_CREATE_SERVICE);

                // If the manager or the service cannot be opened, the method still returns true,
                // treating an absent service as stopped.
                if (sc_handle != IntPtr.Zero)
                {
                    IntPtr schService = OpenService(sc_handle, svcName, (int)SCM_ACCESS.SC_MANAGER_ALL_ACCESS);
                    if (schService != IntPtr.Zero)
                    {

                        SERVICE_STATUS svc_status = new SERVICE_STATUS();
                        
                        int timeRemaining = timeout;

                        // A failed status query also ends the loop, which then returns true as if
                        // the service had stopped.
                        while (QueryServiceStatus(schService, ref svc_status) && svc_status.dwCurrentState != SERVICE_STATE.SERVICE_STOPPED)
                        {
                            GFILog.LogInfo("Service Status is: {0} Time remaining: {1}", svc_status.dwCurrentState, timeRemaining);
                            Thread.Sleep(1000);  //one second
                            timeRemaining -= 1000;
                            if (timeRemaining <= 0)
                            {
                                // Handles are closed here because the TimeoutException skips the
                                // closing calls below.
                                CloseServiceHandle(schService);
                                CloseServiceHandle(sc_handle);
                                throw new System.ServiceProcess.TimeoutException();
                            }

                            

                        }

                        CloseServiceHandle(schService);

 
                    }
                    CloseServiceHandle(sc_handle);
                    result = true;
                }

               
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                GFILog.LogInfo("Timeout while waiting for service to stop.");
                // Only a timeout yields false.
                result = false;
            }
            catch (Exception ex)
            {
                GFILog.LogInfo("Exception occured while waiting for the service to stop. {0}", ex.Message);
                // Any other exception is logged and reported as true.
                result = true;//continue anyway to next steps
            }

            return result;


        }
    }
}
