/*
 * Reads this connection setting from the device through a helper tied to the "Manage All" parent
 * setting; only reading is overridden here.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using System.Threading;

namespace LensControlService.Devices.Settings
{
    internal class ConnectionSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public ConnectionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        /// <summary>
        /// The value is resolved through the "Manage All" parent setting, using no cancellation.
        /// </summary>
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            // The helper gets the parent name, this setting's name and a reader lambda, and each
            // name it passes is fetched from the device's primary connection bus path.
            return await SubSettingHelper.SetEnabledAndReturnSettingAsync(
                "Manage All", 
                SettingName, 
                name => deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None));
        }
    }
}
