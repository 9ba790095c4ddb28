namespace LensControlService.Utilities;

/// <summary>
/// The state of a device, as the device library reports it and as the service keeps it.
/// </summary>
public enum DeviceState
{
    Present,
    Online = Present,
    DeviceStateOnline = Present,
    Normal = Present,
    Offline,
    Invalid,
    Dismissed,
    NotFound,
    Preparing,
    Dfu = Preparing,
    StuckInDfu,
    UskDfu = StuckInDfu,
    StuckInDfuLoop,
    Detaching,
    Historical,
    Removed,
    ConnectedBlocked,
    Updater,
    NotPresent,
    UpdatingDevice,
    UpdatingFirmware,
    BtDisabled,
    DeviceStateOff,
    DeviceStateUpgrading,
    DeviceStateUpdateAvailable,
    // The names that the cloud messaging (032) and the cloud's device state use.
    Connected = Present,
    Disconnected = Offline,
    NotAvailable = NotPresent,
    NOT_CONNECTED = Offline,
    NOT_UPDATING = Present
}

public enum DeviceType
{
    Unknown,
    Headset,
    HeadsetE100 = Headset,
    Headphones,
    Earbud,
    Earbuds,
    TrueWireless = Earbuds,
    Camera,
    ConferenceSpeaker,
    HID,
    Earpiece_V4w,
    Headset_V4w,
    SPOKES
}

/// <summary>
/// How a device is connected.
/// </summary>
public enum DeviceConnection
{
    Usb,
    USBC,
    Bluetooth,
    TC10,
    Network
}

/// <summary>
/// Which protocol updates a device's firmware.
/// </summary>
public enum DeviceDfuProtocol
{
    Unknown,
    Lens,
    UpdateLibrary,
    Events,
    Bluetooth,
    Recovery,
    SaharaBasedProtocol
}

public enum DeviceEncryption
{
    NotAvailable,
    Unencrypted,
    Encrypted
}

/// <summary>
/// Why a setting can't be changed now, or that it is tied to another setting.
/// </summary>
public enum SettingStatus
{
    Tied,
    WarningOnDialogBox,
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
