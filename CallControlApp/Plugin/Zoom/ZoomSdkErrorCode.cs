namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// Result of the SDK calls that return no other value; any value but success is a failure.
    /// </summary>
    public enum ZoomSdkErrorCode
    {
        ZoomSdkErrorCode_Success = 0,
    }
}
