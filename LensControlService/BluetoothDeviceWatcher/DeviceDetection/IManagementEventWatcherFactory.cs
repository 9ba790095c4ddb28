/*
 * Builds an event watcher from a WQL query string, such as the watchdog's RegistryValueChangeEvent
 * query.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    using LensControlService.Utilities.Wrappers.EventWatcher;

    public interface IManagementEventWatcherFactory
    {
        IManagementEventWatcher CreateManagementEventWatcher(string wqlEventQueryString);
    }
}
