namespace LensControlService.Events;

/// <summary>
/// The device library names a new primary call-control device.
/// </summary>
public record PrimaryDeviceUpdated : IEvent
{
    /// <summary>
    /// The device's bus path, not the service's device id.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary>
/// Whether a softphone has a call, as the device library reports it.
/// </summary>
public record SoftphoneInCallUpdated : IEvent
{
    public bool InCall { get; init; }
}
