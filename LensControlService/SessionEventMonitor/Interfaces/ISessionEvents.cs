/*
 * Instance-level source of raw session switch events whose arguments carry the reason.
 */
using Microsoft.Win32;

namespace LensControlService.SessionEventMonitor.Interfaces
{
    public interface ISessionEvents
    {
        event SessionSwitchEventHandler SessionSwitch;
    }
}
