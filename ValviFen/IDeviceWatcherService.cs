/*
 * Watches a device by MAC and pairing type, signalling its removal.
 */
using System;

namespace ValviFen
{
    public interface IDeviceWatcherService
    {
        public EventHandler DeviceRemovedHandler { get; set; }
        void StartWatcher(string macAddress, string pairingType);
        void StopWatcher();
    }
}
