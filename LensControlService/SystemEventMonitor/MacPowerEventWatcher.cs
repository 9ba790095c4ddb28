/*
 * Power watcher for macOS whose events hold empty handlers and are never raised.
 */
using Microsoft.Win32;

namespace LensControlService.SystemEventMonitor;

public class MacPowerEventWatcher : IPowerEventWatcher
{
    public event EventHandler SystemSleeping = (sender, args) => { };
    public event EventHandler SystemResuming = (sender, args) => { };
}
