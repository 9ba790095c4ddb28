/*
 * Plain state for one device; every string property starts as an empty string rather than null.
 */
namespace ValviFen.Data
{
    public class Device
    {
        public bool Attached { get; set; }
        public string MacAddress { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string PairingType { get; set; } = string.Empty;
        public string PathToImage { get; set; } = string.Empty;
    }
}
