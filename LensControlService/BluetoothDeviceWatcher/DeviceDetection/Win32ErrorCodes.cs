/*
 * Win32 error numbers held as ulong, declared out of numeric order.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public enum Win32ErrorCodes : ulong
    {
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms681381(v=vs.85).aspx
        ERROR_SUCCESS = 0,
        ERROR_IO_PENDING = 997,

        ERROR_ALREADY_EXISTS = 183,
        ERROR_MORE_DATA = 234,
    }
}
