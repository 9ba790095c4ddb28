/*
 * Reads the mute reminder time setting for a device after first consulting the "Mute Reminder"
 * option. If that option can't be read or equals "Time-Based", it returns null. Otherwise it
 * returns the time setting marked disabled and hidden.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal class MuteReminderTimeSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    
    public MuteReminderTimeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        try
        {
            var muteReminderOptionSettings = await deviceOperations
                .GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Mute Reminder",
                    CancellationToken.None);

            if (muteReminderOptionSettings?.ValueEnum is null
                || muteReminderOptionSettings.ValueEnum.Equals("Time-Based"))
            {
                return null;
            }

            var muteReminderTimeSettings = await deviceOperations
                .GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);

            muteReminderTimeSettings.Meta.Enabled = false;
            muteReminderTimeSettings.Meta.Visible = false;

            return muteReminderTimeSettings;
        }
        catch
        {
            // Any exception in the reads or the flag updates falls back to a plain read of the
            // time setting, returned with whatever flags the device gives it.
            return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName,
                CancellationToken.None);
        }
    }
}
