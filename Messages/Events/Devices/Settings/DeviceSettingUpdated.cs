using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events.Devices.Settings;

/// <summary>
/// The result of a setting change a client asked for.
/// </summary>
public record DeviceSettingUpdated : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}
