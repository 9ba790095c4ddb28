/*
 * Wraps the exports of a native client SDK library behind IZoomSdkDll using P/Invoke, so callers
 * use ordinary instance methods and another IZoomSdkDll implementation can be swapped in. Each
 * public method forwards its arguments unchanged to one static extern function, bound by
 * EntryPoint with the Cdecl calling convention. The native result is returned as is.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom
{
    internal class ZoomSdkDll : IZoomSdkDll
    {
        /// <summary>
        /// The runtime loads the library on the first native call; if the library cannot be found,
        /// that call throws DllNotFoundException rather than this class's constructor.
        /// </summary>
        const string LibraryName = "ZoomClientSdk.dll"; // Windows

        /// <summary>
        /// The delegate is passed to native code as a function pointer. The caller must keep it
        /// referenced for as long as the library may call it, or the garbage collector can reclaim
        /// it.
        /// </summary>
        public ZoomSdkErrorCode SetAudioCallBack(AudioCallBack pfnAudioFunc) => Native_SetAudioCallBack(pfnAudioFunc);
        /// <summary>
        /// The struct is passed by reference so the native side can fill it in.
        /// </summary>
        public ZoomSdkErrorCode GetZoomClientVersion(ref ZoomClientVersion zoomClientVersion) => Native_GetZoomClientVersion(ref zoomClientVersion);
        public long GetSDKAvailableFeatures() => Native_GetSDKAvailableFeatures();
        public bool RegisterMsg(long zoomFeatures) => Native_RegisterMsg(zoomFeatures);
        public bool SetAudioDevice(string deviceName, string usb_vid, string usb_pid) => Native_SetAudioDevice(deviceName, usb_vid, usb_pid);
        public bool SetAudioDeviceV2(string deviceName, string deviceGUID, string usb_vid, string usb_pid) => Native_SetAudioDeviceV2(deviceName, deviceGUID, usb_vid, usb_pid);
        public ZoomSdkErrorCode SetAudioCmd(ZoomAudioCmdData cmd) => Native_SetAudioCmd(cmd);
        public ZoomSdkErrorCode DestroySdkChannel() => Native_DestroySdkChannel();

        [DllImport(LibraryName, EntryPoint = "GetSDKAvailableFeatures",  CallingConvention = CallingConvention.Cdecl)]
        static extern long Native_GetSDKAvailableFeatures();

        [DllImport(LibraryName, EntryPoint = "GetZoomClientVersion", CallingConvention = CallingConvention.Cdecl)]
        static extern ZoomSdkErrorCode Native_GetZoomClientVersion(ref ZoomClientVersion zoomClientVersion);

        [DllImport(LibraryName, EntryPoint = "DestroySdkChannel", CallingConvention = CallingConvention.Cdecl)]
        static extern ZoomSdkErrorCode Native_DestroySdkChannel();

        /// <summary>
        /// bool results use the default P/Invoke marshalling, a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "RegisterMsg", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Native_RegisterMsg(long features);

        //SetAudioCallBack
        [DllImport(LibraryName, EntryPoint = "SetAudioCallBack", CallingConvention = CallingConvention.Cdecl)]
        static extern ZoomSdkErrorCode Native_SetAudioCallBack([MarshalAs(UnmanagedType.FunctionPtr)] AudioCallBack pfnAudioFunc);

        [DllImport(LibraryName, EntryPoint = "SetAudioCmd", CallingConvention = CallingConvention.Cdecl)]
        static extern ZoomSdkErrorCode Native_SetAudioCmd(ZoomAudioCmdData cmd);

        /// <summary>
        /// Strings are marshalled as null-terminated UTF-16 (LPWStr). The V2 variant below adds a
        /// device GUID string between the name and the USB ids.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "SetAudioDevice", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Native_SetAudioDevice([MarshalAs(UnmanagedType.LPWStr)] string deviceName, [MarshalAs(UnmanagedType.LPWStr)] string usb_vid, [MarshalAs(UnmanagedType.LPWStr)] string usb_pid);

        [DllImport(LibraryName, EntryPoint = "SetAudioDeviceV2", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Native_SetAudioDeviceV2([MarshalAs(UnmanagedType.LPWStr)] string deviceName,[MarshalAs(UnmanagedType.LPWStr)] string deviceGUID, [MarshalAs(UnmanagedType.LPWStr)] string usb_vid, [MarshalAs(UnmanagedType.LPWStr)] string usb_pid);
    }
}
