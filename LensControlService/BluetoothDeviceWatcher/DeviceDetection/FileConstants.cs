namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// dwCreationDisposition values for CreateFile. They are an enumeration, not flags, so never
    /// combine them with OR.
    /// </summary>
    internal enum FileConstants : ulong
    {
        //dwCreationDisposition flags:

        CREATE_NEW = 1,          //Creates a new file. The function fails if a specified file exists.
        CREATE_ALWAYS = 2,           //Creates a new file, always.
        OPEN_EXISTING = 3,           //Opens a file or device, only if it exists.
        OPEN_ALWAYS = 4,         //Opens a file, always.
        TRUNCATE_EXISTING = 5,   //Opens a file and truncates it so that its size is zero bytes, only if it exists.
    }
}
