using LensControlService.Events.Data;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The call-control app's softphones, sent after it registers.
/// </summary>
public record RegisterSoftphones : LensClientApiMessage
{
    public List<RegisterSoftphonesEntry> Softphones { get; init; } = new();
}

public record RegisterSoftphonesEntry
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
}

/// <summary>
/// A softphone's state in the call-control app.
/// </summary>
public record SoftphoneStatus : LensClientApiMessage
{
    public string Id { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool Connected { get; init; }
}

/// <summary>
/// The registered softphones, back to the call-control app.
/// </summary>
public record SoftphonesRegistered : LensClientApiMessage
{
    public List<SoftphoneData> Softphones { get; init; } = new();
}

/// <summary>
/// Turns a softphone on or off in the call-control app.
/// </summary>
public record SoftphoneControl : LensClientApiMessage
{
    public string Id { get; init; } = string.Empty;
    public bool Enabled { get; init; }
}
