/*
 * Relays the static Windows power-mode notification through an instance event so that it can be
 * injected.
 */
using LensControlService.SystemEventMonitor;

public class WindowsSystemEventsWrapper : ISystemEvents
{
    public event Microsoft.Win32.PowerModeChangedEventHandler PowerModeChanged;

    public WindowsSystemEventsWrapper()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged += HandlePowerModeChanged;
    }

    private void HandlePowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Reading the field once means the null check and the call use the same delegate, even if
        // a handler is removed concurrently.
        Microsoft.Win32.PowerModeChangedEventHandler handler = PowerModeChanged;
        handler?.Invoke(sender, e);
    }

    ~WindowsSystemEventsWrapper()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
    }
}
