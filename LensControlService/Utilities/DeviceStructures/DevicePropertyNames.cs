/*
 * Collects fixed property name strings for device IP and MAC addresses and for the serial numbers
 * of a peer bud and a charge case, as public static fields.
 */
namespace LensControlService.Utilities.DeviceStructures;

public static class DevicePropertyNames
{
    public static string Ipv4AddrPropName = "IP Address";
    public static string MacAddressPropName = "MAC Address";
    public static string MainMacAddressName = "Device Info Main MAC Address";
    public static string BluetoothMacAddressName = "Device Info Bluetooth MAC Address";
    public static string PeerBedSerialNumberName = "Peer Bud Serial Number";
    public static string PeerBedTattooSerialNumberName = "Peer Bud Tattoo Serial Number";
    public static string ChargeCaseSerialNumberName = "Charge Case Serial Number";
}
