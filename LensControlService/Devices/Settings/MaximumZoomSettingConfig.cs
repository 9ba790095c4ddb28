/*
 * Supplies the maximum zoom setting, whose enablement follows the "Camera Tracking Mode" parent
 * setting as judged by CameraTrackingModeSettingConfig.IsChildSettingEnabled.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class MaximumZoomSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    public MaximumZoomSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Both the parent and this setting are read by name from the primary bus device, and the
        // predicate receives the parent's value as a string, or null.
        return await SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Camera Tracking Mode",
            SettingName,
            name => deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None),
            parentSetting => CameraTrackingModeSettingConfig.IsChildSettingEnabled(parentSetting.Value?.ToString()));
    }
}
