using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// A setting configuration for the 'CameraTrackingMode' setting.
    internal class CameraTrackingModeSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        private string? state;
        /// <summary>
        /// Keys are compared with device.LensProductId exactly, with the default case-sensitive
        /// comparer, so the lower-case hex form must match what the device reports.
        /// </summary>
        private readonly Dictionary<string, List<string>> supportedTrackingModesForCameras;    // product id, values for choice list 

        public CameraTrackingModeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            this.supportedTrackingModesForCameras = new Dictionary<string, List<string>>()
            {
                // Eagle Eye IV Int camera with Expansion Mic Pro Kit
                {"9290", new List<string> { "Off", "Group Framing" }},
                // Eagle Eye IV USB2
                {"92b2", new List<string> { "Off", "Group Framing", "Speaker Framing", "Gallery", "Conversation", "Presenter"} },
                // Eagle Eye IV USB3
                {"9217", new List<string> { "Off", "Group Framing", "Speaker Framing", "Gallery", "Conversation", "Presenter"} },
                // Eagle Eye Producer
                {"9204", new List<string> { "Off" } },
                // G7500
                {"92a1", new List<string> { "Off", "Group Framing", "Speaker Framing", "Gallery" } },
                // G7500 Int
                {"92c6", new List<string> { "Off", "Group Framing", "Speaker Framing", "Gallery" } },
                // Studio P5 USB
                {"9294", new List<string> { "Off", "Group Framing", "Presenter" } },
                // Eagle Eye IV Bar
                {"92d8", new List<string> { "Off", "Group Framing", "Speaker Framing", "Gallery" } }
            };
        }

        /// <summary>
        /// Handles a changed 'CameraTrackingMode' setting.
        /// </summary>
        /// <param name="changedSetting">The changed setting.</param>
        /// <param name="device">The device where the setting was changed.</param>
        /// <returns>The changed setting with meta data indicating which other settings should also be changed.</returns>
        public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        {
            var newTrackingMode = changedSetting.Value?.ToString();
            // An unchanged mode is passed through so child enablement is not recomputed on
            // repeated notifications.
            if (newTrackingMode == state)
            {
                return changedSetting;
            }

            state = newTrackingMode;

            // A null mode becomes the empty string, which falls to the default branch and returns
            // the setting untouched.
            return SetRelatedSettings(newTrackingMode ?? string.Empty, changedSetting, device);
        }

        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName,
                        CancellationToken.None);

            if (setting != null)
            {
                var settingWithSupportedTrackingModes = SetPossibleTrackingMode(device, setting);
                return SetRelatedSettings(settingWithSupportedTrackingModes.Value?.ToString() ?? string.Empty,
                    settingWithSupportedTrackingModes, device);
            }

            return null;
        }

        public override void UpdateSettingList(string deviceId, IAttachedDevice device,
            List<Setting> existingSettings, bool includesCurrentValues)
        {
            var settingToReplace = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            if (settingToReplace != null)
            {
                // Remove then add puts the replaced setting at the end of the list; only the first
                // entry with this name is replaced.
                existingSettings.Remove(settingToReplace);

                // Update the supported tracking mode choices for the setting from the dictionary above
                var settingWithSupportedTrackingModes = SetPossibleTrackingMode(device, settingToReplace);
                existingSettings.Add(settingWithSupportedTrackingModes);
            }
        }

        public static bool IsChildSettingEnabled(string? trackingModeValue)
        {
            // Must stay in line with SetRelatedSettings; Conversation disables children there but
            // counts as enabled here.
            return trackingModeValue switch
            {
                "Gallery" or "People Framing" or "Off" => false,
                _ => true
            };
        }

        /// <summary>
        /// Supported tracking modes are hardcoded in <see cref="supportedTrackingModesForCameras"/>. This is needed
        /// because the device might return more tracking modes than are actually supported on that device.
        /// </summary>
        private Setting SetPossibleTrackingMode(IAttachedDevice device, Setting setting)
        {
            // Unknown models keep whatever choice list the device reported.
            if (!this.supportedTrackingModesForCameras.TryGetValue(device.LensProductId, out var possibleValues))
            {
                return setting;
            }

            // A fresh metadata object keeps only Type, so any other metadata fields on the
            // original are dropped.
            return setting with
            {
                Meta = new BusListSettingsMetadata
                {
                    PossibleValues = possibleValues,
                    Type = setting.Meta.Type,
                }
            };
        }

        private Setting? SetRelatedSettings(string changedParentSettingValue, Setting changedSetting, IAttachedDevice device)
        {
            var sameAsTrackingModeMessage = new List<string>
            {
                "Camera Movement",
                "Tracking Speed",
                "Frame Size",
                "Maximum Zoom"
            };

            switch (changedParentSettingValue)
            {
                case "Off":
                    // Children stay enabled only if their own value is not "Off", so a child that
                    // is itself off is shown disabled.
                    return ChangeChildSettingsEnablement(changedSetting, device, sameAsTrackingModeMessage,
                        x => x.Value?.ToString() != "Off");
                case "Group Framing":
                case "Speaker Framing":
                    return ChangeChildSettingsEnablement(changedSetting, device,
                        sameAsTrackingModeMessage, _ => true);
                case "Presenter":
                    // tracking speed and frame size should be available for presenter
                    ChangeChildSettingsEnablement(changedSetting, device,
                        new List<string> { "Tracking Speed", "Frame Size" },
                        _ => true
                    );

                    // camera movement and maximum zoom should not be available for presenter
                    return ChangeChildSettingsEnablement(changedSetting, device,
                        new List<string> { "Camera Movement", "Maximum Zoom" },
                        _ => false
                    );
                case "Conversation":
                case "Gallery":
                case "People Framing":
                    return ChangeChildSettingsEnablement(changedSetting, device,
                        sameAsTrackingModeMessage, _ => false);
                default:
                    // value not found? return the original changedSetting
                    return changedSetting;
            }
        }
    }
}
