namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// Audio commands sent to the Zoom client with SetAudioCmd, and the events it reports back in
    /// AudioResponseData.audioStatus.
    /// </summary>
    public enum ZoomAudioCmdData
    {
        ZoomAudio_Unknown,
        ZoomAudio_HOOK_ON,
        ZoomAudio_HOOK_OFF,
        ZoomAudio_MUTE,
        ZoomAudio_UNMUTE,
        ZoomAudio_RING_ON,
        ZoomAudio_RING_OFF,
        ZoomAudio_HOLD,
        ZoomAudio_UNHOLD,
        ZoomAudio_HOOK_ON_FAILED,
        ZoomAudio_Flash,
        ZoomAudio_SETDEVNAME,
        ZoomAudio_GETDEVNAME,
        ZoomAudio_SDK_UNINIT,
        ZoomAudio_SelectDevice,
    }
}
