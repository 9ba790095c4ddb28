namespace LensControlService.Events;

public interface ISubscription : IDisposable
{
    /// <summary>
    /// Sends the event to every subscription with a handler for its runtime type, this one included.
    /// </summary>
    void Publish<T>(T outgoingEvent) where T : IEvent;

    /// <summary>
    /// The handler runs in turn with the other blocking handlers, inside WaitForEventsAsync.
    /// </summary>
    ISubscription RegisterBlocking<T>(Action<T> handler) where T : IEvent;

    /// <summary>
    /// The handler is started from WaitForEventsAsync without being awaited there.
    /// </summary>
    ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : IEvent;

    /// <summary>
    /// Handles the queued events until the token is cancelled or the subscription is disposed.
    /// </summary>
    Task WaitForEventsAsync(CancellationToken cancellationToken);

    void WaitForAsyncHandlersToComplete(TimeSpan timeout);
}
