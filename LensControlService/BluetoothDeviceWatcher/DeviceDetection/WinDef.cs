/*
 * MAX_PATH, the Windows path length of 260 characters, as a uint member.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public enum WinDef : uint
    {
        MAX_PATH = 260
    }
}
