using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Virtual button-behaviour setting backed by the device's "Custom Button" setting.
    /// </summary>
    internal class CustomButtonBehaviorSettingConfig : CustomButtonSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public CustomButtonBehaviorSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            //We need to verify whether the device supports teams earlier than we'd normally get to the subsetting helper
            var refSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button", CancellationToken.None);

            // A null setting, missing Meta or missing PossibleValues all count as "no Teams
            // support".
            if (refSetting?.Meta?.PossibleValues?.Contains("Microsoft Teams") ?? false)
            {
                //If the device supports teams, just return the setting for the subsetting helper to hide later
                return CreateVirtualSettingForBehaviorOnly(refSetting);
            }

            //Since combined settings don't use inheritance this call doesn't do any harm.
            return await base.GetAsync(deviceId, device);
        }

        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var refSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");

            //Same deal with combined settings as with GetAsync right above
            if (refSetting != null && refSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                existingSettings.Add(CreateVirtualSettingForBehaviorOnly(refSetting));
            }
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // The request is redirected to "Custom Button" with its value unchanged.
            var behaviorRequestData = data with { SettingName = "Custom Button" };

            //The setting handler will update the custom button with the proper resource ID based on the action sent
            await deviceOperations.SetSettingAsync(behaviorRequestData, cancellationToken);

            return true;
        }
    }
}
