/*
 * Enumerates two kinds of in-call source: Bluetooth and call control.
 */
namespace LensControlService.InCallStateHandling
{
    public enum InCallSourceType
    {
        Bluetooth,
        CallControl
    }
}
