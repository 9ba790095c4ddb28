/*
 * Bridges the native session window to the event bus. It subscribes to the window's four events at
 * construction, starts the window when the hosted service initializes, and stops it on shutdown.
 * Each window event becomes a SessionEvent of the matching type, published through the base
 * class's subscription. Dispose detaches the handlers once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using Microsoft.Extensions.Logging;
namespace LensControlService.SessionEventMonitor;
/// <inheritdoc cref="EventProducingBackgroundService" />
public class SessionEventsBackgroundService : EventProducingBackgroundService
{

    private readonly IBus eventBus;
    private bool isDisposed;
    private readonly global::SessionEventMonitor.Interfaces.ISessionWindow sessionEventWatcher;
    /// <inheritdoc cref="EventProducingBackgroundService" />
    public SessionEventsBackgroundService(
        ILogger<SessionEventsBackgroundService> logger,
        IBus eventBus,
        global::SessionEventMonitor.Interfaces.ISessionWindow sessionEventWatcher)
        : base(logger, nameof(SessionEventsBackgroundService), eventBus)
    {
        this.eventBus = eventBus;
        this.sessionEventWatcher = sessionEventWatcher;
        // The handlers are attached before StartWindow runs, so no change the window raises can
        // slip in between start and subscription.
        sessionEventWatcher.SessionLock += SessionEventWatcher_SessionLock;
        sessionEventWatcher.SessionLogout += SessionEventWatcher_SessionLogout;
        sessionEventWatcher.SessionLogin += SessionEventWatcher_SessionLogin;
        sessionEventWatcher.SessionUnlock += SessionEventWatcher_SessionUnlock;
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("🚀 Starting Session Monitor Service...");
        }
        // StartWindow returns once it has launched the window thread, so initialization does not
        // wait for the window to exist.
        sessionEventWatcher.StartWindow();
        return base.InitializeAsync(gracefulShutdownToken);
    }

    protected override Task ShutdownAsync(CancellationToken gracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Stopping Session Monitor Service...");
        }
        // This only posts a close request; the window thread winds down on its own while the base
        // shutdown continues.
        sessionEventWatcher.ShutdownWindow();
        return base.ShutdownAsync(gracefulShutdownToken);
    }


    /// <summary>
    /// These handlers run on the window's message thread, not the host thread, and each publishes a
    /// new SessionEvent tagged with its kind.
    /// </summary>
    private void SessionEventWatcher_SessionUnlock(object sender, EventArgs e) => subscription.Publish(new Events.SessionEvent { SessionEventType = SessionEventType.SessionUnlock });

    private void SessionEventWatcher_SessionLogin(object sender, EventArgs e) => subscription.Publish(new Events.SessionEvent { SessionEventType = SessionEventType.SessionLogin });

    private void SessionEventWatcher_SessionLogout(object sender, EventArgs e) => subscription.Publish(new Events.SessionEvent { SessionEventType = SessionEventType.SessionLogout });

    private void SessionEventWatcher_SessionLock(object sender, EventArgs e) => subscription.Publish(new Events.SessionEvent { SessionEventType = SessionEventType.SessionLock });
    /// <inheritdoc cref="EventProducingBackgroundService.Dispose(bool)" />
    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls skip the unsubscribe, which runs only on the
        // disposing path.
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                sessionEventWatcher.SessionLock -= SessionEventWatcher_SessionLock;
                sessionEventWatcher.SessionLogout -= SessionEventWatcher_SessionLogout;
                sessionEventWatcher.SessionLogin -= SessionEventWatcher_SessionLogin;
                sessionEventWatcher.SessionUnlock -= SessionEventWatcher_SessionUnlock;
            }
        }
        // The base class sees every call, including repeats.
        base.Dispose(disposing);
    }
}
