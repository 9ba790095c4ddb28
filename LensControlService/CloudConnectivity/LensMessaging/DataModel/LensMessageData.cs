/*
 * Shapes the data of messages for the cloud. These cover the reporting agent, device state
 * entities, network and primary device info, command replies, firmware update progress, and
 * setting properties with their constraints. Most are init-only records, while the two upload
 * records and the call connection record have settable properties. DeviceInfoStateEntityData's
 * constructor turns a service DeviceData into a cloud entity and names each connection's target
 * through a map of Lens device ids to device ids.
 */
using System.Collections.Concurrent;
using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A message for the cloud; Type is its event type, which the telemetry filters match.
/// </summary>
public interface ILensMessage
{
    string Type { get; }
}

/// <summary>
/// The application that reports for the devices.
/// </summary>
public record ProxyAgentData
{
    /// <summary>
    /// Inherited by DeviceInfoStateEntityData, PrimaryDeviceInfoData and InitData, so each of them
    /// can name the reporting application.
    /// </summary>
    public string? ProxyAgent { get; init; }
    public string? ProxyAgentVersion { get; init; }
    public string? ProxyAgentId { get; init; }
}

public record UploadDiagnosticsData
{
    /// <summary>
    /// Settable rather than init-only, so a reply can be filled in after it is created;
    /// UploadFileData is the same.
    /// </summary>
    public int StatusCode { get; set; }
    public string? Data { get; set; }
}

public record UploadFileData
{
    public int StatusCode { get; set; }
    public string? Data { get; set; }
}

public record Stats
{
    public string? Type { get; init; }
}

public record Connection
{
    public bool Connected { get; init; }
    public string? From { get; init; }
    public string? To { get; init; }
    public string? Protocol { get; init; }
    public string? TargetEntityType { get; init; }
    public string? Type { get; init; }
    public List<string> Via { get; init; } = [];
    public Stats? Stats { get; init; }
    public string? Mail { get; init; }
    public string? FullName { get; init; }
    public string? UserName { get; init; }
}

public record ComponentVersions
{
    public string? Base { get; init; }
    public string? Bluetooth { get; init; }
    public string? Headset { get; init; }
    public string? Pic { get; init; }
    public string? Tuning { get; init; }
    public string? Usb { get; init; }
}

public record DeviceSpecificInfo
{
    public string? BuildCode { get; init; }
    public ComponentVersions? ComponentVersions { get; init; }
    public string? GenesSerialNumber { get; init; }
    public string? TattooSerialNumber { get; init; }
    public string? HeadsetType { get; init; }
    public string? ModelId { get; init; }
    public string? Type { get; init; }
    public string? VersionHash { get; init; }
    public string? MacAddress { get; init; }
    public string? Ipv4Address { get; init; }
    public string? FormFactor { get; init; }

    public DeviceSpecificInfo()
    {
    }

    /// <summary>
    /// Copies each member. ComponentVersions is a reference, so the copy shares that object with
    /// other rather than cloning it.
    /// </summary>
    public DeviceSpecificInfo(DeviceSpecificInfo other)
    {
        BuildCode = other.BuildCode;
        ComponentVersions = other.ComponentVersions;
        GenesSerialNumber = other.GenesSerialNumber;
        TattooSerialNumber = other.TattooSerialNumber;
        HeadsetType = other.HeadsetType;
        ModelId = other.ModelId;
        Type = other.Type;
        VersionHash = other.VersionHash;
        MacAddress = other.MacAddress;
        Ipv4Address = other.Ipv4Address;
        FormFactor = other.FormFactor;
    }
}

/// <summary>
/// A device, application or host PC as the cloud's device state knows it.
/// </summary>
public record DeviceInfoStateEntityData : ProxyAgentData
{
    public string DeviceId { get; init; } = string.Empty;
    public string? VendorId { get; init; }
    public string? ProductId { get; init; }
    public string? ProductName { get; init; }
    public string? DeviceName { get; init; }
    public string? DeviceType { get; init; }
    public string? HardwareModel { get; init; }
    public string? Manufacturer { get; init; }
    public string? SoftwareVersion { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public string? UpdateVersion { get; init; }
    public DeviceState State { get; init; }
    public bool Connected { get; init; }
    public string? ConnectionTypeToHostPc { get; init; }
    public DeviceSpecificInfo? DeviceSpecificInfo { get; init; }
    public List<string> Capabilities { get; init; } = [];
    public List<Connection> Connections { get; init; } = [];
    public List<string> AdditionalViaDevices { get; init; } = [];

    public DeviceInfoStateEntityData()
    {
    }

    /// <summary>
    /// A device of the service, with its connections to the devices that handle it, named by
    /// their Lens device ids where these are known.
    /// </summary>
    public DeviceInfoStateEntityData(Utilities.DeviceData device, ConcurrentDictionary<string, string> lensDeviceIdToDeviceId)
    {
        // Computed once and used for State, Connected and every connection's Connected flag, so
        // all of them agree.
        bool connected = device.State == DeviceState.Connected;
        // Lower-cased to match the lower-cased To ids of connections; for example, "AB12" becomes
        // "ab12".
        DeviceId = device.LensDeviceId.ToLower();
        VendorId = device.Vid;
        ProductId = device.LensProductId;
        ProductName = device.ProductName;
        // Falls back to ProductName when SystemName is null or empty. With SystemName "" and
        // ProductName "Cam X", DeviceName is "Cam X".
        DeviceName = string.IsNullOrEmpty(device.SystemName) ? device.ProductName : device.SystemName;
        DeviceType = device.DeviceType.ToString();
        HardwareModel = string.Empty;
        Manufacturer = device.ManufacturerName;
        SoftwareVersion = device.FirmwareVersion;
        // A connected device is reported as NOT_UPDATING and any other device as NOT_CONNECTED; no
        // other DeviceState is chosen here.
        State = connected ? DeviceState.NOT_UPDATING : DeviceState.NOT_CONNECTED;
        Connected = connected;
        ConnectionTypeToHostPc = device.DeviceConnectionTypeToHostPc;
        // Component versions come from FirmwareComponents, GenesSerialNumber from SerialNumber and
        // ModelId from Pid. HeadsetType is fixed at "0", and Ipv4Address and FormFactor stay null.
        DeviceSpecificInfo = new DeviceSpecificInfo
        {
            BuildCode = device.BuildCode,
            ComponentVersions = new ComponentVersions
            {
                Base = device.FirmwareComponents.Base,
                Bluetooth = device.FirmwareComponents.Bluetooth,
                Headset = device.FirmwareComponents.Headset,
                Pic = device.FirmwareComponents.Pic,
                Tuning = device.FirmwareComponents.Tuning,
                Usb = device.FirmwareComponents.Usb
            },
            GenesSerialNumber = device.SerialNumber,
            TattooSerialNumber = device.TattooSerialNumber,
            HeadsetType = "0",
            ModelId = device.Pid,
            Type = string.Empty,
            VersionHash = string.Empty,
            MacAddress = device.MacAddress
        };
        // Only connections with a HandledBy value become entries. To is the map key whose value
        // equals HandledBy; if no key matches, FirstOrDefault yields a default pair with a null
        // Key, and ?? falls back to HandledBy. For example, with the map {"lens1": "dev9"} and
        // HandledBy "dev9", To is "lens1". The map is scanned once per connection, and when
        // several keys share a value, the first one enumerated wins.
        Connections = device.ConnectionDetails
            .Where(c => !string.IsNullOrEmpty(c.HandledBy))
            .Select(c => new Connection
            {
                Connected = connected,
                From = DeviceId,
                To = (lensDeviceIdToDeviceId.FirstOrDefault(m => m.Value == c.HandledBy).Key ?? c.HandledBy).ToLower(),
                Protocol = c.Type.ToString(),
                TargetEntityType = "device",
                Stats = new Stats { Type = c.Type.ToString() }
            })
            .ToList();
    }
}

public record DeviceInfoUpdateData : DeviceInfoStateEntityData
{
    /// <summary>
    /// The full device entity plus UpdateType, which is empty by default.
    /// </summary>
    public string UpdateType { get; init; } = string.Empty;
}

public record DeviceInfoStateData
{
    public List<DeviceInfoStateEntityData> Entities { get; init; } = [];
}

public record NetworkInfoData
{
    /// <summary>
    /// Declared as IEnumerable, so any sequence can be assigned. A lazy sequence runs only when it
    /// is enumerated, for example when serialized.
    /// </summary>
    public IEnumerable<NetworkInfoInterfaceData> Interfaces { get; init; } = [];
}

public record PrimaryDeviceInfoData : ProxyAgentData
{
    public string? HardwareRevision { get; init; }
    public string? ProductFamily { get; init; }
    public string? ProductId { get; init; }
    public string? HardwareModel { get; init; }
    public string? Manufacturer { get; init; }
    public string? MacAddress { get; init; }
    public string? OffsetGMT { get; init; }
    public string? SerialNumber { get; init; }
    public string? SoftwareRelease { get; init; }
    public string? SoftwareBuild { get; init; }
    public string? HostOS { get; init; }
    public string? HostOSVersion { get; init; }
    public string? HostOSBuild { get; init; }
    public string? HostHardware { get; init; }
    public string? HostName { get; init; }
}

public record InitData : ProxyAgentData
{
    public string? DeviceId { get; init; }
    public string? SoftwareBuild { get; init; }
    public string? SoftwareRelease { get; init; }
}

public record RebootResponsePayload
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public record ResetResponsePayload
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public record DfuStatusUpdateMessage
{
    public string? Pid { get; init; }
    public string? DeviceId { get; init; }
    public string? ArchiveFile { get; init; }
    public string? SubFile { get; init; }
    public string? FailureReason { get; init; }
    /// <summary>
    /// A string, like the other progress fields, not a number.
    /// </summary>
    public string? PercentageComplete { get; init; }
}

public record DeviceCallConnectionUpdateData
{
    public string CallStatus { get; set; } = string.Empty;
    public string? Source { get; set; }
}

/// <summary>
/// A setting's value as the cloud's entity properties carry it.
/// </summary>
public record PropertyData<T>
{
    /// <summary>
    /// T is string? in BaseStringProperty and bool? in BaseBoolProperty, so Value can be null even
    /// when Data is set.
    /// </summary>
    public T? Value { get; init; }
    public bool Mutable { get; init; }
    public bool Readable { get; init; }
    public ConstraintsData? Constraints { get; init; }
}

public record ConstraintsData
{
    public string[] Options { get; init; } = [];
}

public record BaseStringProperty
{
    public PropertyData<string?>? Data { get; init; }
}

public record BaseBoolProperty
{
    public PropertyData<bool?>? Data { get; init; }
}
