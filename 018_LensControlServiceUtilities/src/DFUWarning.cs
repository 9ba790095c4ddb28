namespace LensControlService.Utilities;

/// <summary>
/// Why a device's firmware can't be updated now; the LockedBy values also lock its settings.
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
    LockedByWornState
}
