/*
 * Relays Windows power mode changes from the static SystemEvents source through an instance event,
 * subscribing once when constructed.
 */
using Microsoft.Win32;

namespace LensControlService.SystemEventMonitor
{
    /// <summary>
    /// Defines a wrapper for system events.
    /// </summary>
    public class WindowsSystemEventsWrapper: ISystemEvents
    {
        public event PowerModeChangedEventHandler? PowerModeChanged;

        public WindowsSystemEventsWrapper()
        {
            SystemEvents.PowerModeChanged += HandlePowerModeChanged;
        }

        private void HandlePowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Raises nothing when no handler is attached, passing sender and arguments through
            // unchanged.
            PowerModeChanged?.Invoke(sender, e);
        }
    }
}
