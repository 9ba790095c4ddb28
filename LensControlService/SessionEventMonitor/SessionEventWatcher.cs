/*
 * Turns raw session switch notifications from ISessionEvents into four typed events and logs each
 * one. The hook is attached in the constructor and removed in Dispose, so the watcher forwards
 * events from construction until disposal.
 */
using LensControlService.SessionEventMonitor.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;

namespace LensControlService.SessionEventMonitor
{
    public class SessionEventWatcher : ISessionEventWatcher, IDisposable
    {

        /// <summary>
        /// Each event starts with an empty delegate, so it is not null even when it has no
        /// subscribers.
        /// </summary>
        public event EventHandler? SessionLogin = delegate { };
        public event EventHandler? SessionLogout = delegate { };
        public event EventHandler? SessionLock = delegate { };
        public event EventHandler? SessionUnlock = delegate { };
        private readonly ILogger<SessionEventWatcher> logger;        
        private readonly ISessionEvents sessionEvents;

        public SessionEventWatcher(ILogger<SessionEventWatcher> logger, ISessionEvents sessionEvents)
        {
            this.logger = logger;            
            this.sessionEvents = sessionEvents;
            // Because the subscription happens here, events flow as soon as the container creates
            // the watcher, with no start call needed.
            sessionEvents.SessionSwitch += SystemEvents_SessionSwitch; // Hook automatically
        }

        /// <summary>
        /// Maps the switch reason onto one of the four events and passes the original sender and
        /// arguments through, so subscribers can still read the reason.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLogon:
                    if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("User logged in event received.");
                    SessionLogin?.Invoke(sender,e);
                    break;
                case SessionSwitchReason.SessionLogoff:
                    if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("User logged out event received.");
                    SessionLogout?.Invoke(sender, e);
                    break;
                case SessionSwitchReason.SessionLock:
                    if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Session locked event received.");
                    SessionLock?.Invoke(sender, e);
                    break;
                case SessionSwitchReason.SessionUnlock:
                    if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Session unlocked event received.");
                    SessionUnlock?.Invoke(sender, e);
                    break;
                // Other reasons, such as remote connect or console disconnect, are logged but
                // raise nothing.
                default:
                    if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation($"Unhandled session change detected: {e.Reason}");
                    break;
            }
        }

        /// <summary>
        /// Detaches from the source so that the source no longer holds a reference back to this
        /// watcher.
        /// </summary>
        public void Dispose()
        {            
            sessionEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            GC.SuppressFinalize(this);
        }
    }
}
