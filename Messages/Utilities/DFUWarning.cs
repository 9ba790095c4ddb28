namespace LensControlService.Utilities;

/// <summary>
/// Why a device's firmware can't be updated now, or what a client may offer; the LockedBy values
/// also lock its settings. Older and newer parts name some warnings differently; those names share
/// a value.
/// </summary>
public enum DFUWarning
{
    LockedByBatteryLevelTooLow,
    LockedByCallControl,
    LockedByCallWithEarbuds,
    LockedByCharging,
    LockedByDongleOutput,
    LockedByDownlink,
    LockedByFWUpgrade,
    LockedByInitialization,
    LockedByPendingSensorUpdate,
    LockedByProtocol,
    LockedBySettings,
    LockedByTouchControls,
    LockedByWornState,
    ShouldBeConnectedViaUSB,
    ConnectDeviceDirectlyViaUSB = ShouldBeConnectedViaUSB,
    MultipleDevices,
    UnableToDeterminePossibilityOfDevicesDfu = MultipleDevices,
    DeviceInCall,
    IsInCall = DeviceInCall,
    DeviceCallStatusUnknown,
    UnknownCallStatus = DeviceCallStatusUnknown,
    FailedToCheckIfInCall,
    InternalError = FailedToCheckIfInCall,
    DeviceNotSupportedByExecutors,
    DeviceNotSupportedByAnyExecutor = DeviceNotSupportedByExecutors,
    PostponedByUser,
    PostponePeriodActive = PostponedByUser,
    PostponableByUser,
    PostponeAllowed = PostponableByUser,
    NotAttached,
    DeviceNotAttached = NotAttached,
    OneEarbudNotOnline,
    EarbudsNotOnline = OneEarbudNotOnline,
    DFUInProgress,
    DfuInProgress = DFUInProgress,
    DeviceNotOnline,
    DeviceNotCompliantCanNotPerformDfu = DeviceNotOnline,
    CloudDisabled,
    CloudCommDisabled = CloudDisabled,
    SameVersion,
    DeviceAlreadyHasFirmwareVersionInstalled = SameVersion,
    TargetedVersionLower,
    DeviceHasNewerOrEqualFirmwareVersionInstalled = TargetedVersionLower,
    FirmwareNotAvailable,
    NewFirmwareUnavailable = FirmwareNotAvailable,
    Device_Does_Not_Have_Newest_FW,
    NewerFirmwareAvailable = Device_Does_Not_Have_Newest_FW,
    Device_Has_Insufficient_Battery_For_DFU,
    BatteryIsLow = Device_Has_Insufficient_Battery_For_DFU,
    Device_Not_Supported,
    DeviceUnsupported = Device_Not_Supported,
    Skipped_Device_Compare,
    DfuValidationError = Skipped_Device_Compare,
    Device_Has_New_FW_Notification_Limit,
    DFUPolicyExists = Device_Has_New_FW_Notification_Limit,
    Device_Has_Newest_FW,
    DFUDataBatteryMissing,
    DFUWarningAvailable,
    DFUWarningCanBePostponed,
    DFUWarningPolicy,
    DFUWarningPostponed,
    DFUTransferNotAllowedNewerFilesAvailable,
    DFUTransferNotAllowedFileAlreadyExistsOnDevice,
    DFUTransferNotAllowedSameFileAlreadyOnDevice
}

#if NET // IReadOnlySet is not in .NET Framework; only the service (net10.0) reads these.
/// <summary>
/// The warnings under which a firmware update must not start on its own.
/// </summary>
public static class DFUWarningUtilities
{
    public static readonly IReadOnlySet<DFUWarning> WarningsBlockingDFU = new HashSet<DFUWarning>
    {
        DFUWarning.ShouldBeConnectedViaUSB,
        DFUWarning.MultipleDevices,
        DFUWarning.DeviceInCall,
        DFUWarning.DeviceCallStatusUnknown,
        DFUWarning.FailedToCheckIfInCall,
        DFUWarning.DeviceNotSupportedByExecutors,
        DFUWarning.PostponedByUser,
        DFUWarning.NotAttached,
        DFUWarning.OneEarbudNotOnline,
        DFUWarning.DFUInProgress,
        DFUWarning.DeviceNotOnline,
        DFUWarning.Device_Has_Insufficient_Battery_For_DFU,
        DFUWarning.Device_Not_Supported
    };
}
#endif
