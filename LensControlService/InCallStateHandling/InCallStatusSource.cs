/*
 * Names the three sources whose in-call reports are combined into one flag.
 */
namespace LensControlService.InCallStateHandling
{
    public enum InCallStatusSource
    {
        Bluetooth,
        CallControl,
        RestOverHID
    }
}
