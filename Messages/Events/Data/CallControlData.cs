namespace LensControlService.Events.Data;

/// <summary>
/// The primary call-control device: the service's device id and the device's bus path.
/// </summary>
public record CallControlPrimaryDevice
{
    public string Id { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
}

/// <summary>
/// A softphone the call-control app registered, with its state there.
/// </summary>
public record SoftphoneData
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool Connected { get; init; }
}
