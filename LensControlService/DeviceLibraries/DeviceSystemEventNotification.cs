using System.Text.Json;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A system event of a device, such as a change of its attached peripherals.
/// </summary>
public class DeviceSystemEventNotification
{
    public string DeviceId { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
    public SystemEventNotification? Notification { get; set; }

    public class SystemEventNotification
    {
        public string Type { get; set; } = string.Empty;
        public SystemEvent? Event { get; set; }
    }

    public class SystemEvent
    {
        public JsonDocument? EventData { get; set; }
    }
}
