/*
 * Hosted service that forwards sleep and resume notifications from the injected power watcher onto
 * the bus as MachineIsAboutToGoToSleep and MachineHasResumedFromSleep messages. It subscribes in
 * its constructor, so forwarding begins as soon as the service is built, not only once the host
 * starts it. Dispose removes both handlers.
 */
using System;
using System.Net.NetworkInformation;
using LensControlService.Events;
using LensControlService.SystemEventMonitor;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SystemEventMonitor;

namespace LensControlService.SystemEventMonitor;

public class SystemEventsBackgroundService
    : EventProducingBackgroundService
{
    private bool isDisposed = false;

    private const string ServiceName = "SystemEventsBackgroundService";
    private readonly IPowerEventWatcher powerEventWatcher;
    
    public SystemEventsBackgroundService(ILogger<SystemEventsBackgroundService> logger, 
        IPowerEventWatcher powerEventWatcher,
        IBus eventBus)
        : base(logger, ServiceName, eventBus)
    {
        this.powerEventWatcher = powerEventWatcher;
        this.powerEventWatcher.SystemSleeping += HandleSystemSleeping;
        this.powerEventWatcher.SystemResuming += HandleSystemResuming;
    }
    
    private void HandleSystemResuming(object? sender, EventArgs e)
    {
        HandleResumeEvent();
    }

    private void HandleSystemSleeping(object? sender, EventArgs e)
    {
        HandleSleepEvent();
    }
    
    private void HandleSleepEvent()
    {
        // The message is published at every log level; only the log line depends on the level.
        subscription.Publish(new MachineIsAboutToGoToSleep());
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("System is going to sleep");
        }
    }

    private void HandleResumeEvent()
    {
        subscription.Publish(new MachineHasResumedFromSleep());
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("System is resuming");
        }
    }
    
    /// <summary>
    /// The flag is set before unsubscribing, so a second Dispose doesn't unsubscribe again, while
    /// base.Dispose is still called every time.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                powerEventWatcher.SystemSleeping -= HandleSystemSleeping;
                powerEventWatcher.SystemResuming -= HandleSystemResuming;
            }
        }
        base.Dispose(disposing);
    }
}
