namespace LensControlService.Utilities;

public interface ITaskHelper
{
    Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}

public class TaskHelper : ITaskHelper
{
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

/// <summary>
/// A handle to wait for, its name for the logs, how long to wait and how often to look.
/// </summary>
public class AwaitForEventData
{
    public AwaitForEventData(ManualResetEventSlim eventWaitHandle, string eventName, double maxAwaitInSeconds, double sleepRetryTimeInSeconds)
    {
        EventWaitHandle = eventWaitHandle;
        EventName = eventName;
        MaxAwaitInSeconds = maxAwaitInSeconds;
        SleepRetryTimeInSeconds = sleepRetryTimeInSeconds;
    }

    public ManualResetEventSlim EventWaitHandle { get; }
    public string EventName { get; }
    public double MaxAwaitInSeconds { get; }
    public double SleepRetryTimeInSeconds { get; }
}

public interface IEventAwaiter
{
    /// <summary>
    /// True once the handle is set. Throws TimeoutException when the wait runs out, and
    /// TaskCanceledException when the token is canceled.
    /// </summary>
    Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken);
}

public class EventAwaiter : IEventAwaiter
{
    public async Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddSeconds(data.MaxAwaitInSeconds);
        while (!data.EventWaitHandle.IsSet)
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"{data.EventName} did not come within {data.MaxAwaitInSeconds} s");
            await Task.Delay(TimeSpan.FromSeconds(data.SleepRetryTimeInSeconds), cancellationToken);
        }

        return true;
    }
}
