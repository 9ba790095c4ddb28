/*
 * Reads this config's setting from the device through SubSettingHelper, passing "Manage All"
 * alongside the setting's own name. Writes and change handling are not overridden, so the
 * SettingConfigBase behaviour applies.
 */
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

internal class ActiveAudioToneSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public ActiveAudioToneSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The lambda reads whatever name the helper gives it from this device's primary connection
        // bus id, so both names go to the same device.
        return await SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Manage All",
            SettingName,
            async (name) => await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name));
    }
}
