namespace CallControl.Plugins
{
    /// <summary>
    /// One audio session on a device: which process plays or records, and whether it is live.
    /// </summary>
    public interface IDeviceAudioSession
    {
        DeviceAudioSessionState State { get; }
        uint GetProcessID { get; }
    }

    public enum DeviceAudioSessionState
    {
        ACTIVE,
        INACTIVE,
        EXPIRED,
    }
}
