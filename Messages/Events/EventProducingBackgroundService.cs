/*
 * Base for hosted services whose run is not driven by the subscription: ExecuteAsync runs
 * InitializeAsync, then idles on the stopping token until the host cancels it. Teardown follows
 * the same order as in the event-handling base: wait for async handlers, dispose the subscription,
 * call ShutdownAsync, then wait for tasksTracker. Failures in either wait are only logged. Derived
 * classes hook in through InitializeAsync and ShutdownAsync.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events;

// Basic template background service that does nothing but waits forever, only handling graceful/ungraceful shutdown flows, until the service shuts down.
public abstract class EventProducingBackgroundService : BackgroundService
{
    /// <summary>
    /// Defaults to 10 seconds unless the constructor supplies a value, and the same value is passed
    /// to both the handler wait and the tracked-task wait.
    /// </summary>
    private readonly TimeSpan taskCompletionTimeout = TimeSpan.FromSeconds(10);
    private bool isDisposed;
    protected string name;
    protected ISubscription subscription;
    protected ILogger logger;
    protected CancellationToken gracefulShutdownToken;
    protected TasksTracker tasksTracker = new ();

    protected EventProducingBackgroundService(
        ILogger logger,
        string name,
        IBus eventBus,
        TimeSpan? taskCompletionTimeout = null)
    {
        this.name = name;
        this.logger = logger;
        if (taskCompletionTimeout.HasValue)
            this.taskCompletionTimeout = taskCompletionTimeout.Value;

        // The subscription is created at construction. ExecuteAsync never waits for events on it,
        // but it still waits for its async handlers and disposes it.
        subscription = eventBus.Subscribe(name);
    }

    protected virtual Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        return Task.CompletedTask;
    }

    protected virtual Task ShutdownAsync(CancellationToken gracefulShutdownToken)
    {
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
    {
        this.gracefulShutdownToken = gracefulShutdownToken;

        // This check sits outside the try, so a blank name throws without the failure log and
        // leaves the subscription undisposed until Dispose.
        if (string.IsNullOrWhiteSpace(name))
            throw new Exception("Background service does not have a name");

        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Starting {Name}", name);
        try
        {
            try
            {
                await InitializeAsync(gracefulShutdownToken);

                // Task.Delay(-1) waits indefinitely, so only the token ends it. The resulting
                // cancellation exception is swallowed, and the loop condition then exits.
                while (!gracefulShutdownToken.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(-1, gracefulShutdownToken);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                try
                {
                    // Handler-wait failures are only logged, so the subscription is still disposed
                    // and ShutdownAsync still runs.
                    subscription.WaitForAsyncHandlersToComplete(taskCompletionTimeout);
                }
                catch (Exception exception)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                        logger.LogError(exception, "Async handlers tracking failure");
                }
            }
            finally
            {
                subscription.Dispose();
            }

            if (!gracefulShutdownToken.IsCancellationRequested) // unexpected stop running OR finished running
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning("{Name} is stopping execution by itself", name);

            // Runs after the subscription is disposed. An exception from InitializeAsync skips
            // this call and the task wait, and is logged and rethrown.
            await ShutdownAsync(gracefulShutdownToken);

            try
            {
                tasksTracker.WaitForAllTasksToComplete(taskCompletionTimeout);
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(exception, "Tasks tracking failure");
            }


            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("Finished executing {Name}", name);
        }
        catch (Exception exception)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(exception, "Executing {Name} failed", name);

            throw;
        }
    }

    public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Warning))
            logger.LogWarning("Service host is stopping {Name}", name);

        try
        {

            await base.StopAsync(ungracefulShutdownToken);
            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("Stopped {Name}", name);
        }
        catch (Exception exception)
        {
            // Exceptions from base.StopAsync are never rethrown: when the host token has fired
            // they are logged as a warning, and otherwise as an error.
            if (ungracefulShutdownToken.IsCancellationRequested)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning("Stopped {Name} ungracefully", name);
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(exception, "Stopping {Name} failed", name);
            }
        }
    }
    #region Disposable implementation
    /// <summary>
    /// Sealed, so subclasses can change cleanup only by overriding Dispose(bool).
    /// </summary>
    public sealed override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // isDisposed guards only the subscription, which ExecuteAsync may already have disposed,
        // while base.Dispose() runs on every call.
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
                subscription?.Dispose();
        }

        base.Dispose();
    }
    #endregion
}
