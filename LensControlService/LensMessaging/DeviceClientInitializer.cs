/*
 * Connects the device client to an IoT hub using symmetric-key credentials, in a loop that retries
 * every five seconds until it succeeds or is canceled. The assigned hub name is cached in the
 * key-value database under "AssignedHub"; when the cache is empty the device is first provisioned
 * through the device registration service, and the returned hub is saved for later starts. Any
 * failure deletes the cached hub, so the next attempt provisions again, and raises Failed with the
 * error message. An attempt counts as successful only after the client is initialized, given the
 * connection status handler, and has sent a test message.
 */
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Interfaces.Database;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using System.Net;

namespace LensControlService.LensMessaging;

internal class DeviceClientInitializer
{
    private readonly ILogger<DeviceClientInitializer> logger;
    private readonly IDeviceRegistration deviceRegistration;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IKeyValueDatabase database;
    private readonly TimeSpan retryInterval;

    public event Action<string>? Failed;

    public DeviceClientInitializer(ILogger<DeviceClientInitializer> logger, IDeviceRegistration deviceRegistration,
        ILensDeviceClient lensDeviceClient, IKeyValueDatabase database)
    {
        this.deviceRegistration = deviceRegistration;
        this.lensDeviceClient = lensDeviceClient;
        this.logger = logger;
        this.database = database;
        // Fixed five second pause between attempts; unlike the registrant it is not read from
        // configuration.
        retryInterval = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Returns normally only after a full successful connection; cancellation always ends in an
    /// OperationCanceledException with a fixed message.
    /// </summary>
    public async Task InitializeDeviceClientAsync(string idScope, string mtrDeviceId, string mtrDeviceKey,
        ConnectionStatusChangesHandler handler, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                using SecurityProviderSymmetricKey securityProvider = new(mtrDeviceId, mtrDeviceKey, mtrDeviceKey);
                // The using declaration above disposes the security provider at the end of each
                // attempt, so every retry builds a new one, with the device key passed as both
                // primary and secondary key.
                IAuthenticationMethod auth = deviceRegistration.GetAuthenticationMethod(mtrDeviceId, securityProvider);

                string assignedHub = database.Read("AssignedHub");

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Client initialization for deviceId: {mtrDeviceId} idScope: {idScope} isKeySet: {IsKeySet} saved IoThub: {AssignedHub}",
                        mtrDeviceId, idScope, !string.IsNullOrEmpty(mtrDeviceKey), assignedHub);
                }

                // A missing, empty or whitespace cached hub triggers provisioning; otherwise the
                // cached hub is used directly and provisioning is skipped.
                if (string.IsNullOrWhiteSpace(assignedHub))
                {
                    var registrationResult = await deviceRegistration.CreateDeviceRegistration(idScope, securityProvider);

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("DPS registration result: {DeviceId} hub: {AssignedHub}",
                            registrationResult.DeviceId, registrationResult.AssignedHub);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Only a non-null hub from provisioning is cached, so the database is not
                    // written with a null value.
                    if (registrationResult.AssignedHub != null)
                    {
                        assignedHub = registrationResult.AssignedHub;
                        database.Save("AssignedHub", assignedHub);
                    }
                }

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Connecting to iothub: {AssignedHub}", assignedHub);
                }

                // Errors from initialization or the test send propagate to the catch below and
                // count as a failed attempt.
                await SetupDeviceClientAsync(assignedHub, auth, handler, cancellationToken);

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Finished device client initialization");
                }

                return;
            }
            catch (Exception exception)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Device client initialization failed");
                }

                // Clearing the cached hub makes the next attempt ask the provisioning service
                // again instead of reusing the hub that just failed.
                database.Delete("AssignedHub");
                Failed?.Invoke(exception.Message);
            }

            try
            {
                await Task.Delay(retryInterval, cancellationToken);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested) { break; }
        }

        const string message = "Canceled device client initialization";

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(message);
        }

        throw new OperationCanceledException(message);
    }

    private async Task SetupDeviceClientAsync(string assignedHub, IAuthenticationMethod authenticationMethod,
        ConnectionStatusChangesHandler handler, CancellationToken cancellationToken)
    {
        LogIoTHubWebProxy(assignedHub);
        lensDeviceClient.Initialize(assignedHub, authenticationMethod);
        // The handler is attached before the first send, so connection status changes caused by
        // that send reach the caller.
        lensDeviceClient.SetConnectionStatusChangesHandler(handler);

        const string startupMessage = "testMessageToLens";
        await lensDeviceClient.SendMessageAsync(startupMessage, cancellationToken);
    }

    private void LogIoTHubWebProxy(string hub)
    {
        // Only used for logging, to show which proxy, if any, traffic to the hub will go through.
        IWebProxy? proxy = WebRequest.DefaultWebProxy;

        if (logger.IsEnabled(LogLevel.Information))
        {
            if (proxy == null)
            {
                logger.LogInformation("{Hub}: No web proxy configured", hub);
            }
            else
            {
                // The hub name is turned into an https URI so the proxy's bypass rules can be
                // checked; a null result is reported as direct access.
                var proxyUri = proxy.GetProxy(new Uri("https://"+hub));
                var proxyUrl = proxyUri == null ? "direct access (no proxy)" : $"'{proxyUri}'";
                logger.LogInformation("Web proxy to '{Hub}': {ProxyUrl}", hub, proxyUrl);
            }
        }
    }
}
