using LensControlService.Utilities;
using LensControlService.Events.Data;
using System.Collections.Concurrent;

namespace LensControlService.CallControl.PrimaryDevice;

/// <summary>
/// manages the primary device for call control
/// publishes primary device set event when set, with the principal card path
/// </summary>
public class PrimaryDeviceRepository : IPrimaryDeviceRepository

{
    /// <summary>
    /// Empty means no primary path is known yet; only attached devices with a non-empty bus id are
    /// ever recorded.
    /// </summary>
    private string primaryDevicePath = string.Empty;
    /// <summary>
    /// Maps device id to USB bus path; detach removes by id, so a re-attach under the same id
    /// overwrites the old path.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> attachedDevicesIdToPath = new();

    public event Action<CallControlPrimaryDevice>? PrimaryDeviceSet;
    /// <summary>
    /// SetPrimaryDevice is raised but not hooked by the background service.
    /// </summary>
    public event Action<CallControlPrimaryDevice>? SetPrimaryDevice;
    public event Action? GetPrimaryDevice;

    /// <summary>
    /// Publishes the set device only when its path is known and a matching device is attached;
    /// otherwise asks for a lookup.
    /// </summary>
    public void OnGetPrimaryDeviceRequest()
    {
        if (string.IsNullOrWhiteSpace(primaryDevicePath))
        {
            GetPrimaryDevice?.Invoke();
            return;
        }

        //make sure device is attached, not just that we have path cached
        foreach ((var deviceId, var path) in attachedDevicesIdToPath)
        {
            if (!path.Equals(primaryDevicePath)) continue;

            PrimaryDeviceSet?.Invoke(new CallControlPrimaryDevice() { Id = deviceId, Path = path });
            return;
        }

        GetPrimaryDevice?.Invoke();
    }

    /// <summary>
    /// Unknown ids and the current primary are ignored, so no event is raised for them.
    /// </summary>
    public void OnSetPrimaryDeviceRequest(string deviceId)
    {
        if (!attachedDevicesIdToPath.ContainsKey(deviceId)) return;

        var path = attachedDevicesIdToPath[deviceId];

        // no change
        if (primaryDevicePath.Equals(path)) return;

        SetPrimaryDevice?.Invoke(new CallControlPrimaryDevice() { Id = deviceId, Path = path });
    }

    /// <summary>
    /// The path is stored even when no attached device matches; a later attach with that path then
    /// raises PrimaryDeviceSet.
    /// </summary>
    public void OnPrimaryDevicePathUpdated(string devicePath)
    {
        if (primaryDevicePath.Equals(devicePath)) return;

        primaryDevicePath = devicePath;

        //make sure device is attached, not just that we have path cached
        foreach ((var deviceId, var path) in attachedDevicesIdToPath)
        {
            if (!path.Equals(primaryDevicePath)) continue;

            PrimaryDeviceSet?.Invoke(new CallControlPrimaryDevice() { Id = deviceId, Path = path });
            return;
        }
    }

    public void OnDeviceAttached(DeviceData deviceData)
    {
        // only audio devices have this info, which is currently the only device used for call
        // controls
        if (!string.IsNullOrEmpty(deviceData.UsbConnectionBusDeviceId))
        {
            attachedDevicesIdToPath[deviceData.DeviceId] = deviceData.UsbConnectionBusDeviceId;
            // Covers a primary path learned before its device was attached.
            if (primaryDevicePath.Equals(deviceData.UsbConnectionBusDeviceId))
            {
                PrimaryDeviceSet?.Invoke(new CallControlPrimaryDevice()
                {
                    Id = deviceData.DeviceId,
                    Path = deviceData.UsbConnectionBusDeviceId
                });
            }
        }
    }

    public void OnDeviceDetached(DeviceData deviceData)
    {
        attachedDevicesIdToPath.Remove(deviceData.DeviceId, out var _);
    }
}
