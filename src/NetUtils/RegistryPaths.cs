/*
 * Registry key paths and value names that RemoteInformation reads and writes, with a plain and a
 * Wow6432Node variant of each base key chosen by its redirection flag.
 */
namespace Deployment.NetUtils
{
    internal class RegistryPaths
    {
        /// <summary>
        /// Only this one processor's Identifier value is read to decide whether the system is
        /// 64-bit.
        /// </summary>
        internal const string WindowsProcessorVersionKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        internal const string WindowsUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal const string WindowsUninstallKey64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal const string WindowsCurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        internal const string WindowsInstallerKey = @"SOFTWARE\Classes\Installer\Products\";
        internal const string WindowsInstallerKey64 = @"SOFTWARE\Classes\Wow6432Node\Installer\Products\";
        /// <summary>
        /// Root keys end in a backslash so AgentSettings can be appended directly, giving for
        /// example SOFTWARE\GFI\EndpointSecurity4\AgentSettings.
        /// </summary>
        internal const string LanguardPSCRootKey = @"SOFTWARE\GFI\LPSC2\";
        internal const string EndPointSecurity3RootKey = @"SOFTWARE\GFI\EndpointSecurity3\";
        internal const string EndPointSecurity4RootKey = @"SOFTWARE\GFI\EndpointSecurity4\";
        internal const string LanguardPSCRootKey64 = @"SOFTWARE\Wow6432Node\GFI\LPSC2\";
        internal const string EndPointSecurity3RootKey64 = @"SOFTWARE\Wow6432Node\GFI\EndpointSecurity3\";
        internal const string EndPointSecurity4RootKey64 = @"SOFTWARE\Wow6432Node\GFI\EndpointSecurity4\";
        internal const string AgentSettings = @"AgentSettings";
        /// <summary>
        /// Opened as a subkey of AgentSettings when reading, and joined with an explicit backslash
        /// when writing ComputerID.
        /// </summary>
        internal const string AgentConfiguration = @"Config";
        internal const string SystemRoot = @"SystemRoot";
        /// <summary>
        /// Read as a string and parsed into a Version whose major and minor parts decide
        /// redirection.
        /// </summary>
        internal const string WindowsCurrentVersion = @"CurrentVersion";
        internal const string ProcessorVersion = @"Identifier";
        internal const string Path = @"Path";
        internal const string Build = @"Build";
        internal const string DataDir = @"DataDir";
        internal const string LastUpdated = @"LastUpdated";
        internal const string ExtraData = @"ExtraData";
        internal const string ComputerId = @"ComputerID";

    }
}
