/*
 * Shapes the native library's device list JSON: the list holds one entry per device, each with its
 * handle, its ids and a data record. Enum fields use JsonStringEnumConverter, so they are read and
 * written by member name, and a name that matches no member fails deserialization.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll.DataModel;

/// <summary>
/// The devices the native library enumerated.
/// </summary>
public class BusDeviceList
{
    /// <summary>
    /// Starts empty, so a reply without the list reads as no devices.
    /// </summary>
    public List<BusDevice> List { get; set; } = [];
}

public class BusDevice
{
    public int DeviceHandle { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string ParentDeviceId { get; set; } = string.Empty;
    public string? HandledBy { get; set; }
    /// <summary>
    /// Starts as an empty record, so a device sent without data reads with null texts and default
    /// enum values.
    /// </summary>
    public BusDeviceData Data { get; set; } = new();
}

/// <summary>
/// What the native library knows of a device. Ids are hex strings; enums are written by name.
/// </summary>
public record BusDeviceData
{
    public string? DeviceVendorId { get; init; }
    public string? DeviceProductId { get; init; }
    public string? DeviceName { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceState DeviceState { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceConnection Enumerator { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceDfuProtocol DfuProtocol { get; init; }
    public string? DeviceLib { get; init; }
    public string? Interface { get; init; }
    public string? SerialNumber { get; init; }
    public string? DeviceAddress { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceType DeviceType { get; init; }
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public bool HasChargeCase { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceEncryption DeviceEncryption { get; init; }
    /// <summary>
    /// Null unless the JSON carries it, like the additional headset state and every text field.
    /// </summary>
    public BusMultiComponentState? MultiComponentState { get; init; }
    public BusAdditionalHeadsetState? AdditionalHeadsetState { get; init; }
}

public record BusMultiComponentState
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceState LeftEarbud { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceState RightEarbud { get; init; }
}

public record BusAdditionalHeadsetState
{
    public string? HeadsetPid { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
}
