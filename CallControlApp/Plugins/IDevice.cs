using System.Collections.Generic;

namespace CallControl.Plugins
{
    /// <summary>
    /// An audio endpoint as the plugins and the call manager see it. The serial number and
    /// Bluetooth address come from the service's device list; they decide the connection type.
    /// </summary>
    public interface IDevice
    {
        string GetId();
        string GetBtMacAddress();
        string GetFriendlyName();
        string GetDeviceInterfaceFriendlyName();
        bool SetMuted(bool isMuted);
        void SetActivated(IActiveDeviceListener listener);
        void SetDeactivated();
        string GetDeviceSerialNumber();
        void SetDeviceSerialNumber(string deviceSerialNumber);
        string GetDeviceBluetoothAddress();
        void SetDeviceBluetoothAddress(string bluetoothAddress);
        DeviceConnectionType GetConnectionType();
        IEnumerable<IDeviceAudioSession> Sessions { get; }
    }

    /// <summary>
    /// Told when the mute state of the activated device changes outside the plugin.
    /// </summary>
    public interface IActiveDeviceListener
    {
        void OnDeviceMuteChanged(string devFriendlyName, bool isMute);
    }

    public enum DeviceConnectionType
    {
        BLUETOOTH,
        USB,
        UNKNOWN,
        Bluetooth = BLUETOOTH,
    }
}
