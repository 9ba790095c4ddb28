/*
 * Base for hosted services that consume bus events. The constructor subscribes under the service
 * name. ExecuteAsync runs InitializeAsync, waits on the subscription until that wait ends, waits
 * for async handlers, and disposes the subscription, then calls ShutdownAsync and waits for the
 * tasks in tasksTracker. Derived classes override the two hooks and can read
 * gracefulShutdownToken, which BackgroundService cancels when the host stops the service.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events;

public abstract class EventHandlingBackgroundService : BackgroundService, IDisposable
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

    protected EventHandlingBackgroundService(
        ILogger logger,
        string name,
        IBus eventBus,
        TimeSpan? taskCompletionTimeout = null)
    {
        this.name = name;
        this.logger = logger;
        if (taskCompletionTimeout.HasValue)
            this.taskCompletionTimeout = taskCompletionTimeout.Value;

        // Subscribing here means the subscription exists from construction, before ExecuteAsync
        // runs and before the name is checked for being blank.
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

                await subscription.WaitForEventsAsync(gracefulShutdownToken);
                try
                {
                    // Failures here are only logged, so the subscription is still disposed and
                    // ShutdownAsync still runs.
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

            // Runs after the subscription is disposed. If InitializeAsync or the event wait
            // throws, this call and the task wait are skipped, and the exception is logged and
            // rethrown.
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

    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// isDisposed guards only the subscription, which ExecuteAsync may already have disposed, while
    /// base.Dispose() is called on every call.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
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
