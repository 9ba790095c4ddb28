using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// One audio event of the Zoom client. The names are fixed-size UTF-16 buffers, sized as
    /// Max_ResponseData says (MAX_DEVICE_NAME_LEN, MAX_DEVICE_GUID_LEN), terminator included.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct AudioResponseData
    {
        public ZoomAudioCmdData audioStatus;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceGUID;
    }
}
