using LensControlService.Events.Data;
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>
/// The primary call-control device is known; the answer to Set/GetPrimaryDeviceRequested.
/// </summary>
public record NewPrimaryDeviceSet : LensClientApiMessage, IEvent
{
    public CallControlPrimaryDevice Data { get; init; } = new();
}

/// <summary>
/// The primary device's path is to be looked up.
/// </summary>
public record GetPrimaryDevice : IEvent;

/// <summary>
/// The call-control app lists its softphones.
/// </summary>
public record SoftphonesRegistrationRequested : IEvent
{
    public List<SoftphoneData> Softphones { get; init; } = new();
}

/// <summary>
/// All registered softphones, after a registration.
/// </summary>
public record RegisteredSoftphonesChanged : IEvent
{
    public List<SoftphoneData> Softphones { get; init; } = new();
}

/// <summary>
/// The call-control app reports a softphone's state.
/// </summary>
public record SoftphoneStatusChangeRequested : IEvent
{
    public SoftphoneData Softphone { get; init; } = new();
}

/// <summary>
/// A registered softphone's state changed.
/// </summary>
public record SoftphoneStatusChangeApplied : IEvent
{
    public SoftphoneData Softphone { get; init; } = new();
}
