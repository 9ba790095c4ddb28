using System.Collections.Immutable;
using System.Text.Json.Serialization;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Utilities;

/// <summary>
/// What the service knows of a device, attached or historical; it is sent to clients and kept in
/// the devices database. Pid and Vid are hex strings.
/// </summary>
public record DeviceData
{
    public string DeviceId { get; set; } = string.Empty;
    public string ParentDeviceId { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string PrimaryConnectionBusDeviceId { get; set; } = string.Empty;
    public string UsbConnectionBusDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// The device's USB path, set when it is on USB whatever its primary connection.
    /// </summary>
    [JsonIgnore]
    public string PathUsb => UsbConnectionBusDeviceId;
    public string ProductName { get; set; } = string.Empty;
    public string ManufacturerName { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string TattooSerialNumber { get; set; } = string.Empty;
    public string DisplaySerialNumber { get; set; } = string.Empty;
    public string BuildCode { get; set; } = string.Empty;
    public FirmwareComponentsVersions FirmwareComponents { get; set; } = new();
    public string FirmwareVersion { get; set; } = string.Empty;
    public bool Attached { get; set; }
    public bool DfuMode { get; set; }
    public string BladerunnerDfuProtocolType { get; set; } = string.Empty;
    public DateTime LastAttachedUtc { get; set; }
    public DeviceState State { get; set; }
    public MultiComponentState? MultiComponentState { get; set; }
    public string LensProductId { get; set; } = string.Empty;
    public DeviceDfuProtocol DfuProtocol { get; set; }
    public string Address { get; set; } = string.Empty;
    public string DeviceConnectionTypeToHostPc { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public string LensDeviceId { get; set; } = string.Empty;
    public DeviceType DeviceType { get; set; }
    public string ProductQuickStartUrl { get; set; } = string.Empty;
    public string ProductUserGuideUrl { get; set; } = string.Empty;
    public ProductImages ProductImages { get; set; } = new();
    public bool IsAbleToBePrimaryForCallControl { get; set; }
    public PeerDevices? PeerDevices { get; set; }
    public bool IsConnectedDirectlyViaUsb { get; set; }
    public string ColorCode { get; set; } = string.Empty;
    public EarbudSide? PrimaryEarbudSide { get; set; }
    public HardwareModel HardwareModel { get; set; } = new();
    public string BluetoothAddress { get; set; } = string.Empty;
    public ImmutableList<ConnectionDetails> ConnectionDetails { get; set; } = [];
    public bool IsThirdPartyDevice { get; set; }
    public SupportData SupportData { get; set; } = new();
    public bool HasChargeCase { get; set; }
    public bool WasActiveBeforeDetach { get; set; }
    public DeviceEncryption DeviceEncryption { get; set; }
    public EarCushionType? EarCushionType { get; set; }
}

/// <summary>
/// The earbud and charge case that belong with a device.
/// </summary>
public record PeerDevices
{
    public PeerDeviceData? Earbud { get; init; }
    public PeerDeviceData? ChargeCase { get; init; }
    public EarbudSide? EarbudSide { get; init; }
}

public record PeerDeviceData
{
    public string GenesSerialNumber { get; init; } = string.Empty;
    public string TattooSerialNumber { get; init; } = string.Empty;
    public DeviceState DeviceState { get; set; }
}

/// <summary>
/// One connection of a device to this computer and the driver that handles it.
/// </summary>
public record ConnectionDetails
{
    public DeviceConnection Type { get; init; }
    public string HandledBy { get; init; } = string.Empty;
}

public enum DfuRunningState
{
    Idle,
    Dfu
}

/// <summary>
/// Drivers named in a connection's HandledBy.
/// </summary>
public static class HandledByDrivers
{
    public const string ThirdPartyCameraDriver = "ThirdPartyCameraDriver";
    public const string Unknown = "Unknown";
}
