using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

namespace LensControlService.Devices.Device;

/// <summary>
/// Device.
/// </summary>
public interface IAttachedDevice : IDevice
{
    /// <summary>
    /// Event occurs when device has been updated.
    /// </summary>
    event Action<IAttachedDevice> Updated;

    /// <summary>
    /// Event occurs on "attach" action.
    /// </summary>
    event Action<IAttachedDevice> Activated;

    /// <summary>
    /// Event occurs when a device is removed from the system.
    /// </summary>
    event Action<IAttachedDevice> Detached;

    /// <summary>
    /// Event raised when setting has changed.
    /// </summary>
    event Action<IAttachedDevice, Setting> SettingChanged;

    /// <summary>
    /// Gets id of the device.
    /// </summary>
    string IntermittentDeviceId { get; }

    /// <summary>
    /// Gets the device Id for the connection over which the device connected.
    /// </summary>
    string? PrimaryConnectionBusDeviceId { get; }

    /// <summary>
    /// Gets the device Id for the USB connection over which the device is attached.
    /// </summary>
    string? UsbConnectionBusDeviceId { get; }

    /// <summary>
    /// Gets product PID.
    /// </summary>
    int Pid { get; }

    /// <summary>
    /// Gets product VID.
    /// </summary>
    int Vid { get; }

    /// <summary>
    /// Gets the device product name. Derived from device driver.
    /// </summary>
    string? ProductName { get; }

    /// <summary>
    /// Gets product images.
    /// </summary>
    ProductImages ProductImages { get; }

    /// <summary>
    /// Gets the device system name. Derived from device driver.
    /// </summary>
    string? SystemName { get; }

    /// <summary>
    /// Gets the device-to-PC connection type.
    /// </summary>
    string? DeviceConnectionTypeToHostPc { get; }

    /// <summary>
    /// Get the device manufacturer name.
    /// </summary>
    string? ManufacturerName { get; }

    /// <summary>
    /// Gets the device serial number.
    /// </summary>
    string? SerialNumber { get; }

    /// <summary>
    /// Gets the device tattoo serial number.
    /// </summary>
    string? TattooSerialNumber { get; }

    /// <summary>
    /// Gets the device build code. Build code is only provided by one specific device.
    /// </summary>
    string? BuildCode { get; }

    /// <summary>
    /// Gets the device version number. Version number is only provided by one specific device.
    /// </summary>
    string? VersionNumber { get; }

    /// <summary>
    /// Gets the device Bladerunner-supplied device address.
    /// </summary>
    string? BladeRunnerAddress { get; }

    /// <summary>
    /// Gets PC id.
    /// </summary>
    string? ParentDeviceId { get; }

    /// <summary>
    /// Gets the device components firmware version.
    /// </summary>
    FirmwareComponentsVersions? FirmwareComponentsVersions { get; }

    /// <summary>
    /// Gets the device firmware version.
    /// </summary>
    string FirmwareVersion { get; }

    /// <summary>
    /// Gets a value indicating whether this device can be primary for call control.
    /// </summary>
    bool IsAbleToBePrimaryForCallControl { get; }

    /// <summary>
    /// Gets a value indicating whether a language change is forbidden.
    /// </summary>
    bool IsLanguageChangeForbidden { get; }

    /// <summary>
    /// Gets the device state.
    /// </summary>
    DeviceState State { get; }

    /// <summary>
    /// Gets a value indicating whether the device is multi-connected.
    /// </summary>
    bool IsMultiConnected { get; }

    /// <summary>
    /// Gets the multi-component state.
    /// </summary>
    MultiComponentState? MultiComponentState { get; }

    /// <summary>
    /// Gets the DFU running state.
    /// </summary>
    DfuRunningState DfuRunningState { get; }

    /// <summary>
    /// Gets the Lens-synthesized unique product id.
    /// </summary>
    string? LensProductId { get; }

    /// <summary>
    /// Gets the DFU protocol.
    /// </summary>
    DeviceDfuProtocol DfuProtocol { get; }

    /// <summary>
    /// Gets the network address of the device, for network-attached devices.
    /// </summary>
    string? Address { get; }

    /// <summary>
    /// Gets the mac address of the device, for network-attached devices.
    /// </summary>
    string? MacAddress { get; }

    /// <summary>
    /// Gets the device type.
    /// </summary>
    DeviceType DeviceType { get; }

    /// <summary>
    /// Gets the device id.
    /// </summary>
    string? LensDeviceId { get; }

    /// <summary>
    /// Gets a value indicating whether the device connected.
    /// </summary>
    bool Active { get; }

    /// <summary>
    /// Gets a value indicating whether the device was active before the detach.
    /// </summary>
    bool WasActiveBeforeDetach { get; }

    /// <summary>
    /// Gets a value indicating whether device supports bulk settings reading.
    /// </summary>
    bool SupportsBulkSettingsReading { get; }

    /// <summary>
    /// Gets or sets a value indicating what the current earcup type is.
    /// Only for Calisto 9200/9200e.
    /// </summary>
    EarCushionType? EarCushionType { get; set; }

    /// <summary>
    /// Gets a value indicating whether the detaching of a device was blocked.
    /// </summary>
    /// <value>True when device detached operation was blocked, false otherwise.</value>
    /// <remarks>
    /// Associating an instance of <see cref="IAttachedDevice"/> to a cross-layer related service type is an anomaly.
    /// </remarks>
    bool DetachWasBlocked { get; }

    /// <summary>
    /// Marks the device as stuck in DFU.
    /// </summary>
    void StuckInDfu();

    /// <summary>
    /// Marks the device stuck in DFU as recovered to DFU.
    /// </summary>
    void StuckInDfuRecoveredToDfu();

    /// <summary>
    /// Reboots device.
    /// </summary>
    void Reboot();

    /// <summary>
    /// Resets device.
    /// </summary>
    void Reset();

    /// <summary>
    /// Gets all device settings.
    /// </summary>
    Task<List<Setting>> GetSettingsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets all device settings metadata.
    /// </summary>
    Task<List<Setting>> GetSettingsMetadataAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets a setting.
    /// </summary>
    /// <param name="name">Setting name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<Setting> GetSettingAsync(string name, CancellationToken cancellationToken);

    /// <summary>
    /// Sets a setting.
    /// </summary>
    /// <param name="name">Setting name.</param>
    /// <param name="value">Setting value.</param>
    /// <param name="valuesCompound">Setting compound property values.</param>
    /// <param name="autoMode">Auto mode.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SetSettingAsync(string name, object value, IEnumerable<BusListSettingsValueCompound> valuesCompound, bool autoMode, CancellationToken cancellationToken);

    /// <summary>
    /// Updates statuses for disabling settings.
    /// </summary>
    /// <param name="statuses">Statuses of disabling settings.</param>
    Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);

    /// <summary>
    /// Prepares device for guided DFU.
    /// </summary>
    void PrepareForDfu();

    /// <summary>
    /// Prepares device before DFU.
    /// </summary>
    void PrepareBeforeDfu();

    /// <summary>
    /// Releases device from DFU.
    /// </summary>
    void ReleaseFromDfu();

    /// <summary>
    /// Converts this attached device to historical one.
    /// </summary>
    /// <returns>Historical device.</returns>
    IDevice Historicize();

    /// <summary>
    /// Based on the device type, sets the device as the primary for call control.
    /// </summary>
    Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Releases resources held by the device.
    /// </summary>
    void Dispose();
}
