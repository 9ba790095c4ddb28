/*
 * Presents the two device settings "Anti Startle" and "Anti-Startle" to callers as one combined
 * setting, whose names differ only by a space versus a hyphen. Reads fetch both from the device
 * and merge them with the inherited CreateCombinedAntiStartleSetting. List updates swap the two
 * entries for the merged one. Writes split the chosen combined value into two boolean writes
 * through AntiStartleCombinedToRealSettingMap.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// This setting configuration is used on some specific Valnenex devices, and not all. This setting is a combination
    /// of two settings returned by the device and combined together.
    /// </summary>
    internal class AntiStartleCombinedSettingConfig : AntiStartleSettingsConfigBase
    {
        /// <summary>
        /// Used both to read the two underlying settings and to write them back.
        /// </summary>
        private readonly IDeviceOperations deviceOperations;

        public AntiStartleCombinedSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            // The two reads run one after the other and do not take a caller token, so they cannot
            // be cancelled.
            Setting? standardSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti Startle",
                CancellationToken.None);
            Setting? microphoneOrHeadsetSetting =
                await deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);

            return CreateCombinedAntiStartleSetting(standardSetting, microphoneOrHeadsetSetting);
        }

        public override void UpdateSettingList(string deviceId, IAttachedDevice device,
            List<Setting> existingSettings, bool includesCurrentValues)
        {
            // SingleOrDefault gives null when the name is absent, and it throws if the list holds
            // the same name twice.
            Setting? standardSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti Startle");
            Setting? microphoneOrHeadsetSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti-Startle");

            Setting? combinedSetting = CreateCombinedAntiStartleSetting(standardSetting, microphoneOrHeadsetSetting);
            // The list changes only when both underlying entries exist and merging produced a
            // result. A device that has just one of the two keeps that entry unchanged. The
            // combined entry is appended at the end of the list.
            if (combinedSetting != null && standardSetting != null && microphoneOrHeadsetSetting != null)
            {
                existingSettings.Add(combinedSetting);
                existingSettings.Remove(standardSetting);
                existingSettings.Remove(microphoneOrHeadsetSetting);
            }
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
            CancellationToken cancellationToken)
        {
            // A null or empty value, or a string missing from the map, skips both writes and
            // returns false.
            var valueString = data.SettingValue?.ToString();
            if (!string.IsNullOrEmpty(valueString) &&
                AntiStartleCombinedToRealSettingMap.TryGetValue(valueString!, out (bool Standard, bool Microphone) realSettingsValues))
            {
                // The with-expression copies the request and changes only its name and value, so
                // the device id and the other fields carry over. The standard write goes first. If
                // it throws, the microphone write is never attempted.
                await deviceOperations.SetSettingAsync(data with { SettingName = "Anti Startle", SettingValue = realSettingsValues.Standard }, cancellationToken);
                await deviceOperations.SetSettingAsync(data with { SettingName = "Anti-Startle", SettingValue = realSettingsValues.Microphone }, cancellationToken);

                return true;
            }

            return false;
        }
    }
}
