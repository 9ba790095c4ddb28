/*
 * Sends a restore-defaults request to the device as a "Factory Reset" setting, listed under the
 * renamed name built from the admin prefix.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

internal class RestoreDefaultsSettingConfig : DependentCameraSettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private const string AdminRestoreDefaultsPrefix = "Admin ";
    
    public RestoreDefaultsSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations)
    {
        this.deviceOperations = deviceOperations;

        // The prefix constant gives "Admin " + "Restore Defaults" = "Admin Restore Defaults".
        RenamedSettingName = $"{AdminRestoreDefaultsPrefix}Restore Defaults";
        DefaultCameraSettingName = "Restore Defaults";
        DependentSettingName = "Simple Password Value";
        OriginalCameraSettingName = "Reboot";
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        try
        {
            // The record copy changes only the setting name, so the value and other request data
            // are forwarded unchanged. Any exception is reported as false, and true means only
            // that the set call returned.
            await deviceOperations.SetSettingAsync(data with { SettingName = "Factory Reset" }, cancellationToken);
        }
        catch
        {
            return false;
        }

        return true;
    }
}
