/*
 * Holds the device list behind one lock. A full list replaces every entry, attach and update
 * events insert or overwrite by device id, and detach removes by id. Readers get a copy taken
 * under the lock, so they can enumerate it while messages keep changing the list.
 */
using System.Collections.Generic;
using System.Linq;
using LensControlService.Events;

namespace CallControl.LcsDevices
{
    /// <summary>
    /// Keeps the service's devices by device id, in the order the service reported them.
    /// </summary>
    public class LcsDeviceRepository : ILcsDeviceRepository
    {
        private readonly List<Device> devices = new();
        private readonly object devicesLock = new();

        public void Reset()
        {
            lock (devicesLock)
                devices.Clear();
        }

        public void SetDevices(DeviceList deviceList)
        {
            lock (devicesLock)
            {
                devices.Clear();
                devices.AddRange(deviceList.DevicesProperties.Select(Device.From));
            }
        }

        /// <summary>
        /// Updates and attaches share one upsert, so an update for an unknown id adds the device
        /// and a repeated attach replaces it in place.
        /// </summary>
        public void UpdateDevice(DeviceUpdated deviceUpdated) => Put(Device.From(deviceUpdated.Properties));

        public void AddDevice(DeviceAttached deviceAttached) => Put(Device.From(deviceAttached.Properties));

        public void RemoveDevice(DeviceDetached deviceDetached)
        {
            lock (devicesLock)
                devices.RemoveAll(device => device.DeviceId == deviceDetached.Properties.DeviceId);
        }

        public IEnumerable<Device> GetDevices()
        {
            lock (devicesLock)
                return devices.ToList();
        }

        private void Put(Device device)
        {
            lock (devicesLock)
            {
                // FindIndex gives -1 when no entry has this id; a replaced entry keeps its
                // position.
                var index = devices.FindIndex(known => known.DeviceId == device.DeviceId);
                if (index == -1)
                    devices.Add(device);
                else
                    devices[index] = device;
            }
        }
    }
}
