using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.ValnenexUpdateServicesHandler;

/// <summary>
/// A background service that keeps the Valnenex update services stopped and disabled.
/// </summary>
public class ValnenexUpdateServicesHandlerBackgroundService : BackgroundService
{
    private const string ServiceName = "ValnenexUpdateServicesHandlerBackgroundService";
    private readonly ILogger<ValnenexUpdateServicesHandlerBackgroundService> logger;
    private readonly IValnenexUpdateServicesHandler valnenexUpdateServicesHandler;
    /// <summary>
    /// Initializes a new instance of the <see cref="ValnenexUpdateServicesHandlerBackgroundService"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="valnenexUpdateServicesHandler">The valnenexUpdateServicesHandler implementation.</param>
    public ValnenexUpdateServicesHandlerBackgroundService(ILogger<ValnenexUpdateServicesHandlerBackgroundService> logger, IValnenexUpdateServicesHandler valnenexUpdateServicesHandler)
    {
        this.logger = logger;
        this.valnenexUpdateServicesHandler = valnenexUpdateServicesHandler;
    }

    /// <summary>
    /// This method is called when the <see cref="T:Microsoft.Extensions.Hosting.IHostedService" /> starts. The implementation should return a task that represents
    /// the lifetime of the long running operation(s) being performed.
    /// </summary>
    /// <param name="gracefulShutdownToken">Triggered when <see cref="M:Microsoft.Extensions.Hosting.IHostedService.StopAsync(System.Threading.CancellationToken)" /> is called.</param>
    /// <returns>A <see cref="T:System.Threading.Tasks.Task" /> that represents the long running operations.</returns>
    protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"Starting {ServiceName}");
        }

        try
        {
            // Returns only when the handler's loop ends, either on cancellation or on system
            // shutdown.
            await StartDisablingValnenexServicesAsync(gracefulShutdownToken);

            // Reached after a normal return, including one caused by shutdown, so this message
            // alone does not signal an error.
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Finished executing {ServiceName}");
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, $"Executing {ServiceName} failed");
            }
            // Rethrowing leaves the failure on the task returned by ExecuteAsync, so the host
            // observes it instead of a silent stop.
            throw;
        }
    }

    /// <summary>
    /// Triggered when the application host is performing a graceful shutdown.
    /// </summary>
    /// <param name="ungracefulShutdownToken">
    /// Indicates that the shutdown process should no longer be graceful. <see cref="F:System.Threading.CancellationToken.None" /> will be provided if
    /// none was specified.
    /// </param>
    /// <returns>
    /// A <see cref="T:System.Threading.Tasks.Task" /> that represents the asynchronous Stop operation.
    /// </returns>
    public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning($"Stopping {ServiceName}");
        }

        try
        {
            // The base class cancels the token passed to ExecuteAsync and waits until that task
            // finishes or ungracefulShutdownToken fires.
            await base.StopAsync(ungracefulShutdownToken);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Stopped {ServiceName}");
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, $"Stopping {ServiceName} failed");
            }
            // Rethrown so the host sees a failed stop rather than a clean one.
            throw;
        }
    }

    /// <summary>
    /// The token passed here is the same one the host cancels on stop, so it is what ends the
    /// handler's loop.
    /// </summary>
    private async Task StartDisablingValnenexServicesAsync(CancellationToken cancellation)
    {
        await valnenexUpdateServicesHandler.DetectAndDisableValnenexUpdateServicesAsync(cancellation);
    }
}
