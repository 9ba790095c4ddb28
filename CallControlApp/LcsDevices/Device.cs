using LensControlService.Utilities;

namespace CallControl.LcsDevices
{
    /// <summary>
    /// One service device as the app matches it against audio endpoints. Path is the bus path the
    /// service keys calls by: the primary connection's, else the USB connection's.
    /// </summary>
    public record Device
    {
        public string Path { get; init; } = string.Empty;
        public string DeviceId { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string BluetoothAddress { get; init; } = string.Empty;
        public string SystemName { get; init; } = string.Empty;
        public DeviceState State { get; init; }
        public bool Attached { get; init; }

        public static Device From(DeviceData data) => new()
        {
            Path = string.IsNullOrEmpty(data.PrimaryConnectionBusDeviceId) ? data.UsbConnectionBusDeviceId : data.PrimaryConnectionBusDeviceId,
            DeviceId = data.DeviceId,
            SerialNumber = data.SerialNumber,
            BluetoothAddress = data.BluetoothAddress,
            SystemName = data.SystemName,
            State = data.State,
            Attached = data.Attached
        };
    }
}
