/*
 * Answers the system-database queries on Windows by reading registry values through the injected
 * registry tool, and for the log-path list also writing them back. Each method opens its own key,
 * reads one value, disposes the key and converts the result, so calls share no state beyond the
 * subkey paths fixed in the constructor. Each method wraps its registry work in a catch that logs
 * the exception and falls back to an empty, null, false or default result instead of throwing.
 */
namespace LensControlService.Database;

using global::System;
using global::System.Collections.Generic;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using global::System.IO;
using global::System.Linq;

public class WindowsRegistrySystemDatabase : ISystemDatabase
{
    private readonly ILogger<WindowsRegistrySystemDatabase> logger;
    private readonly IWindowsRegistryTool registryTool;
    private readonly string lensDesktopSubKeyPath;
    private readonly string lensRoomSubKeyPath;

    public const string MACHINE_GUID_KEY = @"SOFTWARE\Microsoft\Cryptography";
    public const string MACHINE_GUID_VALUE = "MachineGuid";
    public const string DESKTOP1_KEY = @"Software\Valnenex, Inc.\Poly Lens";
    /// <summary>
    /// Read from the current user's hive by GetDeviceId; the other keys are opened under the local
    /// machine hive.
    /// </summary>
    public const string DEVICEID_VALUE = "IOT_DEVICE_ID";

    public WindowsRegistrySystemDatabase(ILogger<WindowsRegistrySystemDatabase> logger, IWindowsRegistryTool registryTool)
    {
        this.logger = logger;
        this.registryTool = registryTool;
        // Path.Combine joins with backslashes on Windows, giving the same form as the literal
        // registry paths used elsewhere.
        this.lensDesktopSubKeyPath = Path.Combine("SOFTWARE", "Valnenex", "Valnenex Lens Desktop");
        this.lensRoomSubKeyPath = Path.Combine("SOFTWARE", "IXVEVO Inc.", "Valnenex Lens Room");
    }

    public Dictionary<string, string> GetInstalledCalveBex()
    {
        // Maps a display name to its version string; holds at most one entry.
        var components = new Dictionary<string, string>();
        try
        {
            // Both keys are disposed by the nested usings; if the uninstall key is missing, the
            // null-conditional leaves the inner key null and an empty map is returned.
            using (IRegistryKey? componentRegKey = registryTool.OpenSubKey(
                Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            using (IRegistryKey? hpCCKey = componentRegKey?.OpenSubKey("{94C30899-21BE-4C1B-92D7-D514AEDAE704}", true))
            {
                if (hpCCKey != null)
                {
                    object? version = registryTool.GetValue(hpCCKey, "DisplayVersion");
                    // A missing DisplayVersion leaves the map empty; otherwise the version is
                    // stored under one fixed display name.
                    if (version == null)
                    {
                        return components;
                    }
                    components.Add("IXVEVO Console Control", version?.ToString() ?? string.Empty);
                }
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, "Failed to list Calvebex installed on system");
            }
        }
        return components;
    }

    [Obsolete("This method is risky to use during instalation, please use GetLDCombinedProductVersion")]
    public string? GetLensDesktopProductVersion()
    {
        try
        {
            const string VERSION_KEY = "Version";
            using (IRegistryKey? lensDesktopKey = registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath))
            {
                string? versionData = null;
                if (lensDesktopKey == null)
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("Lens Desktop product version registry key is null, will return version as null");
                    }
                    return null;
                }
                // The as-cast gives null for a missing value or one stored as a non-string type,
                // so callers see null then as well.
                versionData = registryTool.GetValue(lensDesktopKey, VERSION_KEY) as string;
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("Lens Desktop product version registry key is not null, version is {0}", versionData);
                }
                return versionData;
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, "Error getting Lens Desktop product version");
            }
        }
        return null;
    }

    public void SetMtrLogPath(string path)
    {
        string SKYPE_REGISTRY_MULTISTRING_LOGGER_PATH = "Oem-Tracing";
        string ROOM_SYSTEM_KEY = @"SOFTWARE\Microsoft\SkypeRoomSystem";
        try
        {
            if (path is null) return;
            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation($"Adding {path} from Windows Registry");
            }

            // OpenSubKey may still return null here; the next line returns in that case.
            using (IRegistryKey roomSystemKey = registryTool.OpenSubKey(Registry.LocalMachine, ROOM_SYSTEM_KEY)!)
            {
                if (roomSystemKey == null) return;

                string[]? currentList = registryTool.GetValue(roomSystemKey, SKYPE_REGISTRY_MULTISTRING_LOGGER_PATH) as string[];
                // The value is only updated, never created: if it is absent or not a multi-string,
                // the method returns without writing.
                if (currentList == null) return;

                var stringList = new List<string>(currentList);
                // Matching is exact and case-sensitive, e.g. [a, b] plus c writes [a, b, c], while
                // [a, b] plus a writes [a, b] back unchanged.
                if (!stringList.Any(item => item == path))
                {
                    stringList.Add(path);
                }
                // The whole list is rewritten even when nothing was added.
                registryTool.SetValue(
                    roomSystemKey,
                    SKYPE_REGISTRY_MULTISTRING_LOGGER_PATH,
                    stringList.ToArray(),
                    RegistryValueKind.MultiString);
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(ex, "Error setting registry log path");
            }
        }
    }

    public void RemoveMtrLogPath(string path)
    {
        // The null check and log sit outside the try, so only the registry work below is guarded
        // by the catch.
        if (path is null) return;
        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation($"Removing {path} from Windows Registry");
        }

        string SKYPE_REGISTRY_MULTISTRING_LOGGER_PATH = "Oem-Tracing";
        string ROOM_SYSTEM_KEY = @"SOFTWARE\Microsoft\SkypeRoomSystem";
        try
        {
            using (IRegistryKey roomSystemKey = registryTool.OpenSubKey(Registry.LocalMachine, ROOM_SYSTEM_KEY)!)
            {
                if (roomSystemKey == null) return;

                string[]? currentList = registryTool.GetValue(roomSystemKey, SKYPE_REGISTRY_MULTISTRING_LOGGER_PATH) as string[];
                // As in SetMtrLogPath, an absent or non-multi-string value returns without
                // writing.
                if (currentList == null) return;

                var stringList = new List<string>(currentList);
                // List.Remove drops only the first exact match, e.g. [a, b, a] minus a writes [b,
                // a]; a path not in the list still causes the unchanged list to be written back.
                stringList.Remove(path);
                registryTool.SetValue(
                    roomSystemKey,
                    SKYPE_REGISTRY_MULTISTRING_LOGGER_PATH,
                    stringList.ToArray(),
                    RegistryValueKind.MultiString);
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(ex, "Error removing registry log path");
            }
        }
    }

    public string GetDeviceId()
    {
        try
        {
            // Looks under the current user's hive, so the result depends on the account the
            // service runs as.
            using (IRegistryKey? desktop1Key = registryTool.OpenSubKey(Registry.CurrentUser, DESKTOP1_KEY))
            {
                if (desktop1Key != null)
                {
                    object? value = registryTool.GetValue(desktop1Key, DEVICEID_VALUE);
                    // Any non-null value is converted with ToString; a missing key or value falls
                    // through to the empty-string result.
                    if (value != null)
                    {
                        string? deviceId = value?.ToString() ?? string.Empty;
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation("DeviceId {deviceId} retrieved from legacy Lens Desktop 1.0", deviceId);
                        }
                        return deviceId;
                    }
                }
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Lookup error of DeviceId for Lens Desktop 1.0");
            }
        }
        return string.Empty;
    }

    public string GetMachineGuid()
    {
        try
        {
            // Reads from the local machine hive; a missing key or value, or a failed read, yields
            // the empty string.
            using (IRegistryKey? machineGuidKey = registryTool.OpenSubKey(Registry.LocalMachine, MACHINE_GUID_KEY))
            {
                if (machineGuidKey != null)
                {
                    object? value = registryTool.GetValue(machineGuidKey, MACHINE_GUID_VALUE);
                    if (value != null)
                    {
                        string? machineGuid = value?.ToString() ?? string.Empty;
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation("DeviceId {deviceId} retrieved from fallback mechanism", machineGuid);
                        }
                        return machineGuid;
                    }
                }
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Error getting machine GUID");
            }
        }
        return string.Empty;
    }

    public bool IsLensDesktopInstalledInNoDataMode()
    {
        const string NODATA_MODE_KEY = "noData";
        try
        {
            using (IRegistryKey? lensDesktopKey = registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath))
            {
                string? noDataSetting = null;
                if (lensDesktopKey != null)
                {
                    // Only a string value of exactly 1 yields true; a value stored as a number
                    // reads as null through the as-cast, so a numeric 1 gives false.
                    noDataSetting = registryTool.GetValue(lensDesktopKey, NODATA_MODE_KEY) as string;
                }
                return noDataSetting == "1";
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Error getting noData mode");
            }
        }
        return false;
    }

    public bool IsLensDesktopInstalledInNoUserInfoMode()
    {
        const string NOUSERINFO_MODE_KEY = "noUserInfo";
        try
        {
            using (IRegistryKey? lensDesktopKey = registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath))
            {
                string? noUserInfoSetting = null;
                if (lensDesktopKey != null)
                {
                    // Same rule as the noData check: only the string 1 counts, and a missing key
                    // gives false.
                    noUserInfoSetting = registryTool.GetValue(lensDesktopKey, NOUSERINFO_MODE_KEY) as string;
                }
                return noUserInfoSetting == "1";
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Error getting noUserInfo mode");
            }
        }
        return false;
    }

    public Context GetRoomContext()
    {
        const string PC_ROOM_TYPE_KEY = "PCRoomType";
        const string ZOOM_ROOM_CONTEXT = "Zoom";
        const string ROOM_REGISTRY_LOCATION = @"SOFTWARE\Hp Inc.\Poly Lens Room";
        try
        {
            // A missing key, a missing value or any value other than the one matched below all
            // mean the desktop context.
            using (IRegistryKey? roomKey = registryTool.OpenSubKey(Registry.LocalMachine, ROOM_REGISTRY_LOCATION))
            {
                if (roomKey == null)
                {
                    return Context.Desktop;
                }

                object? maybeRoomContext = roomKey.GetValue(PC_ROOM_TYPE_KEY);
                if (maybeRoomContext == null)
                {
                    return Context.Desktop;
                }

                var roomContext = maybeRoomContext?.ToString()?.ToLower() ?? string.Empty;
                // Both sides are lowered before comparing, so the stored value matches in any
                // letter case.
                if (roomContext == ZOOM_ROOM_CONTEXT.ToString().ToLower())
                {
                    return Context.Zoom;
                }
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Error getting room context");
            }
        }
        // Reached after an exception or an unmatched value, so this method returns only the
        // desktop context or the one matched above.
        return Context.Desktop;
    }

    public string GetRoomLoginlessToken()
    {
        const string TENANT_TOKEN_KEY = @"Tenant Token";
        try
        {
            // Uses the room subkey path, unlike IsLensDesktopInstalledLoginless, which reads the
            // same value name under the desktop path.
            using (IRegistryKey? roomKey = registryTool.OpenSubKey(Registry.LocalMachine, lensRoomSubKeyPath))
            {
                if (roomKey == null)
                {
                    return string.Empty;
                }

                object? maybeTenantToken = roomKey.GetValue(TENANT_TOKEN_KEY);
                if (maybeTenantToken == null)
                {
                    return string.Empty;
                }

                var tenantToken = maybeTenantToken?.ToString() ?? string.Empty;
                // A blank or whitespace-only token becomes the empty string, so callers need test
                // only for emptiness.
                return string.IsNullOrWhiteSpace(tenantToken) ? string.Empty : tenantToken;
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Error getting LD Tenant Token value from registry");
            }
        }
        return string.Empty;
    }

    public bool IsLensDesktopInstalledLoginless()
    {
        const string TENANT_TOKEN_KEY = @"Tenant Token";
        try
        {
            // A missing key or value means not loginless.
            using (IRegistryKey? roomKey = registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath))
            {
                if (roomKey == null)
                {
                    return false;
                }

                object? maybeTenantToken = roomKey.GetValue(TENANT_TOKEN_KEY);
                if (maybeTenantToken == null)
                {
                    return false;
                }

                var tenantToken = maybeTenantToken?.ToString() ?? string.Empty;
                // A whitespace-only token counts as not loginless.
                return !string.IsNullOrWhiteSpace(tenantToken);
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, $"Error getting if LD is loginless");
            }
        }
        return false;
    }

    public string? GetLDCombinedProductVersion()
    {
        try
        {
            const string ld_combined_installer_version = "LDCombinedInstallerVersion";
            using (IRegistryKey? lensDesktopKey = registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath))
            {
                string? combinedInstallerData = null;
                if (lensDesktopKey == null)
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("LD combined installer product version registry key is null, will return version as null");
                    }
                    return null;
                }
                // The as-cast yields null when the value is missing or not a string, so null
                // covers a missing key, a missing value and a non-string value alike.
                combinedInstallerData = registryTool.GetValue(lensDesktopKey, ld_combined_installer_version) as string;
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("LD combined installer product version registry key is not null, version is {0}", combinedInstallerData);
                }
                return combinedInstallerData;
            }
        }
        catch (Exception exc)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(exc, "Error getting LD combined installer product version");
            }
        }
        return null;
    }
}
