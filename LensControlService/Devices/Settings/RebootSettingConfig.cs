/*
 * Maps a reboot setting to the device's own Reboot call, with the four setting names handed to
 * DependentCameraBasicSettingConfigBase.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings;

internal class RebootSettingConfig : DependentCameraBasicSettingConfigBase
{
    public RebootSettingConfig(string settingName, IDeviceOperations deviceOperations) 
        : base(settingName, deviceOperations)
    {
        RenamedSettingName = "Restart Device";
        DefaultCameraSettingName = "Restart Device";
        DependentSettingName = "Simple Password Value";
        OriginalCameraSettingName = "Reboot";
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // The request value and the cancellation token are ignored, and the call reports true once
        // Reboot returns.
        device.Reboot();
        return await Task.FromResult(true);
    }
}
