/*
 * Shows and enables "Hours on Phone Per Day" for every noise exposure value except "No Limiting",
 * hides and disables it for that value, and then reports the dependent setting as changed.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class NoiseExposureSettingConfig : SettingConfigBase
{
    public NoiseExposureSettingConfig(string settingName) : base(settingName)
    {
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        var hoursOnPhonePerDaySettings = device
            .GetSettingAsync("Hours on Phone Per Day", CancellationToken.None).Result;

        string newValue = changedSetting.Value?.ToString();

        // Nothing changes when the dependent setting or the new value is missing.
        if (hoursOnPhonePerDaySettings is null || newValue is null)
        {
            return changedSetting;
        }

        // The comparison is exact and case-sensitive, so any other spelling counts as limiting.
        if (!newValue.Equals("No Limiting"))
        {
            hoursOnPhonePerDaySettings.Meta.Enabled = true;
            hoursOnPhonePerDaySettings.Meta.Visible = true;
        }
        else
        {
            hoursOnPhonePerDaySettings.Meta.Enabled = false;
            hoursOnPhonePerDaySettings.Meta.Visible = false;
        }

        // The notification is delayed by 50 ms and not awaited, so the changed setting is returned
        // before it runs.
        Task.Delay(50).ContinueWith(_ => InvokeSettingChanged(hoursOnPhonePerDaySettings));

        return changedSetting;
    }
}
