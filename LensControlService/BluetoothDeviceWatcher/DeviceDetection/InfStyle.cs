/*
 * INF style flags, of which the watchdog lists only INF_STYLE_WIN4 files.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public enum InfStyle : uint
    {
        INF_STYLE_NONE = 0x00000000,
        INF_STYLE_OLDNT = 0x00000001,
        INF_STYLE_WIN4 = 0x00000002
    }
}
