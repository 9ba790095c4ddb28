using LensControlService.Utilities;
using LensControlService.Events.Data;

namespace LensControlService.CallControl.PrimaryDevice;

/// <summary>
/// manages the primary device for call control
/// publishes primary device set event when set, with the principal card path
/// </summary>
public interface IPrimaryDeviceRepository
{
    /// <summary>
    /// PrimaryDeviceSet reports a resolved primary device, SetPrimaryDevice a requested change,
    /// GetPrimaryDevice a need to look up the path.
    /// </summary>
    event Action<CallControlPrimaryDevice> PrimaryDeviceSet;
    event Action<CallControlPrimaryDevice> SetPrimaryDevice;
    event Action GetPrimaryDevice;

    void OnGetPrimaryDeviceRequest();
    void OnSetPrimaryDeviceRequest(string deviceId);
    void OnPrimaryDevicePathUpdated(string devicePath);
    void OnDeviceAttached(DeviceData deviceData);
    void OnDeviceDetached(DeviceData deviceData);
}
