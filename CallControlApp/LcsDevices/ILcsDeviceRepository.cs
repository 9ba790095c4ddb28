using System.Collections.Generic;
using LensControlService.Events;

namespace CallControl.LcsDevices
{
    /// <summary>
    /// The app's copy of the service's device list, kept up to date from the service's device
    /// messages.
    /// </summary>
    public interface ILcsDeviceRepository
    {
        void Reset();
        void SetDevices(DeviceList deviceList);
        void UpdateDevice(DeviceUpdated deviceUpdated);
        void AddDevice(DeviceAttached deviceAttached);
        void RemoveDevice(DeviceDetached deviceDetached);
        IEnumerable<Device> GetDevices();
    }
}
