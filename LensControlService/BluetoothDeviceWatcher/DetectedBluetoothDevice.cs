/*
 * Mutable value holding a detected Bluetooth device's address, id and type strings.
 */
namespace LensControlService.BluetoothDeviceWatcher
{
    public struct DetectedBluetoothDevice
    {
        public string macAddress;
        public string deviceId;
        public string devBtType;
    }
}
