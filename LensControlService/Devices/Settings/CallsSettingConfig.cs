/*
 * Reads the "Calls" setting with its enablement taken from the parent "Manage All". When its value
 * changes, it toggles the visibility of four call-related child settings.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// A setting configuration for the 'Calls' setting.
    internal class CallsSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        /// <summary>
        /// Null until the first change, so the first change always updates the children.
        /// </summary>
        private bool? state;

        public CallsSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        {
            // TryParse sets newState to false on failure. A non-boolean value such as "abc"
            // therefore stores false and still updates the children, unless state was already
            // false.
            if (bool.TryParse(changedSetting.Value?.ToString(), out bool newState) && newState == state)
            {
                return changedSetting;
            }

            state = newState;

            return ChangeChildSettingsVisibility(changedSetting, device,
                new List<string> { "Incoming Call", "Answering Call", "Active Audio Tone", "Answer/Ignore" });
        }

        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            // Reads from the device's primary connection bus id rather than from deviceId.
            return await SubSettingHelper.SetEnabledAndReturnSettingAsync("Manage All", SettingName,
                name => deviceOperations.GetSettingAsync(
                    device.PrimaryConnectionBusDeviceId,
                    name, CancellationToken.None)
            );
        }
    }
}
