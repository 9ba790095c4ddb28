namespace LensControlService.Devices.Settings;

using DeviceLibraries;
using Device;
using ValnenexDeviceApi;
using System.Collections.Concurrent;

/// <summary>
/// Cascades the enablement of Tracking control
/// </summary>
internal class TrackingEnabledSettingConfig : SettingConfigBase
{
    readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Track the state of tracking mode for each device
    /// </summary>
    readonly ConcurrentDictionary<string, Setting> lastTrackingModeSettingValue =
        new ConcurrentDictionary<string, Setting>();

    public TrackingEnabledSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // A null ValueBool counts as enabled, so these dependents stay enabled.
        var dependents = new List<string> { "Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom" };

        // First change the tracking mode off if this setting is turned off
        HandleTrackingModeChange(changedSetting, device);

        // cascade change the dependent settings
        return ChangeChildSettingsEnablement(changedSetting, device, dependents, (x) => changedSetting.ValueBool.GetValueOrDefault(true));
    }

    /// <summary>
    /// Returns the tracking-mode setting it reported, or the changed setting itself when the device
    /// has no "Camera Tracking Mode". OnSettingChanged ignores this return value.
    /// </summary>
    private Setting HandleTrackingModeChange(Setting changedSetting, IAttachedDevice device)
    {
        // Without a tracking-mode setting there is nothing to save, restore or report, so the
        // method returns before raising any change.
        var trackingModeSetting = ReadSetting(device, "Camera Tracking Mode");
        if (trackingModeSetting == null)
        {
            return changedSetting;
        }

        if (changedSetting.ValueBool.HasValue &&
            changedSetting.ValueBool.Value)
        {
            // The setting has been enabled: a live mode is reported as it is, and a mode that is
            // off resumes the stored tracking mode, if there is one
            if (trackingModeSetting.ValueEnum == "Off" &&
                lastTrackingModeSettingValue.TryGetValue(device.DeviceId, out var lastSetting))
            {
                trackingModeSetting = lastSetting;
            }
        }
        else
        {
            // Saving only non-"Off" modes keeps a later enable from restoring "Off".
            if (trackingModeSetting.ValueEnum != "Off")
            {
                // Otherwise save the state and turn off the value
                lastTrackingModeSettingValue[device.DeviceId] = trackingModeSetting;
            }

            trackingModeSetting = trackingModeSetting with { Value = "Off" };
        }

        // Note the the tracking mode was changed
        InvokeSettingChanged(trackingModeSetting);

        return trackingModeSetting;
    }
}
