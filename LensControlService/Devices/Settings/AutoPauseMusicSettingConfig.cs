using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// The setting configuration for the auto pause music setting.
    /// </summary>
    internal class AutoPauseMusicSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public AutoPauseMusicSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        /// <summary>
        /// Gets the Auto Pause Music setting.
        /// </summary>
        /// <param name="deviceId"> The device id.</param>
        /// <param name="device"> The device.</param>
        /// <returns> The Auto Pause Music setting modified with enabled set or null.</returns>
        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            // There is a parent setting Wearing Sensor, which should be checked before this one.
            return await SubSettingHelper.SetEnabledAndReturnSettingAsync("Wearing Sensor", SettingName,
                name => deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId,
                    name, CancellationToken.None));
        }
    }
}
