/*
 * Holds length limits for USB vendor and product id strings.
 */
namespace CallControl.Plugin.Zoom
{
    public class Max_RAudioData
    {
        public readonly int MAX_USB_VID_LEN = 100;
        public readonly int MAX_USB_PID_LEN = 100;
    }
}
