/*
 * CreateFile flag value that requests overlapped, asynchronous I/O on the handle.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    internal enum FileCreationFlags : ulong
    {
        //dwFlagsAndAttributes flags:

        FILE_FLAG_OVERLAPPED = 0x40000000
    }
}
