/*
 * Exposes Windows power-mode changes behind an interface that can be injected into the watcher.
 */
namespace LensControlService.SystemEventMonitor;

public interface ISystemEvents
{
    event Microsoft.Win32.PowerModeChangedEventHandler PowerModeChanged;
}
