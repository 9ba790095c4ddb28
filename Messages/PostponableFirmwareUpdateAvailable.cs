/*
 * Event carrying device ids, a version and a postpone count, declared in the global namespace,
 * unlike the other events.
 */
using LensControlService.Events;

public record PostponableFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public int AllowUpdatePostponeTimes { get; init; }
}
