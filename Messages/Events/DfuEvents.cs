/*
 * Declares the bus messages for firmware and desktop-software updates. These cover client requests
 * and answers about available firmware, postponing, cancelling and replugging, the maintenance
 * window and silent-update switches, and application update checks and progress. They also cover
 * the records the service's parts exchange about battery, stepped upgrades, policies and
 * schedules. Each is a data-only record; strings default to empty text, and values that may be
 * absent are declared nullable.
 */
using System.Collections.Immutable;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.Events;

// Client requests about device firmware and their answers.

public record GetAvailableNewerDFURequest : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record PostponeDFURequested : LensClientApiMessage, IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record GetAvailableDeviceFirmwareRequested : LensClientApiMessage, IEvent
{
    /// <summary>
    /// The request and the response wrap their data in DeviceFirmwareRequest and
    /// AvailableDeviceFirmware instead of holding fields directly, and both default to new
    /// instances.
    /// </summary>
    public DeviceFirmwareRequest Request { get; init; } = new();
}

public record DeviceFirmwareRequest
{
    public string DeviceId { get; init; } = string.Empty;
}

public record GetAvailableDeviceFirmwareResponse : LensClientApiMessage, IEvent
{
    public AvailableDeviceFirmware Response { get; init; } = new();
}

public record DfuCancellationRequested : LensClientApiMessage, IEvent
{
    public Guid DfuRequestId { get; init; }
}

public record DeviceRequestedToBeReplugged : LensClientApiMessage, IEvent
{
    /// <summary>
    /// A Guid RequestId sits next to the DeviceId, so two replug requests for the same device
    /// remain distinct.
    /// </summary>
    public Guid RequestId { get; init; }
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary>
/// The maintenance window for automatic updates; it is stored, so it has a parameterless
/// constructor.
/// </summary>
public record DfuAutomaticUpdateSettingsChangeRequested : LensClientApiMessage, IEvent
{
    /// <summary>
    /// The window and interval are text; the record neither parses nor checks them, so a malformed
    /// time passes through unchanged.
    /// </summary>
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public string CheckInterval { get; init; } = string.Empty;
    public bool DisableMTRUpdate { get; init; }
}

public record DfuAutomaticUpdateSettingsChanged : LensClientApiMessage, IEvent
{
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public string CheckInterval { get; init; } = string.Empty;
    public bool DisableMTRUpdate { get; init; }
}

public record ApplicationSettingsUpdated : LensClientApiMessage, IEvent
{
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public string CheckInterval { get; init; } = string.Empty;
    public bool DisableSoftwareUpdate { get; init; }
    public int PostponeUpdateTimes { get; init; }
    /// <summary>
    /// The application's acoustic event reporting switch (004); null when an update does not carry it.
    /// </summary>
    public bool? ReportAcousticEvents { get; init; }
}

public record SilentUpdateModeChangeRequested : LensClientApiMessage, IEvent
{
    /// <summary>
    /// One request carries two switches, while SilentDfuModeChanged and
    /// SilentLensDesktopUpdateChanged each report a single switch.
    /// </summary>
    public bool SilentDevicesUpdate { get; init; }
    public bool SilentAppUpdate { get; init; }
}

public record SilentDfuModeChanged : LensClientApiMessage, IEvent
{
    public bool SilentDevicesUpdate { get; init; }
}

public record SilentLensDesktopUpdateChanged : LensClientApiMessage, IEvent
{
    public bool SilentLensDesktopSoftwareUpdate { get; init; }
}

// Desktop-app updates.

public record AvailableSoftwareUpdateCheckRequested : LensClientApiMessage, IEvent
{
    public string Component { get; init; } = string.Empty;
}

public record PostponeSoftwareUpdateRequested : LensClientApiMessage, IEvent
{
    public string Component { get; init; } = string.Empty;
}

public record SoftwareUpdateExecutionRequested : LensClientApiMessage, IEvent
{
    public string Component { get; init; } = string.Empty;
    public string TargetVersion { get; init; } = string.Empty;
}

public record NewestSoftwareVersionRetrieved : LensClientApiMessage, IEvent
{
    /// <summary>
    /// AvailableVersion is nullable while CurrentVersion defaults to empty text, so this record can
    /// carry no available version at all, as null.
    /// </summary>
    public string? AvailableVersion { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string Component { get; init; } = string.Empty;
    public ImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}

public record SoftwareUpdateExecutionStatusChanged : LensClientApiMessage, IEvent
{
    public string Component { get; init; } = string.Empty;
    public SoftwareUpdateStatus Status { get; init; }
    /// <summary>
    /// The error reason and the two download figures are nullable, so statuses with no error or no
    /// download can leave them null.
    /// </summary>
    public SoftwareUpdateErrorReason? SoftwareUpdateErrorReason { get; init; }
    public long? DownloadProgress { get; init; }
    public long? DownloadTotalSize { get; init; }
}

public record LensDesktopUpdateStatusEvent : LensClientApiMessage, IEvent
{
    public bool UpdateInProgress { get; init; }
    public string Version { get; init; } = string.Empty;
    public bool Success { get; init; }
}

// Between the service's parts.

public record DfuBatterySufficiencyChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool Sufficient { get; init; }
}

public record DfuStepSucceeded : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string CurrentVersion { get; init; } = string.Empty;
    public string TargetVersion { get; init; } = string.Empty;
    /// <summary>
    /// A bool here, while FirmwareUpdateRequestChanged carries IsExplicitTarget as a nullable
    /// string; converting between the two is left to the handler.
    /// </summary>
    public bool IsExplicitVersion { get; init; }
    public DeviceData DeviceData { get; init; } = new();
}

public record SteppedUpgradesTerminated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

public record FirmwareUpdateRequestChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string ArchiveUrl { get; init; } = string.Empty;
    public List<string>? SteppedVersionsList { get; init; }
    public string? IsExplicitTarget { get; init; }
}

/// <summary>
/// What a policy allows for a device or application; AllowUpdatePostponeTimes -1 means unlimited.
/// </summary>
public record PoliciesUpdatePostponeChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public string ApplicationDeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string ArchiveUrl { get; init; } = string.Empty;
    public string ReleaseNotesUrl { get; init; } = string.Empty;
    public int AllowUpdatePostponeTimes { get; init; }
    /// <summary>
    /// Three states: true, false, and null when unset.
    /// </summary>
    public bool? UseLatest { get; init; }
}

public record DeviceSoftwareSettingsUpdated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Text here but an int in PoliciesUpdatePostponeChanged, so moving the value between the two
    /// needs parsing, for example "-1" to -1.
    /// </summary>
    public string AllowUpdatePostponeTimes { get; init; } = string.Empty;
}

public record RemoveAllDfuScheduleRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool DfuDisabledForDevice { get; init; }
}

/// <summary>
/// A policy document from the cloud, as JSON.
/// </summary>
public record DevicePolicyUpdateReceived : IEvent
{
    public string Policy { get; init; } = string.Empty;
}

public record ApplicationDeviceRegistered : IEvent
{
    public string ApplicationId { get; init; } = string.Empty;
    public string Component { get; init; } = string.Empty;
}

public record DeviceCallConnectionStatusChanged : IEvent
{
    /// <summary>
    /// Holds only the source and status as free text, unlike CallConnectionProcessed, which adds
    /// the call's id, direction and line type.
    /// </summary>
    public string Source { get; init; } = string.Empty;
    public string CallStatus { get; init; } = string.Empty;
}
