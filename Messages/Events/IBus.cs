namespace LensControlService.Events;

public interface IBus
{
    /// <summary>
    /// Opens a subscription named after its owner; the owner registers handlers on it, publishes
    /// through it, and disposes it to leave the bus.
    /// </summary>
    ISubscription Subscribe(string ownerName);
}
