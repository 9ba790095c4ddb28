namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Bit flags; OR them together to allow both read and write sharing.
    /// </summary>
    internal enum FileDirAccessRights : ulong
    {
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858(v=vs.85).aspx
        //dwShareMode flags:

        FILE_SHARE_READ = 0x00000001,      //Enables subsequent open operations on an object to request read access.
        FILE_SHARE_WRITE = 0x00000002,     //Enables subsequent open operations on an object to request write access.
    }
}
