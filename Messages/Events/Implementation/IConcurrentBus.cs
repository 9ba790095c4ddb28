namespace LensControlService.Events.Implementation;

public interface IConcurrentBus : IBus
{
    ISubscription Subscribe(IConcurrentSubscription subscription);
    void Publish(IConcurrentSubscription source, IEvent outgoingEvent);
    void Unsubscribe(IConcurrentSubscription subscription);
}
