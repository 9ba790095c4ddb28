/*
 * Creates WMI event watchers from a WQL query string and hides the System.Management watcher
 * behind the IManagementEventWatcher interface.
 */
using System.Management;
using LensControlService.Utilities.Wrappers.EventWatcher;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public class WrappedManagementEventWatcherFactory : IManagementEventWatcherFactory
    {
        public IManagementEventWatcher CreateManagementEventWatcher(string wqlEventQueryString)
        {
            // Each call builds a new watcher, and this factory does not start it.
            return new ManagementEventWatcherWrapper(
                new ManagementEventWatcher(
                    new WqlEventQuery(wqlEventQueryString)
                    )
                );
        }
    }
}
