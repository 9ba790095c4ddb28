/*
 * Forwards the static SystemEvents.SessionSwitch through an instance event so that consumers can
 * depend on ISessionEvents. The hook is attached at construction, giving one hook per instance.
 */
using LensControlService.SessionEventMonitor.Interfaces;
using Microsoft.Win32;

namespace LensControlService.SessionEventMonitor.Utils
{
    internal class SessionSwitchEventWrapper : ISessionEvents
    {
        public event SessionSwitchEventHandler? SessionSwitch;
        public SessionSwitchEventWrapper()
        {
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            SessionSwitch?.Invoke(sender, e);
        }
    }
}
