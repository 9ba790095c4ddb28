/*
 * Base class for registering an application as a device with Lens Cloud, where subclasses perform
 * the actual call in RegisterApplicationAsync. SetSystemInformation must be called first:
 * RegisterApplicationDeviceAsync blocks until it has been, then retries failed attempts at a
 * configurable interval until success or cancellation. A subclass reports the cloud response
 * through HandleAppRegistrationResponse, which stores the id scope, device id and device key on
 * success and throws on failure, so the retry loop sees it as a failed attempt.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using Destructurama.Attributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;

namespace LensControlService.LensMessaging;

internal abstract class ApplicationDeviceRegistrant : IDisposable
{
    /// <summary>
    /// Gate for the registration loop; it is never reset, so after the first SetSystemInformation
    /// call every later registration proceeds without waiting.
    /// </summary>
    private readonly ManualResetEventSlim systemInformationReady = new(false);
    private SystemInformationData systemInformation = new();
    private bool disposed;
    private readonly TimeSpan retryInterval;

    protected readonly ILogger<ApplicationDeviceRegistrant> Logger;
    protected readonly IGraphQlQuery GraphQlQuery;
    protected string systemName = string.Empty;

    /// <summary>
    /// Raised once per failed attempt with the exception message; not raised when the failure is
    /// caused by cancellation.
    /// </summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Destructurama masks this value when the object is destructured into a log event, keeping the
    /// key out of structured logs.
    /// </summary>
    [LogMasked]
    public string DeviceKey { get; protected set; } = string.Empty;

    public string DeviceId { get; protected set; } = string.Empty;

    public string IdScope { get; protected set; } = string.Empty;

    public string RegistrantVersion { get; set; } = string.Empty;

    protected abstract Task<string> RegisterApplicationAsync(CancellationToken cancellation);

    public ApplicationDeviceRegistrant(ILogger<ApplicationDeviceRegistrant> logger, IConfiguration configuration,
        IGraphQlQuery graphQlQuery)
    {
        Logger = logger;
        GraphQlQuery = graphQlQuery;
        // Read from "Lens:DeviceRegistrationRetryIntervalInSeconds", defaulting to 5 seconds; a
        // value of 2.5 gives a 2.5 second pause between attempts.
        retryInterval = TimeSpan.FromSeconds(configuration.GetValue("Lens:DeviceRegistrationRetryIntervalInSeconds", 5d));
    }

    public void SetSystemInformation(SystemInformationData systemInformationData)
    {
        systemInformation = systemInformationData;
        systemName = systemInformation.SystemName;
        // DeviceId starts as the application id and is replaced by the registered device id once
        // HandleAppRegistrationResponse succeeds.
        DeviceId = systemInformation.ApplicationId;
        systemInformationReady.Set();
    }

    public async Task<string> RegisterApplicationDeviceAsync(bool retryOnError, CancellationToken cancellationToken)
    {
        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Started registering application to Lens Cloud");
        }

        while (true)
        {
            try
            {
                // This is a synchronous wait that blocks the calling thread until system
                // information arrives; cancellation makes it throw, which the catch below turns
                // into the canceled exit.
                systemInformationReady.Wait(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                string result = await RegisterApplicationAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (Logger.IsEnabled(LogLevel.Information))
                {
                    Logger.LogInformation("Finished registering application to Lens Cloud, tenant id: {TenantId}", result);
                }

                return result;
            }
            catch (Exception exception)
            {
                // On cancellation the original exception is dropped and the loop exits to throw a
                // single OperationCanceledException with a fixed message.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError(exception, "Registering application to Lens Cloud failed");
                }

                Failed?.Invoke(exception.Message);
            }

            // Without retries a single failed attempt returns an empty string instead of throwing,
            // so callers must check for an empty tenant id.
            if (!retryOnError)
            {
                return string.Empty;
            }

            try
            {
                await Task.Delay(retryInterval, cancellationToken);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested) { break; }
        }

        const string message = "Canceled registering application to Lens Cloud";

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation(message);
        }

        // Reached only through cancellation, either during an attempt or during the delay between
        // attempts.
        throw new OperationCanceledException(message);
    }

    protected void HandleAppRegistrationResponse(bool success, string error, string deviceId, string deviceKey,
        string idScope, string tenantId)
    {
        LogAppRegistrationResponse(success, error, deviceId, deviceKey, idScope, tenantId);
        // The error text becomes the exception message, which the retry loop passes to Failed
        // subscribers.
        if (!success)
        {
            throw new Exception(error);
        }

        // The properties are only overwritten on success, so a failed response keeps the values
        // from the previous successful registration.
        IdScope = idScope;
        DeviceId = deviceId;
        DeviceKey = deviceKey;
    }

    private void LogAppRegistrationResponse(bool success, string error, string deviceId, string deviceKey,
        string idScope, string tenantId)
    {
        // The response is only assembled when trace logging is on.
        if (!Logger.IsEnabled(LogLevel.Trace))
            return;

        var builder = new StringBuilder();
        builder.AppendLine("Application device registration response:");
        builder.AppendLine($"success: {success}");
        builder.AppendLine($"error: {error}");
        builder.AppendLine($"deviceId: {deviceId}");
        // Only whether the key is present is logged, never its value.
        builder.AppendLine($"deviceKey: {(string.IsNullOrWhiteSpace(deviceKey) ? "is empty" : "is not empty")}");
        builder.AppendLine($"tenantId: {tenantId}");
        builder.Append($"idScope: {idScope}");

        Logger.LogTrace(builder.ToString());
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Guarded by the disposed flag so repeated Dispose calls release the wait handle only once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;

        if (disposing)
        {
            systemInformationReady?.Dispose();
        }

        disposed = true;
    }
}
