/*
 * Declares the bus messages about devices: enumeration, attach and detach, settings reads and
 * writes, reboot, reset and removal, the device library log, firmware update progress, errors and
 * peripherals. Each is a data-only record, and a request and the result it leads to are separate
 * types that both carry the DeviceId. Collections default to empty lists, sets or arrays, and
 * strings to empty text. As a result an unset member is empty rather than null unless it is
 * declared nullable.
 */
using System.Collections.Immutable;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Events;

/// <summary>
/// The device library's version, once it is loaded.
/// </summary>
public record DeviceLibraryLoaded : LensClientApiMessage, IEvent
{
    public string Version { get; init; } = string.Empty;
}

/// <summary>
/// The attached and historical devices after enumeration or a removal.
/// </summary>
public record DevicesEnumerated : LensClientApiMessage, IEvent
{
    /// <summary>
    /// DevicesEnumerated, DeviceList and DeviceListCleaned carry the same immutable DeviceData
    /// list; of the three, DeviceList alone does not implement IEvent.
    /// </summary>
    public IImmutableList<DeviceData> DevicesProperties { get; init; } = ImmutableList<DeviceData>.Empty;
}

/// <summary>
/// A client asks for the device list; the service answers that client alone with DeviceList.
/// </summary>
public record GetDeviceList : LensClientApiMessage;

public record DeviceList : LensClientApiMessage
{
    public IImmutableList<DeviceData> DevicesProperties { get; init; } = ImmutableList<DeviceData>.Empty;
}

public record DeviceAttached : LensClientApiMessage, IEvent
{
    /// <summary>
    /// Attached, detached and updated each default Properties to a new DeviceData, so a handler
    /// reading it never meets null.
    /// </summary>
    public DeviceData Properties { get; init; } = new();
}

public record DeviceDetached : LensClientApiMessage, IEvent
{
    public DeviceData Properties { get; init; } = new();
}

public record DeviceUpdated : LensClientApiMessage, IEvent
{
    public DeviceData Properties { get; init; } = new();
}

public record DeviceUpdatedFromProductCatalog : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public DeviceData DeviceData { get; init; } = new();
}

public record DeviceSettingsMetadataRead : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Metadata arrives as a plain IEnumerable, while DeviceSettingsRead holds its settings in an
    /// immutable list.
    /// </summary>
    public IEnumerable<Setting> SettingsMetadata { get; init; } = [];
}

public record DeviceSettingsRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record DeviceSettingsRead : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    /// <summary>
    /// Identifies the device three ways: DeviceId, SerialNumber and LensDeviceId.
    /// </summary>
    public string LensDeviceId { get; init; } = string.Empty;
    public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
}

public record DeviceSettingValueRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
}

public record DeviceSettingValueRead : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public Setting Setting { get; init; } = new();
}

public record DeviceSettingUpdateRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    /// <summary>
    /// The new value can come as SettingValue or as SettingValueCompound. Both are nullable, and
    /// nothing in the record requires exactly one of them to be set.
    /// </summary>
    public object? SettingValue { get; init; }
    public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; init; }
    public bool AutoMode { get; init; }
}

public record DevicePasswordChangedReceived : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}

public record DeviceRebootRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record DeviceResetRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record DeviceLibraryLogRequested : LensClientApiMessage, IEvent;

public record DeviceLibraryLogRetrieved : LensClientApiMessage, IEvent
{
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// LogLevel is a plain int, and the record places no limit on its range.
    /// </summary>
    public int LogLevel { get; init; }
}

public record DeviceLibrarySetLogRequested : LensClientApiMessage, IEvent
{
    public string Path { get; init; } = string.Empty;
    public int LogLevel { get; init; }
}

public record DeviceListCleanupRequested : LensClientApiMessage, IEvent;

public record DeviceListCleaned : LensClientApiMessage, IEvent
{
    public IImmutableList<DeviceData> DevicesProperties { get; init; } = ImmutableList<DeviceData>.Empty;
}

public record DeviceRemovalRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record DeviceDeleted : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record HistoricalDeviceRemoved : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record SetPrimaryDeviceRequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record GetPrimaryDeviceRequested : LensClientApiMessage, IEvent;

/// <summary>
/// The setting statuses that apply to a device now, such as being locked during a call.
/// </summary>
public record DeviceStatusUpdate : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// A HashSet, so adding a status that is already present has no effect. The set stays mutable
    /// even though the property is init-only, and record equality compares it by reference.
    /// </summary>
    public HashSet<SettingStatus> Statuses { get; init; } = [];
}

public record InCallUpdated : IEvent
{
    public bool IsInCall { get; init; }
}

public record DeviceDFUStatusResponse : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string ReleaseNoteUrl { get; init; } = string.Empty;
    public ImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}

public record DfuStatusChanged : LensClientApiMessage, IEvent
{
    /// <summary>
    /// DfuRequestId is the same kind of Guid carried by PreparingForDfuFailed and
    /// DfuCancellationRequested, which lets reports about one update be grouped.
    /// </summary>
    public Guid DfuRequestId { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public string LensProductId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public string ArchiveFile { get; init; } = string.Empty;
    public string Progress { get; init; } = string.Empty;
    public DfuStatus ScheduleStatus { get; init; }
    /// <summary>
    /// The failure fields are nullable enums, so null means no failure of that kind was reported,
    /// which is distinct from the enum's first member.
    /// </summary>
    public DfuFailedToStartEvents? FailedToStartStatus { get; init; }
    public DfuFailedInProcessEvents? DfuFailedInProcessStatus { get; init; }
    public DownloadStatus DfuFileDownloadStatus { get; init; }
    /// <summary>
    /// Both download counters are nullable, so a report without download figures leaves them null
    /// rather than 0.
    /// </summary>
    public long? DfuFileDownloadProgressTotal { get; init; }
    public long? DfuFileDownloadProgressReceived { get; init; }
    public int ExecutorReturn { get; init; }
    /// <summary>
    /// Null when absent rather than an empty list, unlike the List members of the peripheral
    /// records.
    /// </summary>
    public List<string>? SteppedVersionsList { get; init; }
}

public record DeviceStuckInDfu : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record PreparingForDfuFailed : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public Guid DfuRequestId { get; init; }
}

/// <summary>
/// A firmware update to run; FirmwareUrl is filled in from the policy when the request has none.
/// </summary>
public record ScheduleDfuRequested : LensClientApiMessage, IEvent
{
    public Guid Id { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public DfuExecutionType DfuType { get; init; }
    public string FirmwareVersion { get; init; } = string.Empty;
    /// <summary>
    /// The only member with a set accessor, so it can be written after the request is built.
    /// </summary>
    public string FirmwareUrl { get; set; } = string.Empty;
    public string FirmwareId { get; init; } = string.Empty;
    public string FirmwareFile { get; init; } = string.Empty;
    public List<string>? SteppedVersionsList { get; init; }
    public bool IsTimeToExecuteDfu { get; init; }
    public bool PolicyRequested { get; init; }
    public bool RecheckEveryDay { get; init; }
    public bool SilentUpdate { get; init; }
    public string LanguageId { get; init; } = string.Empty;
}

public record AERSSettingsReceived : IEvent
{
    public string DevicePath { get; init; } = string.Empty;
    /// <summary>
    /// A mutable array that defaults to empty.
    /// </summary>
    public AERSEventSetting[] Settings { get; init; } = [];
}

public record MtrServiceRestartRequested : IEvent;

public record ErrorOccurred : LensClientApiMessage, IEvent
{
    public ErrorSource Source { get; init; }
    public ErrorCode Code { get; init; }
    public string Message { get; init; } = string.Empty;
}

public record DeviceAttachedPeripheralsChanged : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Mac { get; init; } = string.Empty;
    /// <summary>
    /// Both sides default to empty lists, so a change with nothing on one side carries an empty
    /// list there, not null.
    /// </summary>
    public List<DeviceAttachedPeripheral> NewDevices { get; init; } = [];
    public List<DeviceAttachedPeripheral> OldDevices { get; init; } = [];
}

/// <summary>
/// A peripheral attached to a device, as the device reports it.
/// </summary>
public record DeviceAttachedPeripheral
{
    public string Connection { get; init; } = string.Empty;
    public PeripheralDeviceInfo DeviceInfo { get; init; } = new();
    public string DeviceType { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}

/// <summary>
/// A peripheral of a room device, and the devices attached to it.
/// </summary>
public record PeripheralDeviceInfo
{
    public string MacAddress { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string SoftwareVersion { get; init; } = string.Empty;
    /// <summary>
    /// Nesting stops here: a peripheral lists the devices attached to it as
    /// PeripheralAttachedDevice, which has no list of its own.
    /// </summary>
    public List<PeripheralAttachedDevice> ConnectedDevices { get; init; } = [];
}

public record PeripheralAttachedDevice
{
    public string DeviceType { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string SoftwareVersion { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
}

/// <summary>
/// A peripheral's connection as the device library reports it, lower-cased.
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// Enum.Parse and TryParse match names case-sensitively by default, so lower-case text maps
    /// onto CONNECTED or DISCONNECTED only when ignoreCase is set.
    /// </summary>
    CONNECTED,
    DISCONNECTED
}
