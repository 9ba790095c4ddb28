using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The call-control tray's softphones are in a call, or no longer.
/// </summary>
public record InCall : LensClientApiMessage
{
    public bool IsInCall { get; init; }
}

/// <summary>
/// A softphone call's state as the call-control tray reports it.
/// </summary>
public record CallEvent : LensClientApiMessage
{
    public CallEventInfo CallEventInfo { get; init; } = new();
}

public record CallEventInfo
{
    public string CallId { get; init; } = string.Empty;
    /// <summary>
    /// The active device's bus path.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public CallDirection Direction { get; init; }
    /// <summary>
    /// Call length in milliseconds.
    /// </summary>
    public int Duration { get; init; }
    /// <summary>
    /// UTC, round-trip ("o") format.
    /// </summary>
    public string EventTime { get; init; } = string.Empty;
    public CallLineType LineType { get; init; }
    public CallStateName Name { get; init; }
    public string PluginId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public string SoftphoneVersion { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public CallUserAction UserAction { get; init; }
}
