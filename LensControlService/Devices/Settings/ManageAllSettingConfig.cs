/*
 * Keeps the enablement of a fixed set of call-related child settings in step with a boolean master
 * setting, acting only when the parsed value differs from the last one seen.
 */
using System.Collections.Generic;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class ManageAllSettingConfig : SettingConfigBase
{
    /// <summary>
    /// Null until the first change, so the first event always updates the children.
    /// </summary>
    private bool? state;

    public ManageAllSettingConfig(string settingName) : base(settingName)
    {
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // A value that does not parse leaves newState false and is treated as false; e.g. "True"
        // twice in a row updates the children only the first time.
        if (bool.TryParse(changedSetting.Value?.ToString(), out var newState)
            && newState == state)
        {
            return changedSetting;
        }

        state = newState;
        return ChangeChildSettingsEnablement(changedSetting, device, new List<string>
        {
            "Calls",
            "Connection",
            "Incoming Call",
            "Answering Call",
            "Active Audio Tone",
            "Answer/Ignore",
            "Hold Reminder"
        });
    }
}
