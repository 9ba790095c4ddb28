using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// This setting configuration is used on some specific Valnenex devices that have a standard version of anti-startle
    /// setting.
    /// </summary>
    internal class AntiStartleStandardSettingConfig : AntiStartleSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public AntiStartleStandardSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            // Get the standard Anti Startle setting
            Setting? standardSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, CancellationToken.None);

            try
            {
                // Check if the device also supports the enhanced anti-startle setting
                Setting? microphoneSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);
                // Both names present means the combined setting takes over, so this one is hidden.
                if (standardSetting != null && microphoneSetting != null)
                {
                    // Device supports both, so we should use the combined setting instead
                    return null!;
                }
            }
            catch
            {
                // If we can't check, assume it's the standard setting
            }

            return standardSetting;
        }

        public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        {
            // If this is the standard setting, we need to map it to the combined setting
            // This ensures consistency with applications that expect only one setting
            try
            {
                // Synchronous wait on the device read, since this override cannot await.
                var microphoneSetting = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti-Startle", CancellationToken.None).GetAwaiter().GetResult();
                var convertedSetting = CreateCombinedAntiStartleSetting(changedSetting, microphoneSetting);
                if (convertedSetting != null)
                {
                    return convertedSetting;
                }
            }
            catch
            {
                // If there's an error, just return the original setting
            }

            // Reached when the microphone setting is missing, no combined value results, or the
            // read threw.
            return base.OnSettingChanged(changedSetting, device);
        }
    }
}
