using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensMessaging.DeviceData
{
    /// <summary>
    /// This class holds state information about the devices, so that when sending new updates
    /// we have a record of updated device info.
    /// </summary>
    internal interface ILensDeviceDataCollection
    {
        /// <summary>
        /// Signalled when the collection can be used.
        /// </summary>
        ManualResetEventSlim Ready { get; }

        /// <summary>
        /// Holds the Device Info that the device should send to the cloud.
        /// </summary>
        List<DeviceInfoStateEntityData> DeviceInfoStateData { get; }

        /// <summary>
        /// The pending update that collects device changes until it is sent.
        /// </summary>
        DeviceInfoUpdateData NextDeviceInfoUpdate { get; }

        /// <summary>
        /// Retrieves a DeviceEntityData for a specific device.
        /// </summary>
        /// <param name="deviceId">DeviceID of the device to get info for</param>
        public DeviceInfoStateEntityData GetDevice(string deviceId);

        /// <summary>
        /// Clears all cached device state.
        /// </summary>
        void Reset();

        /// <summary>
        /// Marks this agent as a room system instead of an end-user agent.
        /// </summary>
        void SetAsRoomSystem();

        /// <summary>
        /// Records the proxy agent by name, id and version.
        /// </summary>
        void AddProxyAgent(string name, string id, string version);

        /// <summary>
        /// Adds an application info to the list
        /// </summary>
        public void AddApplication(DeviceInfoStateEntityData applicationData);

        /// <summary>
        /// Records the host PC as a device entry.
        /// </summary>
        void AddHostPc(DeviceInfoStateEntityData hostPcData);

        /// <summary>
        /// Adds the device to the list of state changed until we send out an update. Update any info is already in list.
        /// </summary>
        /// <param name="device">Device info to be sent</param>
        /// <param name="updateType">Why this update is being sent (e.g. connect/disconnect/info)</param>
        void UpdateDevice(DeviceInfoStateEntityData device, string updateType);

        /// <summary>
        /// Handles updates from peripherals, adds or updates the "peripherals" list in parent device
        /// </summary>
        /// <param name="device">Peripheral device info to be sent</param>
        /// <param name="parentDeviceId">Parent device id for the peripheral</param>
        /// <param name="isRemoved">Boolean whether device is added or removed</param>
        void UpdatePeripheral(DeviceAttachedPeripheral device, string parentDeviceId, bool isRemoved);

        /// <summary>
        /// Sets the parent device of the specified device. If the deviceId doesn't exist, device will be created
        /// </summary>
        /// <param name="childDeviceId">String id of the device to be updated</param>
        /// <param name="parentDeviceId">Parent device that contains the device to be updated</param>
        void AddParent(string childDeviceId, string parentDeviceId);

        /// <summary>
        /// Detaches a child device from its parent.
        /// </summary>
        void RemoveParent(string childDeviceId);

        /// <summary>
        /// Try update the DFU for a connected device.
        /// </summary>
        /// <param name="deviceId">device serial</param>
        /// <param name="isUpdateAvailable">is update available</param>
        /// <param name="updateVersion">update version</param>
        /// <returns>whether the device was updated</returns>
        bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion);

        /// <summary>
        /// Parses the enumerated events to construct info for every device.
        /// </summary>
        void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated);

        /// <summary>
        /// Sends a device info update carrying the settings read for the given Lens device id.
        /// </summary>
        void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingsList, string lensDeviceId);

        /// <summary>
        /// Get list of all current connected devices in agent cache.
        /// </summary>
        /// <returns>List of DeviceInfoStateEntityData</returns>
        List<DeviceInfoStateEntityData> GetConnectedDevices();

        /// <summary>
        /// Stores user details attached to the device info sent to the cloud.
        /// </summary>
        void AddUserInfo(string subject, string mail, string userName, string fullName);

        /// <summary>
        /// Records whether the connection is currently up.
        /// </summary>
        void ChangeConnectionState(bool connected);
    }
}
