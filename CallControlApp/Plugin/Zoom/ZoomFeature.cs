/*
 * Declares feature flags as single-bit values, each a distinct power of two, so several can be
 * combined with bitwise OR into one long and tested with AND. The long type matches
 * GetSDKAvailableFeatures and RegisterMsg in ZoomSdkDll.
 */
namespace CallControl.Plugin.Zoom
{
    public class ZoomFeature
    {
        public static readonly long ZoomFeature_IMPresence = (0x00000001);
        public static readonly long ZoomFeature_AudioFunc = (0x00000002);
        public static readonly long ZoomFeature_ScreenShareFunc = (0x00000004);
        public static readonly long ZoomFeature_ConfChatFunc = (0x00000008);
        public static readonly long ZoomFeature_CameraFunc = (0x00000010);
        public static readonly long ZoomFeature_ConfAudioFunc = (0x00000020);
        public static readonly long ZoomFeature_ConfEventFunc = (0x00000040);
        public static readonly long ZoomFeature_PTEventFunc = (0x00000080);
        public static readonly long ZoomFeature_ConfDeviceFunc = (0x00000100);
        public static readonly long ZoomFeature_UIControlStatusFunc = (0x00000200);
    }
}
