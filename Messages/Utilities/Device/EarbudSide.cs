/*
 * Left or right earbud, held nullable by DeviceData and PeerDevices.
 */
namespace LensControlService.Utilities.Device;

public enum EarbudSide
{
    Left,
    Right
}
