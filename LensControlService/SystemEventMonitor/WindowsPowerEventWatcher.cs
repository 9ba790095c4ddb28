/*
 * Adapts Windows power-mode notifications from ISystemEvents into the platform-neutral sleeping
 * and resuming events. The constructor seeds each event with a logging handler and then subscribes
 * to PowerModeChanged. HandlePowerModeChangedEvent maps Suspend and Resume to the two events and
 * only logs other modes. Dispose unsubscribes once.
 */
using Microsoft.Win32;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemEventMonitor;
using SystemEventMonitor;

public class WindowsPowerEventWatcher : IPowerEventWatcher, IDisposable
{
    private readonly ILogger<WindowsPowerEventWatcher> logger;
    public event EventHandler SystemSleeping;
    public event EventHandler SystemResuming;

    public WindowsPowerEventWatcher(ILogger<WindowsPowerEventWatcher> logger, ISystemEvents systemEvents)
    {
        this.logger = logger;
        this.systemEvents = systemEvents;

        // Other code has no reference to these seeded handlers, so it can't remove them, and every
        // raise logs its receipt before any handler added later runs.
        SystemSleeping = (sender, args) => {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("SystemSleeping event received");
            }
        };

        SystemResuming = (sender, args) => {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("SystemResuming event received");
            }
        };

        systemEvents.PowerModeChanged += HandlePowerModeChangedEvent;
    }

    private bool disposed = false;
    private readonly ISystemEvents systemEvents;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    protected virtual void Dispose(bool disposing)
    {
        // When disposing is false the flag is still set, so a later Dispose(true) won't
        // unsubscribe.
        if (!disposed && disposing)
        {
            systemEvents.PowerModeChanged -= HandlePowerModeChangedEvent;
        }
        disposed = true;
    }

    private void HandlePowerModeChangedEvent(object? sender, PowerModeChangedEventArgs e)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Power mode changed event received for mode: {mode}", e.Mode);
        }
        
        // For example, Suspend produces the mode line above and the entering-sleep line, then
        // raises SystemSleeping, whose seeded handler logs a third line before later subscribers
        // run. StatusChange falls to the default branch.
        switch (e.Mode)
        {
            case PowerModes.Resume:
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("System is resuming from sleep.");
                }
                SystemResuming?.Invoke(this, EventArgs.Empty);
            }
            break;
            
            case PowerModes.Suspend:
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("System is entering sleep.");
                }
                SystemSleeping?.Invoke(this, EventArgs.Empty);   
            }
            break;
            
            default:
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Unhandled power mode: {mode}", e.Mode);
                }
                break;
        }
    }
}
