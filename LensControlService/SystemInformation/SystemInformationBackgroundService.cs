/*
 * Runs once when the host starts, collecting host details and publishing them on the event bus as
 * three messages: system information, then the public IP address when the network is up, then
 * per-interface network data. The work runs in a Task.Run registered with a TasksTracker, and
 * ExecuteAsync then passes the tracker a 30-second limit. Each time the InternetAvailable
 * network-change event fires, a handler queues a fresh public IP lookup and publish through the
 * same tracker, until StopAsync removes the handler. In Development, configuration values can
 * replace three hardware fields before they are published.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace LensControlService.SystemInformation;

public class SystemInformationBackgroundService : BackgroundService
{
    private bool isDisposed;
    private const string ServiceName = nameof(SystemInformationBackgroundService);
    private readonly ILogger<SystemInformationBackgroundService> logger;
    private readonly IConfiguration configuration;
    private readonly ISubscription subscription;
    private readonly ISystemInformation systemInformation;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IDeviceIdResolver deviceIdResolver;
    private readonly global::SystemEventMonitor.INetworkChangeEvents networkChangeEvents;
    /// <summary>
    /// Shared by ExecuteAsync and NetworkAvailabilityChanged; both register their Task.Run work
    /// here.
    /// </summary>
    private readonly TasksTracker tasksTracker = new();

    public SystemInformationBackgroundService(
        ILogger<SystemInformationBackgroundService> logger,
        IConfiguration configuration,
        Events.IBus eventBus,
        ISystemInformation systemInformation,
        IGraphQlQuery graphQlQuery,
        IEnvironmentProvider environmentProvider,
        global::SystemEventMonitor.INetworkChangeEvents networkChangeEvents,
        IDeviceIdResolver deviceIdResolver)
    {
        this.logger = logger;
        this.configuration = configuration;
        this.systemInformation = systemInformation;
        this.graphQlQuery = graphQlQuery;
        this.environmentProvider = environmentProvider;
        this.deviceIdResolver = deviceIdResolver;
        this.networkChangeEvents = networkChangeEvents;
        // This subscription is the publishing handle for every message the service sends, and
        // Dispose(bool) disposes it.
        subscription = eventBus.Subscribe(ServiceName);
        // Hooked here, before ExecuteAsync runs, so an InternetAvailable event can queue a public
        // IP lookup from construction until StopAsync removes the handler.
        networkChangeEvents.InternetAvailable += NetworkAvailabilityChanged;
    }

    /// <summary>
    /// When executing, gets the SystemInformation, then cleanly shuts down
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Starting {ServiceName}", ServiceName);
        }

        try
        {
            // The work is started with CancellationToken.None and never reads cancellationToken,
            // so host shutdown does not cancel it; only the 30-second timeout in GetPublicIpAsync
            // limits the IP lookup.
            await tasksTracker.Add(Task.Run(async () =>
            {
                var deviceId = deviceIdResolver.DeviceId;
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Application DeviceId: {DeviceId}", deviceId);
                }

                // Published first, so system information goes out even when the network is down
                // and the IP step below is skipped.
                CollectAndPublishSystemInformation();

                // With no network the public IP message is skipped here;
                // NetworkAvailabilityChanged publishes one later if InternetAvailable fires.
                if (networkChangeEvents.IsNetworkAvailable())
                {
                    var subscription = this.subscription;
                    var messageData = new PublicIpAddressCollected();
                    var message = messageData;
                    // PublicIp is an empty string when the lookup failed or returned blank, and
                    // the message is published either way.
                    message.PublicIp = await GetPublicIpAsync();
                    subscription.Publish(messageData);
                }

                var interfaces = systemInformation.GetNetworkInterfaceData();

                // Each NetworkInfoInterfaceData is copied field by field into a
                // NetworkInterfaceData. Select is deferred, so the copy runs whenever Interfaces
                // is enumerated, not at this line.
                subscription.Publish(new NetworkInformationCollected
                {
                    Interfaces = interfaces.Select(i => new NetworkInterfaceData
                    {
                        ConnectionMode = i.ConnectionMode,
                        ConnectionSpeed = i.ConnectionSpeed,
                        ConnectionType = i.ConnectionType,
                        DnsPrimaryAddress = i.DnsPrimaryAddress,
                        DnsAlternativeAddress = i.DnsAlternativeAddress,
                        DnsDomain = i.DnsDomain,
                        Ipv4AddressSource = i.Ipv4AddressSource,
                        Ipv4Address = i.Ipv4Address,
                        Ipv4Gateway = i.Ipv4Gateway,
                        Ipv4Subnet = i.Ipv4Subnet,
                        Ipv4Vlan = i.Ipv4Vlan,
                        Ipv6AddressSource = i.Ipv6AddressSource,
                        Ipv6GlobalAddress = i.Ipv6GlobalAddress,
                        Ipv6LinkLocalAddress = i.Ipv6LinkLocalAddress,
                        Ipv6ULA = i.Ipv6ULA,
                        Status802 = i.Status802,
                        EapMethod = i.EapMethod,
                        NtpServer = i.NtpServer
                    })
                });
            }, CancellationToken.None));

            // Passes a 30-second limit to the tracker, which also holds any IP tasks queued by
            // NetworkAvailabilityChanged; the call is not awaited.
            tasksTracker.WaitForAllTasksToComplete(TimeSpan.FromSeconds(30));

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Finished executing {ServiceName}", ServiceName);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Executing {ServiceName} failed", ServiceName);
            }
            // Rethrown after logging, so the failure ends ExecuteAsync as a faulted task instead
            // of being swallowed.
            throw;
        }

        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Stopping {ServiceName}", ServiceName);
        }
    }

    public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Stopping {ServiceName}", ServiceName);
        }

        try
        {
            // Removed before the base stop, so no new IP tasks are queued while shutdown is in
            // progress.
            networkChangeEvents.InternetAvailable -= NetworkAvailabilityChanged;
            // BackgroundService signals the stopping token here and waits for ExecuteAsync to
            // finish or for ungracefulShutdownToken to fire.
            await base.StopAsync(ungracefulShutdownToken);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Stopped {ServiceName}", ServiceName);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Stopping {ServiceName} failed", ServiceName);
            }
            throw;
        }
    }

    /// <summary>
    /// Helper method to get a valid public IP address
    /// </summary>
    /// <returns>If successful a public IP address is returned, otherwise an empty string is returned.</returns>
    private async Task<string> GetPublicIpAsync()
    {
        var publicIp = string.Empty;

        try
        {
            using var cancellation = new CancellationTokenSource();
            // Limits the GraphQL query to 30 seconds. Any exception from the query, including one
            // caused by this timeout, is logged below and the method returns the empty string.
            cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            var result = await graphQlQuery.GetMyPublicIpAsync(cancellation.Token);
            // Each null-conditional step lets a missing result, GetMyIp or Ip fall through to the
            // empty-string return instead of throwing.
            var ipResult = result?.GetMyIp?.Ip?.ToString();
            if (!string.IsNullOrWhiteSpace(ipResult))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Public IP {PublicIp} address collected", ipResult);
                }
                return ipResult;
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Could not retrieve public IP address");
            }
        }
        // Reached on an exception or when the result is null or whitespace; both callers still
        // publish this empty value.
        return publicIp;
    }

    /// <summary>
    /// If the application is in the development environment, check for simulated info for a real value
    /// Otherwise, return the real value
    /// </summary>
    private string GetRealOrSimulated(string real, string key)
    {
        // if dev environment
        if (environmentProvider.Application == Microsoft.Extensions.Hosting.Environments.Development)
        {
            // if there's a simulated value
            var simulated = configuration[key];
            // Any value present under the key replaces the real value, including an empty one;
            // only a missing key keeps the real value. Example: in Development with
            // SimulatedHostDevice:SystemModel set to "Test", SystemModel is published as "Test";
            // in any other environment the setting is ignored.
            if (simulated != null)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Simulating different host device by replacing \"{Real}\" with \"{Simulated}\"", real, simulated);
                }

                return simulated;
            }
        }

        return real;
    }

    private void CollectAndPublishSystemInformation()
    {
        var deviceId = deviceIdResolver.DeviceId;
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Application DeviceId: {DeviceId}", deviceId);
        }

        var info = systemInformation.GetSystemInformation();
        // The with expression copies the record and replaces only SystemModel,
        // BaseBoardManufacturer and BaseBoardProduct, so info is left unchanged and every other
        // field is published as collected. The colon in each key addresses a value nested under
        // the SimulatedHostDevice configuration section.
        subscription.Publish(new SystemInformationCollected
        {
            SystemInformation = info with
            {
                SystemModel = GetRealOrSimulated(info.SystemModel, "SimulatedHostDevice:SystemModel"),
                BaseBoardManufacturer = GetRealOrSimulated(
                    info.BaseBoardManufacturer,
                    "SimulatedHostDevice:BaseBoardManufacturer"),
                BaseBoardProduct = GetRealOrSimulated(info.BaseBoardProduct, "SimulatedHostDevice:BaseBoardProduct")
            }
        });
    }

    private void NetworkAvailabilityChanged(object? sender, EventArgs e)
    {
        // Runs on every InternetAvailable event and only queues work, so the raising thread does
        // not wait for the lookup. The value returned by Add is discarded, and each event
        // publishes its own PublicIpAddressCollected, which may carry an empty PublicIp.
        tasksTracker.Add(Task.Run(async () =>
        {
            var subscription = this.subscription;
            var messageData = new PublicIpAddressCollected();
            var message = messageData;
            message.PublicIp = await GetPublicIpAsync();
            subscription.Publish(messageData);
        }, CancellationToken.None));
    }

    #region Dispose

    public sealed override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes the subscription disposal run once, however many times Dispose is called.
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                subscription?.Dispose();
            }
        }

        // Outside the guard, so base.Dispose runs on every call; the InternetAvailable handler is
        // removed in StopAsync, not here.
        base.Dispose();
    }

    #endregion
}
