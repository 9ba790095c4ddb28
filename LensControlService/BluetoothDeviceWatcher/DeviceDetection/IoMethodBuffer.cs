/*
 * Transfer-type values for the two low bits of a Windows IOCTL code, from METHOD_BUFFERED (0) to
 * METHOD_NEITHER (3).
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    internal enum IoMethodBuffer : uint
    {
        //https://msdn.microsoft.com/en-us/library/windows/desktop/cc308427(v=vs.85).aspx
        METHOD_BUFFERED = 0x00000000,
        METHOD_IN_DIRECT = 0x00000001,
        METHOD_OUT_DIRECT = 0x00000002,
        METHOD_NEITHER = 0x00000003
    }
}
