/*
 * Holds length limits for device name, device guid, error text and session id strings.
 */
namespace CallControl.Plugin.Zoom
{
    public class Max_ResponseData
    {
        public readonly int MAX_DEVICE_NAME_LEN = 100;
        public readonly int MAX_DEVICE_GUID_LEN = 100;
        public readonly int MAX_ERROR_INFO_LEN = 200;
        public readonly int MAX_SESSION_ID_LEN = 200;
    }
}
