using System.Text.Json.Serialization;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.DataModel;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;

/// <summary>
/// A notification of the native library: the device and the event's name; the derived types read
/// the rest of the same JSON.
/// </summary>
public class BusNotification
{
    public string DeviceId { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
}

public class BusDeviceNotification : BusNotification
{
    public int DeviceHandle { get; set; }
    public string ParentDeviceId { get; set; } = string.Empty;
    public string? HandledBy { get; set; }
    public BusDeviceData? Data { get; set; }
}

public class BusSettingChangeNotification : BusNotification
{
    public Notification? Notification { get; set; }
}

public record Notification
{
    public Setting? Setting { get; init; }
}

public class BusCallControlNotification : BusNotification
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BusCallControlCommands Method { get; set; }
    public string Notification { get; set; } = string.Empty;
}
