/*
 * Models one physical device that can be reached over several bus connections at once, holding at
 * most one connection per type (Bluetooth, USB, IP or Auth) in Connections. The constructor
 * subscribes to attach, detach, update and system-event notifications and to setting changes. Each
 * handler first checks whether the notification belongs to this device, then adjusts connections,
 * state and identity and raises Updated, Activated, Detached or SettingChanged. Property and
 * setting reads go through PrimaryConnectionBusDeviceId, so the set of live connections decides
 * which bus path is queried. The DFU calls (PrepareBeforeDfu, PrepareForDfu, ReleaseFromDfu)
 * change DfuExecutorState and State, which in turn decide whether attach and detach notifications
 * are applied, suppressed or only partly applied. On activation a background task reads product
 * catalog data and resolves the firmware version, then raises Updated and publishes a catalog
 * update.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Devices.Configuration;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.DataModel;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices.Device;

/// <summary>
/// Instance state is changed from notification handlers and from background tasks started with
/// Task.Run. Only Connections is a concurrent collection; the other fields and properties are plain
/// members.
/// </summary>
internal sealed class AttachedDevice : IAttachedDevice
{
    /// <summary>
    /// Bus device ids that start with this prefix are keyed as Auth connections, but only when the
    /// connection is neither Bluetooth nor TC10.
    /// </summary>
    private const string AuthPathIdentifier = "AUTH";
    /// <summary>
    /// Positions inside the ValueCompound of the "Device Components Status" setting: charge case at
    /// 0, left earbud at 1, right earbud at 2.
    /// </summary>
    private const int LeftEarbudStateIndex = 1;
    private const int RightEarbudStateIndex = 2;
    private const int ChargeCaseStateIndex = 0;
    /// <summary>
    /// Names of the compound entries that GetEarbudPeerConnectionStatusValue looks for in the
    /// earbud peer connection status settings.
    /// </summary>
    private const string PrimaryDevicePropertyName = "Primary Device";
    private const string StatusPropertyName = "Status";
    /// <summary>
    /// GetLensProductId returns this value for any TC10 connection, whatever the Pid.
    /// </summary>
    private const string TC10DevicePid = "TC10";
    private const string DeviceComponentsStatusSettingName = "Device Components Status";
    private const string BladerunnerDfuProtocolTypeSettingName = "Bladerunner DFU Protocol Type";
    /// <summary>
    /// Only system events of this notification type are handled. Any other type aimed at this
    /// device makes OnDeviceSystemEvent throw.
    /// </summary>
    private const string PeripheralStatusChangeEventType = "device_status_change";

    /// <summary>
    /// Cancelled and disposed in Dispose. Its token is passed to the "Custom Name" read and to the
    /// cloud firmware matcher. The 5-second catalog timeout uses a separate local source.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new();
    /// <summary>
    /// When true, Dismissed devices still count as Active, and Update still runs its full property
    /// reads for them. The flag is also passed on to HistoricalDevice.
    /// </summary>
    private readonly bool includeAllDevices;
    /// <summary>
    /// In room context, OnUpdated runs the activation path (firmware setting write, Activated,
    /// catalog lookup) on every update while State is Dismissed.
    /// </summary>
    private readonly bool isRoom;
    /// <summary>
    /// Retry count and base delay for MAC address polling in InitializeMacAddressWithRetries. A
    /// count of zero or less disables polling.
    /// </summary>
    private readonly int lensDeviceIdRetryMax;
    private readonly int lensDeviceIdRetryInitialDelayMs;
    private readonly ILogger<AttachedDevice> logger;
    private readonly IDeviceEnumeration deviceEnumeration;
    private readonly IDeviceOperations deviceOperations;
    private readonly IDeviceEvents deviceEvents;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IHardwareProductDataProvider hardwareProductDataProvider;
    private readonly ISettingsProvider settingsProvider;
    private readonly ISubscription subscription;
    /// <summary>
    /// Prefix for log lines. It starts as IntermittentDeviceId, and Update switches it to DeviceId
    /// only while debug logging is enabled.
    /// </summary>
    private string logDeviceId = string.Empty;
    /// <summary>
    /// A non-empty value means the device sits behind a parent bus device, which makes
    /// IsConnectedDirectlyViaUsb false in Properties.
    /// </summary>
    private string parentBusDeviceId = string.Empty;
    /// <summary>
    /// Set by GetPeerDeviceData for headsets and earbuds that report a peer or charge-case serial.
    /// It is replaced through a with-expression when the earbud side is known. The charge-case
    /// serial feeds DeviceId generation.
    /// </summary>
    private PeerDevices peerDevices;
    /// <summary>
    /// Stays false until InitializeLensDeviceId runs. Until then GetLensDeviceId can return only
    /// provisioningDeviceId, so Update cannot derive an id from MAC or serial before the persistent
    /// identity step.
    /// </summary>
    private bool identityInitialized;
    /// <summary>
    /// Recomputed from the first entry of connectionDetails after each add or update of a
    /// connection.
    /// </summary>
    private bool isThirdPartyDevice;
    /// <summary>
    /// Immutable snapshot rebuilt from Connections on every add, update and remove. Properties
    /// exposes it without copying the dictionary.
    /// </summary>
    private ImmutableList<ConnectionDetails> connectionDetails = ImmutableList<ConnectionDetails>.Empty;
    private bool disposed;
    /// <summary>
    /// A random id per instance, used to tag log lines before a persistent DeviceId exists.
    /// </summary>
    public string IntermittentDeviceId { get; } = Guid.NewGuid().ToString();
    public string DeviceId { get; private set; } = string.Empty;
    /// <summary>
    /// Keyed by the connection type string from GetConectionTypeKey. A second notification of the
    /// same type replaces the earlier entry instead of adding one.
    /// </summary>
    private ConcurrentDictionary<string, Connection> Connections { get; } = new();
    public string ProductName { get; private set; } = string.Empty;
    public string ProductQuickStartUrl { get; private set; } = string.Empty;
    public string ProductUserGuideUrl { get; private set; } = string.Empty;
    public ProductImages ProductImages { get; private set; } = new();
    public string SystemName { get; private set; } = string.Empty;
    public SupportData SupportData { get; private set; } = new();
    public string Address { get; private set; } = string.Empty;
    public string ManufacturerName { get; private set; } = string.Empty;
    public string SerialNumber { get; private set; } = string.Empty;
    public string VersionNumber { get; private set; } = string.Empty;
    public string BladeRunnerAddress { get; private set; } = string.Empty;
    public string ParentDeviceId { get; private set; } = string.Empty;
    public DeviceType DeviceType { get; private set; } = DeviceType.Unknown;
    public string TattooSerialNumber { get; private set; } = string.Empty;
    /// <summary>
    /// Read only for headphones, headsets and earbuds (see SetColorCode), so it stays empty for
    /// other types.
    /// </summary>
    private string ColorCode { get; set; } = string.Empty;
    public string BuildCode { get; private set; } = string.Empty;
    public string FirmwareVersion { get; private set; } = string.Empty;
    public string LensProductId { get; private set; } = string.Empty;
    public string MacAddress { get; private set; } = string.Empty;
    public string LensDeviceId { get; private set; } = string.Empty;
    public HardwareModel HardwareModel { get; private set; } = new();
    public DeviceEncryption DeviceEncryption { get; private set; } = DeviceEncryption.NotAvailable;
    /// <summary>
    /// Read only in Attach, and only for one specific HandledBy value. When set, it takes
    /// precedence over MAC and serial in GetLensDeviceId.
    /// </summary>
    private string provisioningDeviceId = string.Empty;
    /// <summary>
    /// Update sets this to false when the notification comes from the "legacy32Lib" library.
    /// </summary>
    public bool SupportsBulkSettingsReading { get; private set; } = true;
    public AttachedDevice(
        ILoggerFactory loggerFactory,
        IDeviceEnumeration deviceEnumeration,
        IDeviceOperations deviceOperations,
        IDeviceEvents deviceEvents,
        IGraphQlQuery graphQlQuery,
        ISubscription subscription,
        ICertificatesUtilities certificateUtilties,
        IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
        IHardwareProductDataProvider hardwareProductDataProvider,
        IClientContextProvider clientContextProvider,
        IServiceProvider serviceProvider,
        DeviceType deviceType
    )
    {
        logger = loggerFactory.CreateLogger<AttachedDevice>();
        this.deviceEnumeration = deviceEnumeration;
        this.deviceOperations = deviceOperations;
        this.deviceEvents = deviceEvents;
        this.graphQlQuery = graphQlQuery;
        this.subscription = subscription;
        this.hardwareProductDataProvider = hardwareProductDataProvider;
        this.subscription = subscription;
        includeAllDevices = clientContextProvider.IncludeAllDevices;
        isRoom = clientContextProvider.IsRoom;
        lensDeviceIdRetryMax = lensDeviceIdOptions.Value.LensDeviceIdRetryMax;
        lensDeviceIdRetryInitialDelayMs = lensDeviceIdOptions.Value.LensDeviceIdRetryInitialDelayMs;
        logDeviceId = IntermittentDeviceId;
        DeviceType = deviceType;
        // The settings provider gets this instance and the same device services. Its
        // SettingChanged event is routed through OnSettingChanged.
        settingsProvider = new SettingsProvider(loggerFactory, this, deviceOperations, graphQlQuery, deviceEvents, subscription, certificateUtilties, serviceProvider, deviceType);

        // These handlers receive notifications for every device. They filter with
        // IsNotificationForThisDevice or IsEventForThisDevice, and Dispose removes all of them.
        deviceEnumeration.Attached += OnAttached;
        deviceEnumeration.Detached += OnDetached;
        deviceEvents.Updated += OnUpdated;
        deviceEvents.SystemEvent += OnDeviceSystemEvent;
        settingsProvider.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// True when two or more connection types are present, for example Bluetooth plus USB.
    /// </summary>
    public bool IsMultiConnected => Connections.Count > 1;
    public int Pid { get; private set; }
    public int Vid { get; private set; }
    public int HeadsetPid { get; private set; }
    /// <summary>
    /// Bluetooth is preferred. Otherwise the result is whichever key the dictionary enumerates
    /// first, and it is empty when there are no connections.
    /// </summary>
    public string DeviceConnectionTypeToHostPc
    {
        get
        {
            if (Connections.ContainsKey(DeviceConnectionType.Bluetooth))
            {
                return DeviceConnectionType.Bluetooth;
            }

            if (!Connections.IsEmpty)
            {
                var firstConnection = Connections.First();
                return firstConnection.Key;
            }

            return string.Empty;
        }
    }

    public DeviceDfuProtocol DfuProtocol { get; private set; }

    public string BladerunnerDfuProtocolType { get; private set; }
    /// <summary>
    /// Prefers the tattoo serial when it is non-blank. For example, tattoo "" and serial "X1" gives
    /// "X1".
    /// </summary>
    public string DisplaySerialNumber => !string.IsNullOrWhiteSpace(TattooSerialNumber) ? TattooSerialNumber : SerialNumber;

    public bool IsAbleToBePrimaryForCallControl { get; private set; }

    public bool IsLanguageChangeForbidden { get; private set; }
    public bool HasChargeCase { get; private set; }

    public DfuRunningState DfuExecutorState { get; private set; }

    /// <summary>
    /// Same value as DfuExecutorState, under the name that the attach and detach handlers use.
    /// </summary>
    public DfuRunningState DfuRunningState => DfuExecutorState;
    public bool DetachWasBlocked { get; private set; }
    /// <summary>
    /// Each access reads the components property from the device through the primary connection. A
    /// failed read yields an empty string for the parser.
    /// </summary>
    public FirmwareComponentsVersions FirmwareComponentsVersions => FirmwareComponentsVersionsParsers.FromDeviceJson(LoadTextProperty(DeviceProperty.FirmwareVersionsComponents));
    public List<DeviceComponentInput> FirmwareComponentsForMatching => FirmwareComponentsVersionsParsers.ConvertDeviceJsonToFirmwareQueryInput(LoadTextProperty(DeviceProperty.FirmwareVersionsComponents));
    /// <summary>
    /// Builds a new snapshot on every access, re-reading firmware components from the device and
    /// stamping LastAttachedUtc with the current time. IsConnectedDirectlyViaUsb requires a USB
    /// connection, no other connection and no parent bus id.
    /// </summary>
    public DeviceData Properties
    {
        get
        {
            // The Bluetooth address is taken from the Bluetooth connection entry when one exists,
            // not from the device-level Address.
            _ = Connections.TryGetValue(DeviceConnectionType.Bluetooth, out Connection? bluetoothConnection);

            return new DeviceData
            {
                DeviceId = DeviceId,
                ParentDeviceId = ParentDeviceId,
                Pid = Pid.ToHexString(),
                Vid = Vid.ToHexString(),
                PrimaryConnectionBusDeviceId = PrimaryConnectionBusDeviceId,
                ProductName = ProductName,
                ManufacturerName = ManufacturerName,
                SerialNumber = SerialNumber,
                TattooSerialNumber = TattooSerialNumber,
                DisplaySerialNumber = DisplaySerialNumber,
                BuildCode = BuildCode,
                FirmwareComponents = FirmwareComponentsVersions,
                FirmwareVersion = FirmwareVersion,
                Attached = true,
                DfuMode = DfuExecutorState == DfuRunningState.Dfu,
                BladerunnerDfuProtocolType = BladerunnerDfuProtocolType ?? string.Empty,
                LastAttachedUtc = DateTime.UtcNow,
                State = State,
                MultiComponentState = MultiComponentState,
                LensProductId = LensProductId,
                DfuProtocol = DfuProtocol,
                Address = Address,
                DeviceConnectionTypeToHostPc = DeviceConnectionTypeToHostPc,
                MacAddress = MacAddress,
                SystemName = SystemName,
                LensDeviceId = LensDeviceId,
                DeviceType = DeviceType,
                ProductQuickStartUrl = ProductQuickStartUrl,
                ProductUserGuideUrl = ProductUserGuideUrl,
                ProductImages = ProductImages,
                IsAbleToBePrimaryForCallControl = IsAbleToBePrimaryForCallControl,
                UsbConnectionBusDeviceId = UsbConnectionBusDeviceId,
                PeerDevices = peerDevices,
                IsConnectedDirectlyViaUsb = Connections.ContainsKey(DeviceConnectionType.USB) && !IsMultiConnected && string.IsNullOrEmpty(parentBusDeviceId),
                ColorCode = ColorCode,
                PrimaryEarbudSide = PrimaryEarbudSide,
                HardwareModel = HardwareModel,
                BluetoothAddress = bluetoothConnection != null ? bluetoothConnection.Address : string.Empty,
                ConnectionDetails = connectionDetails,
                IsThirdPartyDevice = isThirdPartyDevice,
                SupportData = SupportData,
                HasChargeCase = HasChargeCase,
                WasActiveBeforeDetach = WasActiveBeforeDetach,
                DeviceEncryption = DeviceEncryption,
                EarCushionType = EarCushionType
            };
        }
    }

    /// <summary>
    /// Example: State Dismissed with includeAllDevices false is inactive. The same state with
    /// includeAllDevices true is active, provided DeviceId is not blank.
    /// </summary>
    public bool Active =>
        State != DeviceState.Invalid
        && (includeAllDevices || State != DeviceState.Dismissed)
        && State != DeviceState.NotFound
        && !string.IsNullOrWhiteSpace(DeviceId);

    /// <summary>
    /// Passes true for the provider's flag, while GetSettingsMetadataAsync passes false. Both
    /// target the current primary connection.
    /// </summary>
    public async Task<List<Setting>> GetSettingsAsync(CancellationToken cancellationToken)
    {
        return await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId, true, cancellationToken);
    }

    public async Task<List<Setting>> GetSettingsMetadataAsync(CancellationToken cancellationToken)
    {
        return await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId, false, cancellationToken);
    }

    public async Task<Setting> GetSettingAsync(string name, CancellationToken cancellationToken)
    {
        return await settingsProvider.GetSettingAsync(PrimaryConnectionBusDeviceId, name, cancellationToken);
    }

    /// <summary>
    /// The write goes to whichever connection is primary at call time, so it follows a switch from
    /// USB to Bluetooth.
    /// </summary>
    public async Task SetSettingAsync(string name, object? value, IEnumerable<BusListSettingsValueCompound>? valuesCompound, bool autoMode, CancellationToken cancellationToken)
    {
        await settingsProvider.SetSettingAsync(new DeviceSettingRequestData
        {
            DeviceType = DeviceType,
            Path = PrimaryConnectionBusDeviceId,
            SettingName = name,
            SettingValue = value,
            AutoMode = autoMode,
            SettingValueCompound = valuesCompound
        }, cancellationToken);
    }

    /// <summary>
    /// Publicly settable. Internally it changes from notifications on the primary connection and
    /// from the DFU methods.
    /// </summary>
    public DeviceState State { get; set; }
    public MultiComponentState MultiComponentState { get; private set; }
    /// <summary>
    /// Recorded as the value of Active in OnAttached and at the end of Update, before a later
    /// detach can change State.
    /// </summary>
    public bool WasActiveBeforeDetach { get; private set; }
    public event Action<IAttachedDevice>? Updated;
    public event Action<IAttachedDevice>? Activated;
    public event Action<IAttachedDevice>? Detached;
    public event Action<IAttachedDevice, Setting>? SettingChanged;
    public EarbudSide? PrimaryEarbudSide { get; private set; }
    public EarCushionType? EarCushionType { get; set; }

    /// <summary>
    /// Priority is Bluetooth, then USB, then any remaining entry, then empty. Attaching a Bluetooth
    /// link therefore redirects all later property and setting reads to it.
    /// </summary>
    public string PrimaryConnectionBusDeviceId
    {
        get
        {
            if (Connections.TryGetValue(DeviceConnectionType.Bluetooth, out Connection? bluetoothConnection))
            {
                return bluetoothConnection.BusDeviceId;
            }

            if (Connections.TryGetValue(DeviceConnectionType.USB, out Connection? usbConnection))
            {
                return usbConnection.BusDeviceId;
            }

            if (!Connections.IsEmpty)
            {
                var firstConnection = Connections.First();
                return firstConnection.Value.BusDeviceId;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Empty when no USB connection is present, even if other connection types exist.
    /// </summary>
    public string UsbConnectionBusDeviceId =>
        Connections.TryGetValue(DeviceConnectionType.USB, out Connection? usbConnection)
            ? usbConnection.BusDeviceId
            : string.Empty;

    /// <summary>
    /// Used when a device re-attaches over the UpdateLibrary DFU protocol. State is taken only if
    /// the notification is for the primary connection. OnAttached calls this only inside its
    /// UpdateLibrary branch, where the flag is true, so Pid keeps its earlier value there.
    /// </summary>
    private void Adjust(DeviceNotificationData data, bool ignorePidUpdate)
    {
        AddConnection(data);

        if (PrimaryConnectionBusDeviceId == data.BusDeviceId)
        {
            State = data.State;
        }

        Address = data.Address;
        DfuProtocol = data.DfuProtocol;
        parentBusDeviceId = data.ParentBusDeviceId;
        ProductName = data.Name;
        SystemName = data.Name;
        IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;

        if (ignorePidUpdate == false)
        {
            AdjustPidForDfu(data);
        }
    }

    /// <summary>
    /// Applies the notification state. If earbud component state exists, both sides are reset to
    /// Offline and the peer earbud mirrors that. An UpdateLibrary detach resets DfuProtocol to
    /// Unknown, so the next attach sets it again.
    /// </summary>
    private void Detach(DeviceNotificationData data)
    {
        State = data.State;

        // On disconnect reset all state to "Offline" on the UI
        if (MultiComponentState != null)
        {
            MultiComponentState = new MultiComponentState
            {
                LeftEarbud = DeviceState.Offline,
                RightEarbud = DeviceState.Offline
            };

            UpdatePeerDeviceState();
        }

        if (data.DfuProtocol == DeviceDfuProtocol.UpdateLibrary)
        {
            DfuProtocol = DeviceDfuProtocol.Unknown;
        }
    }

    /// <summary>
    /// Moves StuckInDfu to StuckInDfuLoop. Any other state is left unchanged.
    /// </summary>
    public void StuckInDfu()
    {
        if (State == DeviceState.StuckInDfu)
        {
            State = DeviceState.StuckInDfuLoop;
        }
    }

    /// <summary>
    /// The reverse of StuckInDfu, and again it acts only from StuckInDfuLoop.
    /// </summary>
    public void StuckInDfuRecoveredToDfu()
    {
        if (State == DeviceState.StuckInDfuLoop)
        {
            State = DeviceState.StuckInDfu;
        }
    }

    public void Reboot()
    {
        deviceOperations.Reboot(PrimaryConnectionBusDeviceId);
    }

    public void Reset()
    {
        deviceOperations.Reset(PrimaryConnectionBusDeviceId);
    }

    /// <summary>
    /// DfuExecutorState is set first so that the attach and detach handlers start treating the
    /// device as being in DFU. Non-Lens protocols are only marked StuckInDfu. Lens devices ask each
    /// connection to enter DFU, and a failure sets State back to Present and rethrows.
    /// </summary>
    public void PrepareForDfu()
    {
        DfuExecutorState = DfuRunningState.Dfu;

        // Already marked as in DFU, so no connection is asked again.
        if (State == DeviceState.StuckInDfu)
        {
            return;
        }

        if (DfuProtocol != DeviceDfuProtocol.Lens)
        {
            State = DeviceState.StuckInDfu;
            return;
        }                
        try
        {
            foreach (var connection in Connections)
            {
                deviceOperations.PrepareForDfu(connection.Value.BusDeviceId);
            }

        }
        catch
        {
            State = DeviceState.Present;
            throw;
        }
    }

    /// <summary>
    /// Called before PrepareForDfu. It only sets State and does not touch DfuExecutorState.
    /// </summary>
    public void PrepareBeforeDfu()
    {
        State = DeviceState.Preparing;
    }

    /// <summary>
    /// Always returns the executor to Idle, but changes State only from StuckInDfu. Lens devices go
    /// Offline when multi-connected and then each connection is released. UpdateLibrary devices
    /// move to StuckInDfuLoop, and all other protocols go back to Present.
    /// </summary>
    public void ReleaseFromDfu()
    {
        DfuExecutorState = DfuRunningState.Idle;

        if (State != DeviceState.StuckInDfu)
        {
            return;
        }

        if (DfuProtocol == DeviceDfuProtocol.Lens)
        {
            if (IsMultiConnected)
            {
                State = DeviceState.Offline;
            }

            foreach (var connection in Connections)
            {
                deviceOperations.ReleaseFromDfu(connection.Value.BusDeviceId);
            }
        }
        else if (DfuProtocol == DeviceDfuProtocol.UpdateLibrary)
        {
            State = DeviceState.StuckInDfuLoop;
        }
        else
        {
            State = DeviceState.Present;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposed flag makes repeat calls do nothing, so the token source is not cancelled twice
    /// and handlers are not removed twice.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            // Cancelling first stops pending "Custom Name" reads and firmware matching that use
            // this token, before the source is disposed.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            deviceEnumeration.Attached -= OnAttached;
            deviceEnumeration.Detached -= OnDetached;
            deviceEvents.Updated -= OnUpdated;
            deviceEvents.SystemEvent -= OnDeviceSystemEvent;
            settingsProvider.SettingChanged -= OnSettingChanged;
            settingsProvider.Dispose();
        }

        disposed = true;
    }

    /// <summary>
    /// Wraps a fresh Properties snapshot, so the historical copy keeps the values current at this
    /// moment.
    /// </summary>
    public IDevice Historicize()
    {
        return new HistoricalDevice(Properties, includeAllDevices);
    }

    /// <summary>
    /// With no history, the MAC address is polled (possibly in the background) before LensDeviceId
    /// is derived. With history, a stored LensDeviceId wins over a stored MacAddress. Either way
    /// InitializeLensDeviceId runs, and it keeps any id already set.
    /// </summary>
    public void InitializePersistentIdentity(IDevice historicalDevice, DeviceConnection connection)
    {
        if (historicalDevice?.Properties is null)
        {
            InitializeMacAddressWithRetries(connection);
            return;
        }

        // When both are stored, only LensDeviceId is copied and MacAddress is left as read from
        // the device.
        if(!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.LensDeviceId))
        {
            LensDeviceId = historicalDevice.Properties.LensDeviceId;
        }

        else if(!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.MacAddress))
        {
            MacAddress = historicalDevice.Properties.MacAddress;
        }

        InitializeLensDeviceId();
    }

    public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
    {
        await settingsProvider.UpdateStatusesForDisablingSettingsAsync(statuses);
    }

    /// <summary>
    /// Matches only on the primary connection's bus id, so an event arriving on a secondary
    /// connection is ignored.
    /// </summary>
    private bool IsEventForThisDevice(DeviceSystemEventNotification systemEvent)
    {
        return !string.IsNullOrWhiteSpace(PrimaryConnectionBusDeviceId) &&
               !string.IsNullOrWhiteSpace(systemEvent.DeviceId) &&
               PrimaryConnectionBusDeviceId == systemEvent.DeviceId;
    }

    /// <summary>
    /// Tries, in order: an exact bus id match on any connection; the DFU PID-offset rules for
    /// UpdateLibrary notifications; Pid plus serial when both serials exist; otherwise Pid plus a
    /// non-blank address. Example: stored Pid 16 and an UpdateLibrary notice with Pid 17 and the
    /// same Address matches through the first DFU rule.
    /// </summary>
    private bool IsNotificationForThisDevice(DeviceNotificationData data)
    {
        if (Connections.Values.Any(c => c.BusDeviceId == data.BusDeviceId))
        {
            return true;
        }

        if (data.DfuProtocol == DeviceDfuProtocol.UpdateLibrary)
        {
            // Consider it a match if the PID is one lower or higher (because it's in DFU mode now)
            // and if either of the Address or the SerialNumber matches (SerialNumber is optional but preferred)

            return (Pid == data.Pid - 1 && Address == data.Address)
                   || (Pid == data.Pid - 1 && SerialNumber == data.SerialNumber)
                   || (Pid == data.Pid + 1 && SerialNumber == data.SerialNumber && Address == data.Address);
        }

        // When both sides have a serial, the address is ignored and a serial mismatch alone
        // rejects the notification.
        if (!string.IsNullOrWhiteSpace(SerialNumber) && !string.IsNullOrWhiteSpace(data.SerialNumber))
        {
            return Pid == data.Pid && SerialNumber == data.SerialNumber;
        }

        return !string.IsNullOrWhiteSpace(Address) && !string.IsNullOrWhiteSpace(data.Address)
               && Pid == data.Pid && Address == data.Address;
    }

    /// <summary>
    /// Fire-and-forget. It is skipped when LensProductId is blank or Pid is zero. The catalog
    /// lookup, the "Custom Name" read and firmware verification run concurrently. If any of them
    /// faults, WhenAll rethrows and the rest is skipped, but the finally block still disposes the
    /// local token source.
    /// </summary>
    private void UpdateDeviceDetailsFromProductCatalog()
    {
        _ = Task.Run(async () =>
        {
            var cancellation = new CancellationTokenSource();

            try
            {
                if (string.IsNullOrWhiteSpace(LensProductId) || Pid == 0)
                {
                    return;
                }

                // This timeout bounds only the catalog lookup. The other two tasks use the
                // instance token or no token.
                cancellation.CancelAfter(TimeSpan.FromSeconds(5));

                Task<HardwareProductData?> getDeviceCatalogDataTask = hardwareProductDataProvider.GetDataAsync(
                    LensProductId,
                    cancellation.Token);

                Task<string> getSettingValueTask = GetSettingValueAsStringAsync("Custom Name", cancellationTokenSource.Token);

                Task verifyFirmwareVersionTask = VerifyFirmwareVersionAsync();

                await Task.WhenAll(getDeviceCatalogDataTask, getSettingValueTask, verifyFirmwareVersionTask);

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Adjusted firmware version to {FirmwareVersion}",logDeviceId, FirmwareVersion);
                }

                string name = getSettingValueTask.Result;

                bool hasCustomName = !string.IsNullOrEmpty(name);

                // Conference speakers are treated as having a custom name, so the catalog product
                // name never replaces their name.
                bool shouldUpdateDeviceOnCustomName = hasCustomName || DeviceType == DeviceType.ConferenceSpeaker;

                if (hasCustomName)
                {
                    // Strips NUL padding that the device may return around the custom name.
                    ProductName = name.Trim('\0');
                }

                HardwareProductData? deviceCatalogData = getDeviceCatalogDataTask.Result;

                // Without catalog data, the device still raises Updated when a name was applied or
                // firmware verification finished, and the catalog fields keep their earlier
                // values.
                if (deviceCatalogData is null)
                {
                    if (shouldUpdateDeviceOnCustomName || verifyFirmwareVersionTask.IsCompletedSuccessfully)
                    {
                        Updated?.Invoke(this);
                    }

                    return;
                }

                if (!shouldUpdateDeviceOnCustomName)
                {
                    ProductName = deviceCatalogData.ProductName;
                }

                ProductQuickStartUrl = deviceCatalogData.QuickStartUrl ?? string.Empty;
                ProductUserGuideUrl = deviceCatalogData.UserGuideUrl ?? string.Empty;
                ProductImages = deviceCatalogData.ProductImages;
                HardwareModel = deviceCatalogData.HardwareModel;
                SupportData = deviceCatalogData.SupportData;

                // SystemName falls back to ProductName only when nothing else has set it.
                if (string.IsNullOrEmpty(SystemName))
                {
                    SystemName = ProductName;
                }

                Updated?.Invoke(this);

                // Published after Updated and carrying a new Properties snapshot, so subscribers
                // see the catalog fields and the resolved firmware version.
                subscription.Publish(new DeviceUpdatedFromProductCatalog
                {
                    DeviceId = DeviceId,
                    FirmwareVersion = FirmwareVersion,
                    Pid = LensProductId,
                    DeviceData = Properties
                });
            }
            finally
            {
                cancellation.Dispose();
            }
        });
    }

    /// <summary>
    /// The order matters. The connection is added first so property reads have a bus path. Update
    /// then computes DeviceId, which is the key used to look up the historical device. Only an
    /// Active device writes the firmware version setting, blocking until it completes, before
    /// Activated is raised and the catalog lookup starts.
    /// </summary>
    public void Attach(DeviceNotificationData data, IReadOnlyDictionary<string, IDevice>? idToHistoricalDevice = null)
    {
        AddConnection(data);
        parentBusDeviceId = data.ParentBusDeviceId;
        Address = data.Address;
        HeadsetPid = data.HeadsetPid;
        IsLanguageChangeForbidden = data.IsLanguageChangeForbidden;
        HasChargeCase = data.HasChargeCase;
        DeviceEncryption = data.DeviceEncryption;

        // Falls back to the HID device name read from the device when the notification carries no
        // name.
        string name = string.IsNullOrWhiteSpace(data.Name) ? LoadTextProperty(DeviceProperty.HidDeviceName) ?? string.Empty : data.Name;
        ProductName = name;
        SystemName = ProductName;
        // The provisioning id is read only when the notification's HandledBy has this specific
        // value. Other handlers leave it empty.
        provisioningDeviceId = data.HandledBy == "HPDocks" ? GetSettingValueAsString("Provisioning Device Id") : string.Empty;
        Update(data);
        
        // DeviceId was just produced by Update. If it is empty or unknown, the lookup yields null
        // and the MAC polling path runs.
        InitializePersistentIdentity(idToHistoricalDevice?.GetValueOrDefault(DeviceId), data.Connection);

        if (Active)
        {
            // Blocks the attach thread until the setting write finishes, so the provider knows the
            // firmware version before Activated fires.
            settingsProvider.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = data.BusDeviceId,
                SettingName = "Firmware Version",
                SettingValue = FirmwareVersion
            }, CancellationToken.None).Wait();
            Activated?.Invoke(this);
            UpdateDeviceDetailsFromProductCatalog();
        }
    }

    private void OnDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        // Events for other devices return quietly. Only events for this device can reach the throw
        // below.
        if (!IsEventForThisDevice(deviceStatusChangeEvent))
        {
            return;
        }

        if (deviceStatusChangeEvent?.Notification?.Type == PeripheralStatusChangeEventType)
        {
            OnPeripheralStatusChangeEvent(deviceStatusChangeEvent);
        }
        else
        {
            throw new Exception($"Received unrecognized SystemEvent notification of type: {deviceStatusChangeEvent?.Notification?.Type}.");
        }

    }

    /// <summary>
    /// Missing event data or JSON that deserializes to null is dropped without publishing.
    /// LensDeviceId is sent as both DeviceId and Mac.
    /// </summary>
    private void OnPeripheralStatusChangeEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        JsonDocument? eventData = deviceStatusChangeEvent?.Notification?.Event?.EventData;
        if (eventData is null)
        {
            return;
        }

        var deviceAttachedPeripheralsData = JsonSerializer.Deserialize<DeviceAttachedPeripheral>(eventData);
        if (deviceAttachedPeripheralsData == null)
        {
            return;
        }

        var deviceAttachedPeripheralsChanged = new DeviceAttachedPeripheralsChanged
        {
            DeviceId = LensDeviceId,
            Mac = LensDeviceId,
            NewDevices = [deviceAttachedPeripheralsData]
        };

        subscription.Publish(deviceAttachedPeripheralsChanged);
    }


    /// <summary>
    /// Returns false only when the notification belongs to another device. True means the
    /// notification was taken, including the DFU cases where nothing further is done.
    /// </summary>
    private bool OnAttached(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return false;
        }

        // An UpdateLibrary re-attach means a device that was away for DFU has come back. It clears
        // DetachWasBlocked and applies the notification; while DFU is still running it stops there
        // and raises nothing.
        if (data.DfuProtocol == DeviceDfuProtocol.UpdateLibrary)
        {
            DetachWasBlocked = false;
            Adjust(data, data.DfuProtocol == DeviceDfuProtocol.UpdateLibrary);

            if (DfuRunningState == DfuRunningState.Dfu)
            {
                return true;
            }
        }
        else
        {
            // For Lens DFU the attach is ignored completely while the executor is running, so
            // connections are not changed mid-update.
            if (DfuProtocol == DeviceDfuProtocol.Lens && DfuRunningState == DfuRunningState.Dfu)
            {
                return true;
            }
        }

        // Repeats the add when Adjust already ran. Because entries are keyed by type, this only
        // replaces the same entry.
        AddConnection(data);

        WasActiveBeforeDetach = Active;

        if (Active)
        {
            Updated?.Invoke(this);
        }

        return true;
    }

    /// <summary>
    /// Lens devices ignore detaches of connections they do not hold. Outside DFU, only the matching
    /// connection is removed, and the device detaches fully only when none remain and it is not
    /// StuckInDfu. During Events-protocol DFU the detach is recorded but the device stays visible.
    /// </summary>
    private bool OnDetached(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return false;
        }

        if (DfuProtocol == DeviceDfuProtocol.Lens && !Connections.Values.Any(c => c.BusDeviceId == data.BusDeviceId))
        {
            return true;
        }

        if ( DfuRunningState != DfuRunningState.Dfu)
        {
            _ = PrimaryConnectionBusDeviceId;
            RemoveConnection(data);

            // A StuckInDfu device keeps its state and raises no event, so it stays listed after a
            // connection drop.
            if (State == DeviceState.StuckInDfu)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Detach suppressed after connection {Connection} detached, device in DFU mode", logDeviceId, data.BusDeviceId);
                }

                return true;
            }

            // Remaining connections keep the device attached. Only Updated is raised, and the
            // primary connection may have moved to another type.
            if (!Connections.IsEmpty)
            {
                Updated?.Invoke(this);

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Detach of connection {Connection} applied, {ConnectionCount:l} connections remaining", logDeviceId, data.BusDeviceId, Connections.Count);
                }

                return true;
            }
        }

        Detach(data);

        // For example, during DFU an Events-protocol detach sets DetachWasBlocked and returns,
        // while an UpdateLibrary or Lens detach reaches Detached.
        if (DfuRunningState == DfuRunningState.Dfu && data.DfuProtocol == DeviceDfuProtocol.Events)
        {
            // Keep it active at UI while running DFU. If this stops reporting, the DFU is done.

            DetachWasBlocked = true;

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Detach partially suppressed after connection {Connection} detached, DFU is running", logDeviceId, data.BusDeviceId); 
            }

            return true;
        }

        Detached?.Invoke(this);

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("[{LogDeviceId:l}] Detached", logDeviceId);
        }

        return true;
    }

    /// <summary>
    /// Ignored while StuckInDfu. Otherwise it compares Active before and after applying the update.
    /// A change from inactive to active goes through the activation path, a change from active to
    /// inactive raises Detached, and every other case raises Updated.
    /// </summary>
    private void OnUpdated(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return;
        }

        if (State == DeviceState.StuckInDfu)
        {
            return;
        }

        bool wasActive = Active;

        UpdateConnection(data);
        Update(data);
        // A blank name in an update keeps the earlier SystemName, while a non-blank one replaces
        // it.
        SystemName = string.IsNullOrWhiteSpace(data.Name) ? SystemName : data.Name;

        // Example: a device that moves from NotFound to Present becomes Active and is activated
        // here. In room context a Dismissed device is activated again on each update.
        if (!wasActive && Active || (isRoom && State == DeviceState.Dismissed))
        {
            settingsProvider.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = data.BusDeviceId,
                SettingName = "Firmware Version",
                SettingValue = FirmwareVersion
            }, CancellationToken.None).Wait();
            Activated?.Invoke(this);
            UpdateDeviceDetailsFromProductCatalog();
        }
        else if (wasActive && !Active)
        {
            Detached?.Invoke(this);
        }
        else
        {
            Updated?.Invoke(this);
        }
    }

    /// <summary>
    /// A component-status change updates MultiComponentState and raises Updated only when the left
    /// or right state changed. It is not forwarded as SettingChanged. A non-empty custom name
    /// replaces ProductName, raises Updated and is still forwarded.
    /// </summary>
    private void OnSettingChanged(Setting setting)
    {
        if (setting.Name == DeviceComponentsStatusSettingName)
        {
            if (GetMulticomponentStateFromSetting(setting))
            {
                Updated?.Invoke(this);
            }

            return;
        }
        else if (setting.Name == "Custom Name" && string.IsNullOrEmpty(setting.ValueString) == false)
        {
            ProductName = setting.ValueString;
            Updated?.Invoke(this);
        }

        SettingChanged?.Invoke(this, setting);
    }

    /// <summary>
    /// The step order matters. Pid must be adjusted before GetLensProductId uses it, DeviceType
    /// must be set before GetPeerDeviceData checks it, and peer data must exist before DeviceId is
    /// generated from the charge-case serial. State and DfuProtocol are taken only from the primary
    /// connection.
    /// </summary>
    private void Update(DeviceNotificationData data)
    {
        bool isPrimaryDeviceConnection = PrimaryConnectionBusDeviceId == data.BusDeviceId;

        if (isPrimaryDeviceConnection)
        {
            DfuProtocol = data.DfuProtocol;
        }

        Vid = data.Vid;
        AdjustPidForDfu(data);
        LensProductId = GetLensProductId(data.Connection, data.DeviceEncryption);
        // A serial missing from the notification is read from the device, and becomes empty if
        // that read fails.
        SerialNumber = string.IsNullOrEmpty(data.SerialNumber) ? LoadTextProperty(DeviceProperty.SerialNumber) ?? string.Empty : data.SerialNumber;

        if (isPrimaryDeviceConnection)
        {
            State = data.State;
        }

        GetDeviceType(data);

        // The raw firmware version is read only while it is blank. Once VerifyFirmwareVersionAsync
        // has set it, later updates keep that value.
        if (string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            FirmwareVersion = LoadTextProperty(DeviceProperty.DeviceFamilyVersionNumber).TrimPrecedingLetterVFromVersionString();
        }

        var deviceInfo = new DeviceInfo
        {
            Vid = Vid,
            Pid = Pid,
            ConnectionType = data.Connection,
            SerialNumber = SerialNumber,
            DeviceType = data.DeviceType,
            DeviceAddress = data.Address,
            DevicePath = data.BusDeviceId,
            FirmwareVersion = FirmwareVersion
        };

        GetPeerDeviceData(data.Connection);

        // DeviceIds that contain this marker are kept once assigned. All others are regenerated on
        // every update from the device info and the charge-case serial.
        if (!DeviceId.Contains("HP_NTW"))
        {
            DeviceId = IdGenerator.Generate(deviceInfo, peerDevices?.ChargeCase?.GenesSerialNumber);
        }

        if (string.IsNullOrEmpty(DeviceId) && logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("IdGenerator returned an empty DeviceId for device with Vid: {Vid}, Pid: {Pid}, SerialNumber: {SerialNumber}, Connection type: {data.Connection}, Device Type: {data.DeviceType}",
                Vid,
                Pid,
                SerialNumber,
                data.Connection,
                data.DeviceType);
        }

        // The parent id is regenerated on each update that names a parent. Updates without a
        // parent leave the earlier ParentDeviceId in place.
        if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
        {
            var parentDeviceInfo = new DeviceInfo
            {
                Vid = data.ParentVid,
                Pid = data.ParentPid,
                ConnectionType = data.ParentConnection,
                SerialNumber = data.ParentSerialNumber,
                DeviceType = data.DeviceType
            };

            ParentDeviceId = IdGenerator.Generate(parentDeviceInfo);
        }

        GetMulticomponentState(data);
        WasActiveBeforeDetach = Active;

        // A device carrying the marker that is Present but has no firmware version triggers a
        // restart request on every such update.
        if (DeviceId.Contains("HP_NTW") && State == DeviceState.Present && string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Problematic TC10 discovered, restarting HPCC service", logDeviceId);
            }

            subscription.Publish(new MtrServiceRestartRequested());
        }

        // The detailed property and setting reads below run only for Present, StuckInDfu, or
        // Dismissed when all devices are included. Other states keep their earlier values.
        if (State == DeviceState.Present || State == DeviceState.StuckInDfu || (includeAllDevices && State == DeviceState.Dismissed))
        {
            // Switch logging to Device ID if needed to make logs easier to read from this point on
            if (logDeviceId != DeviceId && logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Switching log to persistent device id [{DeviceId}]", logDeviceId, DeviceId);
                logDeviceId = DeviceId;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Read firmware version {FirmwareVersion} from device", logDeviceId, FirmwareVersion);
            }

            // Bulk reading is turned off only for the "legacy32Lib" library value.
            SupportsBulkSettingsReading = data.Library != "legacy32Lib";
            ManufacturerName = LoadTextProperty(DeviceProperty.ManufacturerName);
            VersionNumber = LoadTextProperty(DeviceProperty.VersionNumberString);
            BladeRunnerAddress = LoadTextProperty(DeviceProperty.DRDFU);
            TattooSerialNumber = LoadTextProperty(DeviceProperty.TattooSerialNumber);
            BuildCode = LoadTextProperty(DeviceProperty.BuildCode);
            SetBladerunnerDfuProtocolType();
            SetColorCode();

            if (DeviceType == DeviceType.Earbud)
            {
                SetPrimaryAndPeerEarbudSide();
            }

            // The MAC address is read before LensDeviceId, because GetLensDeviceId can derive the
            // id from it once identity is initialized.
            MacAddress = GetMacAddress(data.Connection);
            LensDeviceId = GetLensDeviceId();

            UpdatePeerDeviceState();
            IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;
            HasChargeCase = data.HasChargeCase;
            DeviceEncryption = data.DeviceEncryption;
        }
    }

    /// <summary>
    /// Reads the setting through the primary connection. A failed read leaves an empty string.
    /// </summary>
    private void SetBladerunnerDfuProtocolType()
    {
        BladerunnerDfuProtocolType = GetSettingValueAsString(BladerunnerDfuProtocolTypeSettingName);

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("[{LogDeviceId:l}] Read Bladerunner DFU protocol type {BladerunnerDfuProtocolType}", logDeviceId, BladerunnerDfuProtocolType);
        }
    }

    private void SetColorCode()
    {
        if (DeviceType is DeviceType.Headphones or DeviceType.Headset or DeviceType.Earbud)
        {
            ColorCode = GetSettingValueAsString("Color Code");
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Read color code {ColorCode}", logDeviceId, ColorCode);
            }
        }
    }

    /// <summary>
    /// Exactly one side is expected to report primary. Example: right true and left false gives
    /// Right primary and a Left peer. When both are true the right side wins, and when both are
    /// false the result is Left, each after a warning. The peer side is always the opposite of the
    /// primary side.
    /// </summary>
    private void SetPrimaryAndPeerEarbudSide()
    {
        var rightEarbudConnectionStatus = GetEarbudPeerConnectionStatusValue("Right Earbud Peer Connection Status", EarbudSide.Right);
        var leftEarbudConnectionStatus = GetEarbudPeerConnectionStatusValue("Left Earbud Peer Connection Status", EarbudSide.Left);

        // A pair of earbuds can report the peer connection status wrong during power cycle. This won't be a consistent mistake but rather random and temporary.
        // It's so rare that we don't attempt to handle it in the service, but only log it
        if ((rightEarbudConnectionStatus.IsPrimaryDevice && leftEarbudConnectionStatus.IsPrimaryDevice)
            || (!rightEarbudConnectionStatus.IsPrimaryDevice && !leftEarbudConnectionStatus.IsPrimaryDevice))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("[{LogDeviceId:l}] Both earbuds reported same primary device status: Right: {RightEarbudStatus}, Left: {LeftEarbudStatus}.",
                    logDeviceId,
                    rightEarbudConnectionStatus.IsPrimaryDevice,
                    leftEarbudConnectionStatus.IsPrimaryDevice);
            }
        }

        PrimaryEarbudSide = rightEarbudConnectionStatus.IsPrimaryDevice ? EarbudSide.Right : EarbudSide.Left;

        if (peerDevices is not null)
        {
            peerDevices = peerDevices with { EarbudSide = PrimaryEarbudSide == EarbudSide.Right ? EarbudSide.Left : EarbudSide.Right };

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Peer earbud side set to {EarbudSide}", logDeviceId, peerDevices.EarbudSide);
            }
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("[{LogDeviceId:l}] Primary earbud side set to {PrimaryEarbudSide}", logDeviceId, PrimaryEarbudSide);
        }
    }

    /// <summary>
    /// Starts with the components' SetId as the version. A non-empty result from the cloud matcher
    /// replaces it, and matcher errors are logged and ignored. If the result is still blank, a
    /// version is chosen from the component fields. The final value is written to the "Firmware
    /// Version" setting.
    /// </summary>
    private async Task VerifyFirmwareVersionAsync()
    {
        var versionsInput = FirmwareComponentsForMatching;
        FirmwareComponentsVersions deviceComponents = FirmwareComponentsVersions;
        string matchedVersion = "";
        if (!string.IsNullOrWhiteSpace(deviceComponents.SetId))
        {
            matchedVersion = deviceComponents.SetId;
        }

        try
        {
            var matcher = new FuzzyCloudFirmwareMatcher(logger, graphQlQuery);
            var firmwareVersion = await matcher.GetFirmwareVersionAsync(LensProductId, FirmwareComponentsForMatching, FirmwareVersion, deviceComponents, cancellationTokenSource.Token);

            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                matchedVersion = firmwareVersion;
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed Matched Query for pid: {0}, checking setid or using Device Components", LensProductId);
            }
        }

        if (string.IsNullOrWhiteSpace(matchedVersion))
        {
            FirmwareVersion = await GetFirmwareVersionFromComponentsAsync(deviceComponents, FirmwareVersion);
        }
        else
        {
            FirmwareVersion = matchedVersion;
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("[{LogDeviceId:l}] Firmware version {FirmwareVersion}", logDeviceId, FirmwareVersion);
        }

        await settingsProvider.SetSettingAsync(new DeviceSettingRequestData
        {
            DeviceType = DeviceType,
            Path = PrimaryConnectionBusDeviceId,
            SettingName = "Firmware Version",
            SettingValue = FirmwareVersion
        }, CancellationToken.None);
    }

    /// <summary>
    /// Priority is USB, Headset, Base, then Bluetooth, and a field is used only when IsEmptyOrZero
    /// is false for it. With USB present, a match with the current version minus its dots keeps the
    /// dotted form. Example: current "1.2.3" and USB "123" gives "1.2.3"; USB "124" gives "124".
    /// </summary>
    private async Task<string> GetFirmwareVersionFromComponentsAsync(FirmwareComponentsVersions components, string firmwareVersion)
    {
        return await Task.Run(() =>
        {
            return components.Usb.IsEmptyOrZero()
                ? components.Headset.IsEmptyOrZero()
                    ? components.Base.IsEmptyOrZero()
                        ? (components.Bluetooth.IsEmptyOrZero()
                            ? firmwareVersion
                            : components.Bluetooth)
                        : components.Base
                    : components.Headset
                : (components.Usb != firmwareVersion.Replace(".", ""))
                    ? components.Usb
                    : firmwareVersion;
        });
    }

    /// <summary>
    /// Only earbuds track per-side component state. Other types keep their previous
    /// MultiComponentState.
    /// </summary>
    private void GetMulticomponentState(DeviceNotificationData data)
    {
        if (data.DeviceType != DeviceType.Earbud)
        {
            return;
        }

        InitializeMultiComponentState(data);
    }

    /// <summary>
    /// State supplied in the notification wins. Without it, a device stuck in DFU gets both sides
    /// Present, with no setting read. Otherwise the state is read from the "Device Components
    /// Status" setting.
    /// </summary>
    private void InitializeMultiComponentState(DeviceNotificationData data)
    {
        MultiComponentState = data.MultiComponentState;

        if (MultiComponentState is not null)
        {
            return;
        }

        if (data.State == DeviceState.StuckInDfu)
        {
            MultiComponentState = new MultiComponentState
            {
                LeftEarbud = DeviceState.Present,
                RightEarbud = DeviceState.Present
            };

            return;
        }

        var deviceComponentStatus = GetSettingOrNull(DeviceComponentsStatusSettingName);

        GetMulticomponentStateFromSetting(deviceComponentStatus);
    }
    /// <summary>
    /// The peer earbud takes the state of the side opposite the primary. Example: primary Left and
    /// RightEarbud Present gives the peer Present. Missing state defaults to Offline.
    /// </summary>
    private void UpdatePeerDeviceState()
    {
        if (peerDevices?.Earbud is not null)
        {
            peerDevices.Earbud.DeviceState = PrimaryEarbudSide == EarbudSide.Left ? MultiComponentState?.RightEarbud ?? DeviceState.Offline : MultiComponentState?.LeftEarbud ?? DeviceState.Offline;
        }
    }

    /// <summary>
    /// When the notification type is Unknown, the HID generic type property is parsed as a
    /// fallback. If parsing fails, the type stays Unknown.
    /// </summary>
    private void GetDeviceType(DeviceNotificationData data)
    {
        DeviceType = data.DeviceType;

        if (DeviceType != DeviceType.Unknown)
        {
            return;
        }

        if (Enum.TryParse(LoadTextProperty(DeviceProperty.HIDGenericDeviceType), out DeviceType deviceType))
        {
            DeviceType = deviceType;
        }
    }

    /// <summary>
    /// Only headsets and earbuds are handled. When neither a peer serial nor a charge-case serial
    /// is found, the earlier peerDevices value is left as it was. The peer earbud entry also
    /// carries its tattoo serial.
    /// </summary>
    private void GetPeerDeviceData(DeviceConnection deviceConnection)
    {
        if (DeviceType != DeviceType.Headset && DeviceType != DeviceType.Earbud)
            return;

        var settingsPeerBudSerialNumber = GetSettingValueAsString(DevicePropertyNames.PeerBedSerialNumberName);
        var settingsPeerBudTattooSerialNumber = GetSettingValueAsString(DevicePropertyNames.PeerBedTattooSerialNumberName);
        var settingsChargeCaseSerialNumber = GetSettingValueAsString(DevicePropertyNames.ChargeCaseSerialNumberName);

        if (string.IsNullOrWhiteSpace(settingsPeerBudSerialNumber) && string.IsNullOrWhiteSpace(settingsChargeCaseSerialNumber))
        {
            return;
        }

        peerDevices = new PeerDevices
        {
            Earbud = !string.IsNullOrWhiteSpace(settingsPeerBudSerialNumber)
                ? new PeerDeviceData { GenesSerialNumber = settingsPeerBudSerialNumber, TattooSerialNumber = settingsPeerBudTattooSerialNumber }
                : null,
            ChargeCase = !string.IsNullOrWhiteSpace(settingsChargeCaseSerialNumber)
                ? new PeerDeviceData { GenesSerialNumber = settingsChargeCaseSerialNumber }
                : null
        };
    }

    /// <summary>
    /// Returns true only when a parsed left/right pair differs from the current value. A missing
    /// setting or an unparsable side returns false and leaves the state alone. The charge-case
    /// state is written to the peer device whenever it parses, even when the function returns
    /// false.
    /// </summary>
    private bool GetMulticomponentStateFromSetting(Setting? deviceComponentStatus)
    {
        if (deviceComponentStatus is null)
        {
            return false;
        }

        if (!Enum.TryParse(deviceComponentStatus?.ValueCompound?[LeftEarbudStateIndex].ValueEnum, out DeviceState leftEarbudDeviceState)
            || !Enum.TryParse(deviceComponentStatus?.ValueCompound?[RightEarbudStateIndex].ValueEnum, out DeviceState rightEarbudDeviceState)
           )
        {
            return false;
        }

        if (Enum.TryParse(deviceComponentStatus?.ValueCompound?[ChargeCaseStateIndex].ValueEnum, out DeviceState chargeCaseState))
        {
            if (peerDevices?.ChargeCase is not null)
            {
                peerDevices.ChargeCase.DeviceState = chargeCaseState;
            }
        }

        var multiComponentState = new MultiComponentState
        {
            LeftEarbud = leftEarbudDeviceState,
            RightEarbud = rightEarbudDeviceState
        };

        if (MultiComponentState == multiComponentState)
        {
            return false;
        }

        MultiComponentState = multiComponentState;

        return true;
    }

    /// <summary>
    /// All read failures become an empty string, so callers never see an exception from a property
    /// read.
    /// </summary>
    private string LoadTextProperty(DeviceProperty deviceProperty)
    {
        try
        {
            return deviceOperations.GetProperty(PrimaryConnectionBusDeviceId, deviceProperty);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// TC10 returns its fixed id. Otherwise the result is the Pid in hex, with "-unencrypted"
    /// appended for unencrypted devices. One specific SystemName and Pid combination is mapped to a
    /// fixed alternate hex id, and it gets the same suffix.
    /// </summary>
    private string GetLensProductId(DeviceConnection deviceConnection, DeviceEncryption deviceEncryption)
    {
        if (deviceConnection == DeviceConnection.TC10)
        {
            return TC10DevicePid;
        }

        var suffix = deviceEncryption == DeviceEncryption.Unencrypted ? "-unencrypted" : "";
        if (SystemName == "IXVEVO Thunderbolt 4 Ultra 280W G6 Dock" && Pid == 951)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("G6 H device variant 280 detected. Overriding LensProductId from 03B7 to 13B7 due to future FW PID mapping");
            }
            return 0x13B7.ToHexString() + suffix;
        }
        return Pid.ToHexString() + suffix;
    }
    /// <summary>
    /// Polling is skipped when the connection type cannot report a MAC, retries are disabled, or a
    /// MAC or LensDeviceId already exists; in that case the id is derived at once. Otherwise one
    /// read is done now and up to lensDeviceIdRetryMax more in the background, with a base delay of
    /// 100 waiting 100, 200, then 400. Then the id is derived and Updated raised.
    /// </summary>
    private void InitializeMacAddressWithRetries(DeviceConnection deviceConnection)
    {
        if (!CanGetMacAddress(deviceConnection) || lensDeviceIdRetryMax <= 0 || !string.IsNullOrWhiteSpace(MacAddress) || !string.IsNullOrWhiteSpace(LensDeviceId) )
        {
            InitializeLensDeviceId();
            return;
        }

        MacAddress = GetMacAddress(deviceConnection);

        _ = Task.Run(async () =>
        {
            // Mtr can sometimes need a little bit to set this value (maybe due to multiconnect), so retry several times
            for (int retryCount = 0; retryCount < lensDeviceIdRetryMax && string.IsNullOrWhiteSpace(MacAddress); ++retryCount)
            {
                await Task.Delay((int)Math.Pow(2, retryCount) * lensDeviceIdRetryInitialDelayMs );
                MacAddress = GetMacAddress(deviceConnection);
            }

            InitializeLensDeviceId();
            Updated?.Invoke(this);
        });
    }

    /// <summary>
    /// Only TC10 and USBC connections expose MAC address settings.
    /// </summary>
    private static bool CanGetMacAddress(DeviceConnection deviceConnection)
    {
        return deviceConnection == DeviceConnection.TC10 || deviceConnection == DeviceConnection.USBC;
    }

    /// <summary>
    /// TC10 reads one MAC setting. Other connections prefer the main MAC, then fall back to the
    /// Bluetooth MAC passed through SubtractOneFromMacAddress. Any failure gives an empty string.
    /// </summary>
    private string GetMacAddress(DeviceConnection deviceConnection)
    {
        if (!CanGetMacAddress(deviceConnection))
        {
            return string.Empty;
        }

        try
        {
            if (deviceConnection == DeviceConnection.TC10)
            {
                var macAddress = GetSettingOrNull(DevicePropertyNames.MacAddressPropName)?.Value?.ToString();
                return !string.IsNullOrEmpty(macAddress) ? macAddress : string.Empty;
            }

            var mainMacAddress = GetSettingOrNull(DevicePropertyNames.MainMacAddressName)?.Value?.ToString();

            if (!string.IsNullOrEmpty(mainMacAddress))
            {
                return mainMacAddress;
            }

            var bluetoothMacAddress = GetSettingOrNull(DevicePropertyNames.BluetoothMacAddressName)?.Value?.ToString();

            return !string.IsNullOrEmpty(bluetoothMacAddress)
                ? MacAddressHelpers.SubtractOneFromMacAddress(bluetoothMacAddress)
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An existing LensDeviceId is always kept. Otherwise the provisioning id wins. After identity
    /// initialization the MAC with colons removed is used, for example "AA:BB" becomes "AABB", and
    /// the serial is the last fallback. Before initialization the result stays empty.
    /// </summary>
    private string GetLensDeviceId()
    {
        if (string.IsNullOrWhiteSpace(LensDeviceId))
        {
            if (!string.IsNullOrWhiteSpace(provisioningDeviceId))
            {
                return provisioningDeviceId;
            }
            else if(identityInitialized)
            {
                if (!string.IsNullOrEmpty(MacAddress))
                {
                    return MacAddress.Replace(":", "");
                }
                return SerialNumber;
            }
        }
        return LensDeviceId;
    }

    /// <summary>
    /// Marks the identity as initialized before deriving, so the MAC and serial fallbacks become
    /// available from this call on.
    /// </summary>
    private void InitializeLensDeviceId()
    {
        identityInitialized = true;
        LensDeviceId = GetLensDeviceId();
    }

    /// <summary>
    /// UpdateLibrary notifications report a Pid one higher than the normal Pid. Example: data.Pid
    /// 17 is stored as 16, so the product id and matching stay on the normal Pid.
    /// </summary>
    private void AdjustPidForDfu(DeviceNotificationData data)
    {
        Pid = data.DfuProtocol == DeviceDfuProtocol.UpdateLibrary ? data.Pid - 1 : data.Pid;
    }

    /// <summary>
    /// Exceptions from the settings provider are logged and turned into null, so callers only need
    /// to handle a missing setting.
    /// </summary>
    private async Task<Setting?> GetSettingOrNullAsync(string settingName, CancellationToken cancellationToken)
    {
        try
        {
            var setting = await GetSettingAsync(settingName, cancellationToken);

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Read {SettingName} setting value of {Value}", logDeviceId, settingName, setting.ToString());
            }

            return setting;
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "[{LogDeviceId:l}] Failed to read {SettingName} setting", logDeviceId, settingName);
            }
            return null;
        }
    }

    /// <summary>
    /// Prefers ValueString, then Value converted to text, then an empty string.
    /// </summary>
    private async Task<string> GetSettingValueAsStringAsync(string settingName, CancellationToken cancellationToken)
    {
        var s = await GetSettingOrNullAsync(settingName, cancellationToken);
        return s?.ValueString ?? s?.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Blocks the calling thread on the asynchronous read. The synchronous paths of Attach and
    /// Update depend on this.
    /// </summary>
    private Setting? GetSettingOrNull(string settingName)
    {
        return GetSettingOrNullAsync(settingName, CancellationToken.None).GetAwaiter().GetResult();
    }

    private string GetSettingValueAsString(string settingName) =>
        GetSettingValueAsStringAsync(settingName, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Returns a non-primary status with an empty Status when the setting is missing, has no
    /// compound values, or lacks either named entry. A null ValueBool counts as not primary.
    /// </summary>
    private EarbudConnectionStatus GetEarbudPeerConnectionStatusValue(string settingName, EarbudSide side)
    {
        var setting = GetSettingOrNull(settingName);

        if (setting?.ValueCompound is null || setting.ValueCompound.Count == 0)
        {
            return new EarbudConnectionStatus(side)
            {
                IsPrimaryDevice = false,
                Status = string.Empty,
                EarbudSide = side
            };
        }

        var primaryDeviceProperty = setting.ValueCompound.FirstOrDefault(value => value.Name == PrimaryDevicePropertyName);
        var statusProperty = setting.ValueCompound.FirstOrDefault(value => value.Name == StatusPropertyName);

        if (primaryDeviceProperty is not null && statusProperty is not null)
        {
            var isPrimary = primaryDeviceProperty.ValueBool ?? false;

            return new EarbudConnectionStatus(side)
            {
                IsPrimaryDevice = isPrimary,
                Status = statusProperty.ValueEnum ?? "",
                EarbudSide = side
            };
        }

        return new EarbudConnectionStatus(side)
        {
            IsPrimaryDevice = false,
            Status = string.Empty,
            EarbudSide = side
        };
    }

    /// <summary>
    /// Bluetooth maps to Bluetooth and TC10 maps to IP. Any other connection is Auth when its bus
    /// id has the Auth prefix and USB otherwise.
    /// </summary>
    private string GetConectionTypeKey(DeviceNotificationData data)
    {
        string connectionKey;

        switch (data.Connection)
        {
            case DeviceConnection.Bluetooth:
                connectionKey = DeviceConnectionType.Bluetooth;
                break;
            case DeviceConnection.TC10:
                connectionKey = DeviceConnectionType.IP;
                break;
            default:
                if (data.BusDeviceId.StartsWith(AuthPathIdentifier))
                {
                    connectionKey = DeviceConnectionType.Auth;
                }
                else
                {
                    connectionKey = DeviceConnectionType.USB;
                }
                break;
        }

        return connectionKey;
    }

    /// <summary>
    /// Replaces the entry for the connection's type and rebuilds connectionDetails. The parent id
    /// is computed only while ParentDeviceId is empty. The call-control flag can only be raised
    /// here; RemoveConnection clears it. Third-party status comes from the first details entry.
    /// </summary>
    private void AddConnection(DeviceNotificationData data)
    {
        var connectionKey = GetConectionTypeKey(data);

        if (!string.IsNullOrEmpty(connectionKey))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Adding {Type} connection of {BusDeviceId}", logDeviceId, connectionKey, data.BusDeviceId);
            }
            Connections[connectionKey] = new Connection(data);
            UpdateConnectionDetails();
        }

        if (!string.IsNullOrEmpty(data.ParentBusDeviceId) && string.IsNullOrEmpty(ParentDeviceId))
        {
            parentBusDeviceId = data.ParentBusDeviceId;

            var parentDeviceInfo = new DeviceInfo
            {
                Vid = data.ParentVid,
                Pid = data.ParentPid,
                ConnectionType = data.ParentConnection,
                SerialNumber = data.ParentSerialNumber,
                DeviceType = data.DeviceType
            };

            ParentDeviceId = IdGenerator.Generate(parentDeviceInfo);
        }

        IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl || IsAbleToBePrimaryForCallControl;
        isThirdPartyDevice = connectionDetails[0].HandledBy == HandledByDrivers.ThirdPartyCameraDriver ||
            connectionDetails[0].HandledBy == HandledByDrivers.Unknown;

        LogConnectionStatus();
    }

    /// <summary>
    /// Finds the entry by bus id and replaces it. An unknown bus id is added only if no entry of
    /// its type exists yet, so an existing connection of that type is not overwritten. Exceptions
    /// are logged and swallowed.
    /// </summary>
    private void UpdateConnection(DeviceNotificationData data)
    {
        try
        {
            string connectionKey = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;

            if (string.IsNullOrEmpty(connectionKey) == false)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Updating {Type} connection of {BusDeviceId}", logDeviceId, connectionKey, data.BusDeviceId);
                }

                Connections[connectionKey] = new Connection(data);
                UpdateConnectionDetails();
                IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl || IsAbleToBePrimaryForCallControl;
                isThirdPartyDevice = connectionDetails[0].HandledBy == HandledByDrivers.ThirdPartyCameraDriver ||
                    connectionDetails[0].HandledBy == HandledByDrivers.Unknown;

                LogConnectionStatus();
            }
            else 
            {
                var newConnectionKey = GetConectionTypeKey(data);

                if (!string.IsNullOrEmpty(newConnectionKey) && Connections.ContainsKey(newConnectionKey) == false)
                {
                    AddConnection(data);
                }
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "[{LogDeviceId:l}] Failed to update connection of {BusDeviceId}", logDeviceId, data.BusDeviceId);
            }
        }
    }

    /// <summary>
    /// Removes the entry whose bus id matches. When no USB connection remains, the call-control
    /// flag is cleared, and the parent ids are cleared too if the notification names a parent. An
    /// empty dictionary sets State to Offline.
    /// </summary>
    private void RemoveConnection(DeviceNotificationData data)
    {
        string connectionKey = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;

        if (connectionKey != null && Connections.TryRemove(connectionKey, out Connection? connection))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Removed {BusDeviceId} connection of {Device}", logDeviceId, connection, ProductName);
            }

            UpdateConnectionDetails();
        }

        if (Connections.ContainsKey(DeviceConnectionType.USB) == false)
        {
            IsAbleToBePrimaryForCallControl = false;

            if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
            {
                ParentDeviceId = string.Empty;
                parentBusDeviceId = string.Empty;
            }
        }

        if (Connections.IsEmpty)
        {
            State = DeviceState.Offline;
        }

        LogConnectionStatus();
    }

    /// <summary>
    /// A connection with an empty HandledBy is reported as Unknown, which isThirdPartyDevice also
    /// treats as third party.
    /// </summary>
    private void UpdateConnectionDetails()
    {
        connectionDetails = Connections
            .Select(c => new ConnectionDetails
            {
                Type = c.Value.Type,
                HandledBy = string.IsNullOrEmpty(c.Value.HandledBy) ? HandledByDrivers.Unknown : c.Value.HandledBy
            })
            .ToImmutableList();
    }

    /// <summary>
    /// The joined connection list is built only when debug logging is enabled.
    /// </summary>
    private void LogConnectionStatus()
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            var connectionsString = string.Join(", ", Connections.Select(c => $"{c.Key}: {c.Value}"));
            logger.LogDebug("[{LogDeviceId:l}] Connections: {Connections}", logDeviceId, connectionsString);
        }
    }

    /// <summary>
    /// Sends the request through the current primary connection, which is Bluetooth whenever one is
    /// present.
    /// </summary>
    public async Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken)
    {
        await deviceOperations.SendCallControlRequestSetPrimaryDeviceAsync(PrimaryConnectionBusDeviceId, cancellationToken);
    }
}
