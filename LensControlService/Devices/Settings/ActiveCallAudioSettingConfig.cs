/*
 * Supplies this setting by handing SubSettingHelper the parent name, its own name and a lookup
 * through the injected device operations.
 */
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Returns this setting with its enabled state tied to the "Wearing Sensor" setting.
/// </summary>
internal class ActiveCallAudioSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public ActiveCallAudioSettingConfig(
        string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The lambda resolves any name the helper asks for against the device's primary connection
        // bus id, so the parent and this setting come from the same device.
        return await SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Wearing Sensor",
            SettingName,
            async (name) => await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name));
    }
}
