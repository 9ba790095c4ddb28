namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// High-bit flags stored as ulong. They are narrowed to 32 bits when passed to the native call.
    /// </summary>
    internal enum GenericAccessRights : ulong
    {
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa364399(v=vs.85).aspx

        //dwDesiredAccess flags:

        GENERIC_READ = 0x80000000,     //Read access.
        GENERIC_WRITE = 0x40000000,    //Write access
        GENERIC_EXECUTE = 0x20000000,  //Execute access
        GENERIC_ALL = 0x10000000,      //All possible access rights
    }
}
