/*
 * Required-access value for a Windows IOCTL code, where FILE_ANY_ACCESS is zero.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    internal enum IoCtlFileAccess : uint
    {
        //https://msdn.microsoft.com/en-us/library/windows/desktop/cc308427(v=vs.85).aspx
        FILE_ANY_ACCESS = 0x00000000
    }
}
