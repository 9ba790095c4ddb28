/*
 * Shows and enables the "Mute Reminder Time" setting only while "Mute Reminder" is "Time-Based",
 * hides and disables it otherwise, and then reports the dependent setting as changed.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class MuteReminderSettingConfig : SettingConfigBase
{
    public MuteReminderSettingConfig(string settingName) : base(settingName)
    {
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        var muteReminderTimeSettings = device
            .GetSettingAsync("Mute Reminder Time", CancellationToken.None).Result;

        string newValue = changedSetting.Value?.ToString();

        // Nothing is touched when there is no dependent setting or no new value.
        if (muteReminderTimeSettings is null || newValue is null)
        {
            return changedSetting;
        }

        // The match on "Time-Based" is exact and case-sensitive.
        if (newValue.Equals("Time-Based"))
        {
            muteReminderTimeSettings.Meta.Enabled = true;
            muteReminderTimeSettings.Meta.Visible = true;
        }
        else
        {
            muteReminderTimeSettings.Meta.Enabled = false;
            muteReminderTimeSettings.Meta.Visible = false;
        }

        // Runs after a 50 ms delay and is not awaited, so the changed setting is returned first
        // and any error in the notification is not seen here.
        Task.Delay(50).ContinueWith(_ => InvokeSettingChanged(muteReminderTimeSettings));

        return changedSetting;
    }
}
