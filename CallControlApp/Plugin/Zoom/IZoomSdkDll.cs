namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// The Zoom client SDK's audio channel, one method per native export; ZoomSdkDll forwards to the
    /// library and tests may pass another implementation to ZoomPlugin.
    /// </summary>
    public interface IZoomSdkDll
    {
        ZoomSdkErrorCode SetAudioCallBack(AudioCallBack pfnAudioFunc);

        ZoomSdkErrorCode GetZoomClientVersion(ref ZoomClientVersion zoomClientVersion);

        long GetSDKAvailableFeatures();

        bool RegisterMsg(long zoomFeatures);

        bool SetAudioDevice(string deviceName, string usb_vid, string usb_pid);

        bool SetAudioDeviceV2(string deviceName, string deviceGUID, string usb_vid, string usb_pid);

        ZoomSdkErrorCode SetAudioCmd(ZoomAudioCmdData cmd);

        ZoomSdkErrorCode DestroySdkChannel();
    }
}
