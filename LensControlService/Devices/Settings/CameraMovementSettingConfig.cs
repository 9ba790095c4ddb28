/*
 * Reads "Camera Movement" and ties its enablement to the "Camera Tracking Mode" parent setting.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// A setting configuration for the 'Camera Movement' setting.
    internal class CameraMovementSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public CameraMovementSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            // The predicate disables this setting when the parent is "Gallery", "People Framing"
            // or "Off". Any other value, such as "Group Framing", enables it.
            return await SubSettingHelper.SetEnabledAndReturnSettingAsync("Camera Tracking Mode", SettingName,
                name => deviceOperations.GetSettingAsync(
                    device.PrimaryConnectionBusDeviceId,
                    name, CancellationToken.None),
                x => CameraTrackingModeSettingConfig.IsChildSettingEnabled(x.Value?.ToString())
            );
        }
    }
}
