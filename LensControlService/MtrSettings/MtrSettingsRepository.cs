/*
 * Reads and writes settings for the room device. These are the console-control plugin's install
 * folder, file version and enable flag under an HKLM registry key, and the display name of the
 * default room user's account, taken from JSON files in that user's app data. Registry and file
 * access go through injected wrappers, and each registry call opens the key afresh and disposes
 * it. The reading methods log errors and return null, false or an empty string, while
 * SetCameraControlEnabled logs and rethrows.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Wrappers;

namespace LensControlService.MtrSettings
{
    public class MtrSettingsRepository : IMtrSettingsRepository
    {
        private const string DefaultMTRUser = "Skype";
        /// <summary>
        /// Relative to HKLM; Path.Combine joins the parts with the Windows backslash that registry
        /// paths use.
        /// </summary>
        internal readonly string ConsoleControlPluginPath = Path.Combine("SOFTWARE", "Policies", "IXVEVO", "IXVEVO Console Control Plugin");
        internal readonly string InstalledProgramsPluginPath = Path.Combine("SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall");
        private const string TeamsAppName = "MSTeamsRooms_8wekyb3d8bbwe";
        /// <summary>
        /// Root of the system folder: for example, C:\Windows\System32 gives C:\. Falls back to C:\
        /// when no root is found.
        /// </summary>
        private readonly string systemDriveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\";
        /// <summary>
        /// Relative to a user profile folder; combined with the drive and the user name in
        /// GetMTRUserDisplayName.
        /// </summary>
        private readonly string mtrAppAccountPath = Path.Combine("AppData", "Local", "Packages", TeamsAppName, "LocalCache", "Local", "Microsoft", "OneAuth", "accounts");
        private readonly ILogger<MtrSettingsRepository> logger;
        private readonly IWindowsRegistryTool registry;
        private readonly IFileSystem fileSystem;

        public MtrSettingsRepository(ILogger<MtrSettingsRepository> logger,
            IWindowsRegistryTool registry,
            IFileSystem fileSystem)
        {
            this.logger = logger;
            this.registry = registry;
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Returns the file version of the plugin executable in the registered InstallLocation.
        /// Returns null when the key or a string InstallLocation is missing, or when reading the
        /// version throws, for example because the file is absent.
        /// </summary>
        public string GetInstalledHPCCVersion()
        {
            try
            {
                using IRegistryKey subKey = registry.OpenSubKey(
                    Microsoft.Win32.Registry.LocalMachine,
                    ConsoleControlPluginPath);

                if (subKey != null)
                {
                    if (subKey.GetValue("InstallLocation") is string value)
                    {
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(
                            Path.Combine(value, "IXVEVO.ConsoleControl.Plugin.exe"));
                        return fileVersion.FileVersion;
                    }
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error GetInstalledHPCCVersion()");
                }
            }

            return null;
        }
        /// <summary>
        /// Writes 1 or 0 as a DWORD named EnableRoomControlPlugin, and returns false without
        /// writing when the key cannot be opened.
        /// </summary>
        public bool SetCameraControlEnabled(bool enabled)
        {
            try
            {
                using IRegistryKey subKey = registry.OpenSubKey(
                    Microsoft.Win32.Registry.LocalMachine,
                    ConsoleControlPluginPath);

                if (subKey != null)
                {
                    int value = enabled ? 1 : 0;
                    subKey.SetValue("EnableRoomControlPlugin", value, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error setting camera control");
                }

                // Rethrowing keeps a failed write distinct from the false that is returned for a
                // missing key.
                throw;
            }

            return false;
        }

        /// <summary>
        /// True only when the value is an int equal to 1. A missing key or value, any other number,
        /// or a value of another type all read as disabled.
        /// </summary>
        public bool GetCameraControlEnabled()
        {
            try
            {
                using IRegistryKey subKey = registry.OpenSubKey(
                    Microsoft.Win32.Registry.LocalMachine,
                    ConsoleControlPluginPath);

                if (subKey != null)
                {
                    object value = subKey.GetValue("EnableRoomControlPlugin");
                    if (value is int intValue)
                    {
                        return intValue == 1;
                    }
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error getting EnableRoomControlPlugin");
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the full plugin executable path only when InstallLocation is a non-empty string
        /// and the file exists there; otherwise returns null.
        /// </summary>
        public string GetCameraControlInstallPath()
        {
            try
            {
                using IRegistryKey subKey = registry.OpenSubKey(
                    Microsoft.Win32.Registry.LocalMachine,
                    ConsoleControlPluginPath);

                if (subKey != null)
                {
                    if (subKey.GetValue("InstallLocation") is string value && !string.IsNullOrEmpty(value))
                    {
                        string programPath = Path.Combine(value, "IXVEVO.ConsoleControl.Plugin.exe");
                        if (fileSystem.FileExists(programPath))
                        {
                            return programPath;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error retrieving camera control app install path.");
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the display name of the room app's account, read from the default room user's
        /// account files (the first file that names one), or an empty string.
        /// </summary>
        public string GetMTRUserDisplayName()
        {
            try
            {
                // Example: C:\, Users, the default user and the accounts path combine to
                // C:\Users\<default user>\AppData\Local\Packages\...\accounts.
                string accountsPath = Path.Combine(systemDriveLetter, "Users", DefaultMTRUser, mtrAppAccountPath);
                if (fileSystem.DirectoryExists(accountsPath))
                {
                    // Select is lazy, so files are parsed only until the first non-empty name.
                    // ParseMTRUserDisplayName never returns null, which keeps name.Length valid,
                    // and ?? covers a folder with no files.
                    return fileSystem.GetFiles(accountsPath).Select(ParseMTRUserDisplayName).FirstOrDefault(name => name.Length > 0) ?? string.Empty;
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error GetMTRUserDisplayName()");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads one file as JSON. A blank path, a missing file, invalid JSON, a null root or no
        /// DisplayName all give an empty string, so the caller moves on to the next file.
        /// </summary>
        private string ParseMTRUserDisplayName(string userAcctFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userAcctFile) || !fileSystem.FileExists(userAcctFile))
                {
                    return string.Empty;
                }

                using Stream stream = fileSystem.OpenRead(userAcctFile);
                MTRAccountInfo root = JsonSerializer.Deserialize<MTRAccountInfo>(stream);
                return root?.DisplayName ?? string.Empty;
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Error occurred while parsing MTR user display name from {@userAcctFile}.", userAcctFile);
                }
                return string.Empty;
            }
        }
    }
}
