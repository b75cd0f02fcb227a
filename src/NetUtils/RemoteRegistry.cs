/*
 * Opens the HKEY_LOCAL_MACHINE hive of a local or remote computer and hands out subkeys from it.
 * For a remote name, a failed open starts the RemoteRegistry service and retries once. The
 * instance remembers that it started the service and stops it again in DisconnectRegistry, which
 * ConnectRegistry also calls first, so an instance holds one connection at a time. OpenSubKey and
 * KeyExists give null or false while no root key is open.
 */
using System;
using Microsoft.Win32;

using GfiLogging;

namespace Deployment.NetUtils
{
    class RemoteRegistry
    {
        const string remoteRegistry = "RemoteRegistry";

        /// <summary>
        /// True only when this instance started the service; it tells DisconnectRegistry to stop
        /// the service again.
        /// </summary>
        private bool remoteRegistryStarted;
        /// <summary>
        /// Set only on the retry path, to name the machine whose service has to be stopped.
        /// </summary>
        private string computer;
        private RegistryKey rootKey;

        public void ConnectRegistry(string computer)
        {
            DisconnectRegistry();

            if (RemoteConnection.IsLocalComputer(computer))
            {
                rootKey = Registry.LocalMachine;
            }
            else
            {
                try
                {
                    GFILog.LogInfo("Open registry...");
                    // If this fails, for example because the remote service is stopped, the catch
                    // starts the service and tries once more.
                    rootKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer);
                    GFILog.LogInfo("Registry opened.");
                }
                catch (Exception e)
                {
                    remoteRegistryStarted = StartRemoteRegistry(computer);
                    if (remoteRegistryStarted)
                    {
                        GFILog.LogInfo("Retry to connect the registry...");
                        this.computer = computer;
                        try
                        {
                            rootKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer);
                            return;
                        }
                        catch(Exception e1)
                        {
                            GFILog.LogError(e1.Message);
                            throw new RegistryException("Failed to open registry connection", e1);
                        }
                    }
                    // When the service could not be started, the error from the first attempt is
                    // wrapped instead.
                    throw new RegistryException("Failed to open registry connection", e);
                }
            }
        }

        public void DisconnectRegistry()
        {
            if (rootKey != null)
            {
                rootKey.Close();
                GFILog.LogInfo("Rootkey closed.");
                rootKey = null;
            }
            // A service that was already running before this class connected is left running.
            if (remoteRegistryStarted && computer.Length > 0)
            {
                StopRemoteRegistry(computer);
                remoteRegistryStarted = false;
                computer = string.Empty;
            }
        }

        public RegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        /// <summary>
        /// The caller owns the returned key and must close it; the result is null when not
        /// connected or when the subkey does not exist.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            RegistryKey subKey = null;

            if (rootKey != null)
            {
                GFILog.LogInfo("Opening registry subkey {0}...", name);
                subKey = rootKey.OpenSubKey(name, writable);
                if (subKey != null)
                {
                    GFILog.LogInfo("Registry subkey opened.");
                }
                else
                {
                    GFILog.LogInfo("Failed to open subkey opened.");
                }
            }
            return subKey;
        }

        public bool KeyExists(string name)
        {
            if (rootKey != null)
            {
                GFILog.LogInfo("Checking if registry subkey {0} exists...", name);
                // The key is opened read-only and closed at once, since only its existence
                // matters.
                RegistryKey subKey = rootKey.OpenSubKey(name);
                
                if (subKey != null)
                {
                    GFILog.LogInfo("Registry key exists.");
                    subKey.Close();
                    return true;
                }
                else
                {
                    GFILog.LogInfo("Registry key doesn't exist.");
                }
            }
            return false;
        }

        /// <summary>
        /// A failure is logged and turned into false, so ConnectRegistry reports the first open
        /// error.
        /// </summary>
        private bool StartRemoteRegistry(string computer)
        {
            try
            {
                GFILog.LogInfo("Starting remote registry...");
                RemoteService.StartService(computer, remoteRegistry);
                GFILog.LogInfo("Remote registry started.");
            }
            catch (Exception e)
            {
                GFILog.LogInfo("Faile to start remote registry. " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any error is swallowed and reported as false, so disconnecting still finishes.
        /// </summary>
        private bool StopRemoteRegistry(string computer)
        {
            try
            {
                RemoteService.StopService(computer, remoteRegistry);
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
