/*
 * Bridges the event bus and the softphone registry. Registration and status-change requests that
 * arrive through the bus subscription are passed to the registry, and the registry's resulting
 * events are published back on the same subscription as RegisteredSoftphonesChanged and
 * SoftphoneStatusChangeApplied. The subscription is created in the constructor. The registry
 * events are attached in ExecuteAsync and detached in StopAsync, and Dispose releases the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CallControl.Softphone.Registry;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.Softphone;

public class SoftphoneBackgroundService : BackgroundService
{
    private bool isDisposed;
    private readonly ILogger<SoftphoneBackgroundService> logger;
    /// <summary>
    /// Created once in the constructor, used both to receive requests and to publish results, and
    /// disposed in Dispose(bool).
    /// </summary>
    private readonly ISubscription subscription;
    private readonly ISoftphoneRegistry registry;

    private const string ServiceName = nameof(SoftphoneBackgroundService);

    public SoftphoneBackgroundService(
        ILogger<SoftphoneBackgroundService> logger,
        IBus eventBus,
        ISoftphoneRegistry registry
    )
    {
        this.logger = logger;
        this.registry = registry;

        // Subscribes under ServiceName and routes the two request types to handlers that forward
        // them to the registry.
        subscription = eventBus
            .Subscribe(ServiceName)
            .RegisterBlocking<SoftphonesRegistrationRequested>(HandleSoftphoneRegistrationRequested)
            .RegisterBlocking<SoftphoneStatusChangeRequested>(HandleSoftphoneStatusChangeRequested);
    }

    // Dispose
    public override void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // The isDisposed flag makes the subscription release happen at most once across repeated
        // Dispose calls.
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                subscription?.Dispose();
            }
        }

        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Starting {@ServiceName}", ServiceName);
        }

        try
        {
            // Registry events are hooked here rather than in the constructor and unhooked in
            // StopAsync, so results are republished only while the service is running.
            registry.SoftphonesRegistered += OnSoftphonesRegistered;
            registry.SoftphoneStatusChanged += OnSoftphoneStatusChanged;

            // Processing continues inside this wait, and reaching the log below means it returned.
            // An exception is logged and rethrown.
            await subscription.WaitForEventsAsync(gracefulShutdownToken);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Finished executing {@ServiceName}", ServiceName);
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, $"Executing {nameof(SoftphoneBackgroundService)} failed");
            }

            throw;
        }
    }

    public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning($"Stopping {nameof(SoftphoneBackgroundService)}");
        }

        try
        {
            // Detaching before base.StopAsync stops registry changes from publishing on the
            // subscription while the service winds down.
            registry.SoftphonesRegistered -= OnSoftphonesRegistered;
            registry.SoftphoneStatusChanged -= OnSoftphoneStatusChanged;

            await base.StopAsync(ungracefulShutdownToken);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Stopped {nameof(SoftphoneBackgroundService)}");
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, $"Stopping {nameof(SoftphoneBackgroundService)} failed");
            }

            throw;
        }
    }

    private void HandleSoftphoneRegistrationRequested(SoftphonesRegistrationRequested softphonesRegistrationRequested)
    {
        // Forwards the whole list. The registry then raises SoftphonesRegistered, which
        // OnSoftphonesRegistered republishes.
        registry.RegisterSoftphones(softphonesRegistrationRequested.Softphones);
    }

    private void HandleSoftphoneStatusChangeRequested(SoftphoneStatusChangeRequested softphoneStatusChangeRequested)
    {
        // The registry ignores unregistered Ids, so no SoftphoneStatusChangeApplied is published
        // for them.
        registry.UpdateSoftphone(softphoneStatusChangeRequested.Softphone);
    }

    private void OnSoftphonesRegistered(List<SoftphoneData> softphones)
    {
        subscription.Publish(new RegisteredSoftphonesChanged { Softphones = softphones });
    }
    private void OnSoftphoneStatusChanged(SoftphoneData softphone)
    {
        subscription.Publish(new SoftphoneStatusChangeApplied { Softphone = softphone });
    }
}
