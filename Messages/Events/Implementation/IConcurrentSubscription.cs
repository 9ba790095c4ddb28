namespace LensControlService.Events.Implementation;

public interface IConcurrentSubscription : ISubscription
{
    string OwnerName { get; }

    /// <summary>
    /// Unique per subscription, so two owners with the same name both stay subscribed.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// Queues the event when this subscription has a handler for its type; false otherwise.
    /// </summary>
    bool TryPush(IConcurrentSubscription source, IEvent outgoingEvent);
}
