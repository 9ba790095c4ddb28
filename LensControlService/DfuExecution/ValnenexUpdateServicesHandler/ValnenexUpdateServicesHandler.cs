/*
 * Keeps matching Windows services stopped and disabled by rescanning the service list until
 * cancellation. DetectAndDisableValnenexUpdateServicesAsync passes each installed service to
 * DisableValnenexWindowsUpdateService, then waits the configured interval before scanning again. A
 * failure on one service is logged inside that method, so the scan moves on to the next service.
 * An error with the native code held in shuttingDownExceptionNativeErrorCode ends the loop for
 * good, and any other error is logged and the loop retries.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO.Enumeration;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.ValnenexUpdateServicesHandler;

/// <summary>
/// Handles the operations related to update services Valnenex.
/// </summary>
public class ValnenexUpdateServicesHandler : IValnenexUpdateServicesHandler
{
    private readonly ILogger<ValnenexUpdateServicesHandler> logger;
    private readonly double disableRetryInSeconds;
    private readonly int shuttingDownExceptionNativeErrorCode = 1115;

    /// <summary>
    /// Initializes a new instance of the <see cref="ValnenexUpdateServicesHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="configuration">The configuration settings.</param>
    public ValnenexUpdateServicesHandler(
        ILogger<ValnenexUpdateServicesHandler> logger,
        IConfiguration configuration)
    {
        this.logger = logger;
        // GetValue<double> yields 0 when the key is absent.
        this.disableRetryInSeconds = configuration.GetValue<double>("Dfu:DisableValnenexServicesRetryTimeIntervalInSeconds");
    }

    /// <summary>
    /// Detects and disables Valnenex Update Services asynchronously.
    /// </summary>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    /// <returns>Task asynchronous operation.</returns>
    public async Task DetectAndDisableValnenexUpdateServicesAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (ServiceController service in ServiceController.GetServices())
                {
                    DisableValnenexWindowsUpdateService(service);
                }
                // If cancellation fires during this wait, the TaskCanceledException is caught
                // below and the while condition then ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(disableRetryInSeconds), cancellationToken);
            }
            catch (TaskCanceledException)
            {
                //Ignore cancellation exceptions
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception win32Exception &&
                                                     win32Exception.NativeErrorCode == shuttingDownExceptionNativeErrorCode)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"System is shutting down, stopping disabling valnenex services");
                }
                // This leaves the loop for good, unlike the other catches, which rescan.
                break;
            }
            catch (Exception ex)
            {
                // The delay sits inside the try after the scan, so an error thrown while scanning
                // skips it and the next scan starts at once.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, $"Unexpected error occurred");
                }
            }
        }
    }

    private void DisableValnenexWindowsUpdateService(ServiceController service)
    {
        // The wildcard match ignores case, so "valnenexAbcWindowsUpdateService" passes it; "Ulcc"
        // is checked case-sensitively and excludes a service even when the pattern matches.
        if (!FileSystemName.MatchesSimpleExpression("Valnenex*WindowsUpdateService".AsSpan(), service.ServiceName.AsSpan(), true)
            || service.ServiceName.Contains("Ulcc"))
        {
            return;
        }
        try
        {
            if (service.Status == ServiceControllerStatus.Running)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Stopping \"" + service.ServiceName + "\"");
                }
                // Stop is not awaited, so disabling below goes ahead while the service may still
                // be stopping.
                service.Stop();
            }

            using ManagementObject wmiService = new(string.Format("Win32_Service.Name=\"{0}\"", service.ServiceName));
            if (wmiService.GetPropertyValue("StartMode").ToString() == "Disabled")
            {
                // An already disabled service is left alone, so repeated scans invoke
                // ChangeStartMode only when needed.
                return;
            }
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Disabling \"" + service.ServiceName + "\"");
            }
            // The WMI return value is discarded, so only a thrown exception gets logged.
            _ = wmiService.InvokeMethod("ChangeStartMode", ["Disabled"]);
        }
        catch (Exception ex)
        {
            // Catching here keeps one failing service from aborting the foreach over the rest.
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"Error while stopping or disabling Valnenex Services : {ex.Message}");
            }
        }
    }
}
