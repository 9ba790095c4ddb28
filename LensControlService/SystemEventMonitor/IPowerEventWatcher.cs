/*
 * Platform-neutral contract for notifications that the machine is suspending or resuming.
 */
namespace LensControlService.SystemEventMonitor;

public interface IPowerEventWatcher
{
    event EventHandler SystemSleeping;
    event EventHandler SystemResuming;
}
