using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// This setting configuration is used on some specific Valnenex devices that have an enhanced version of anti-startle
    /// setting that can be controlled separately from the regular anti-startle setting.
    /// </summary>
    internal class AntiStartleEnhancedSettingConfig : AntiStartleSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public AntiStartleEnhancedSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            Setting? enhancedSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, CancellationToken.None);

            try
            {
                // Check if the device also supports the regular anti-startle setting
                var standardSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);
                // Only when both names answer is the value suppressed, leaving the combined
                // setting as the single entry the client sees.
                if (standardSetting != null && enhancedSetting != null)
                {
                    // Device supports both, so we should use the combined setting instead
                    return null!;
                }
            }
            catch
            {
                // If we can't check, assume it's the enhanced setting
            }

            // May be null when the device did not return the enhanced setting.
            return enhancedSetting;
        }

        public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        {
            // If this is the enhanced setting, we need to map it to the combined setting
            // This ensures consistency with applications that expect only one setting
            try
            {
                // Blocks synchronously on the device read because this override is not async; a
                // slow device stalls the change notification for that long.
                var standardSetting = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti Startle", CancellationToken.None).GetAwaiter().GetResult();
                var convertedSetting = CreateCombinedAntiStartleSetting(standardSetting, changedSetting);
                if (convertedSetting != null)
                {
                    return convertedSetting;
                }
            }
            catch
            {
                // If there's an error, just return the original setting
            }

            // Reached when the standard setting is absent, no combined value could be built, or
            // the read threw.
            return base.OnSettingChanged(changedSetting, device);
        }
    }
}
