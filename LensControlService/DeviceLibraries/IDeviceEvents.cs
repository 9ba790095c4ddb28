namespace LensControlService.DeviceLibraries;

/// <summary>
/// Changes that attached devices report.
/// </summary>
public interface IDeviceEvents
{
    event Action<DeviceNotificationData> Updated;

    event Action<SettingChangeEventData> SettingChanged;

    event Action<DeviceSystemEventNotification> SystemEvent;
}
