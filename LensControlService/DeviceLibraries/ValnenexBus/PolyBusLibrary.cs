/*
 * Wraps a native bus library behind the device-library interfaces. It opens a native context,
 * registers a notification callback, enumerates devices, then runs a loop that turns queued JSON
 * notifications into Attached, Detached, Updated, SettingChanged, CallControlEventReceived and
 * SystemEvent events. Device requests are serialized to zero-terminated UTF-8 JSON and sent
 * through IPolyBusDll; each JSON reply is checked for success before it is deserialized into the
 * typed response. The native callback runs on an unknown thread and only enqueues, so all
 * notification handling happens on the single loop started by InitializeAsync, which runs until
 * its token is cancelled. That loop and the request methods share three maps: handle to path, VID
 * and PID; path to a per-device lock object that device-scoped async requests need; and path to
 * stored notification data used to copy parent details onto child devices.
 */
using LensControlService.ValnenexDeviceApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LensControlService.DeviceLibraries.ValnenexBus.Dll;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.DataModel;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.Interfaces.ClientContext;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.DeviceStructures;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceLibraries.ValnenexBus
{
    /// <summary>
    /// Implements enumeration, operations, events and settings metadata for devices on the bus. The
    /// per-device lock map gains entries only from enumeration and from attach or update
    /// notifications. Device-scoped async requests for a path not seen there fail at the lock
    /// lookup, so InitializeAsync has to run before such requests can succeed.
    /// </summary>
    public class ValnenexBusLibrary : IDeviceLibrary, IDeviceEnumeration, IDeviceOperations, IDeviceEvents, IDeviceSettingsMetadataProvider
    {
        /// <summary>
        /// Set on the first Dispose call, so later calls do nothing and the native context is
        /// cleaned up at most once.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Starting size in bytes of the enumeration buffer. EnumerateDevicesAsync replaces it with
        /// a larger one whenever the native call reports that it is too small.
        /// </summary>
        private const int InitialBufferSize = 4096;
        /// <summary>
        /// Size of the buffers used for the native version string and for firmware reads.
        /// FindDeviceFirmwareVersion also returns a zero-filled buffer of this size when no version
        /// is found, and GetProperty trims that buffer to an empty string.
        /// </summary>
        private const int ByteBufferSize = 1024;
        /// <summary>
        /// Define notification names as defined in the PolyBus Device Integration API Documentation
        /// </summary>
        private const string DeviceAttachedNotification = "DEVICE_ATTACHED";
        /// <summary>
        /// Besides choosing the handler in ProcessBusNotification, the attach, detach and update
        /// names also decide which event ProcessDeviceNotification raises.
        /// </summary>
        private const string DeviceDetachedNotification = "DEVICE_DETACHED";
        private const string DeviceUpdatedNotification = "DEVICE_UPDATED";
        /// <summary>
        /// Setting-change notifications pass through the debouncer before SettingChanged fires,
        /// unlike the error path of SetSettingAsync.
        /// </summary>
        private const string DeviceSettingChangedNotification = "DEVICE_SETTING_CHANGED";
        private const string CallControlNotification = "CALL_CONTROL_EVENT";
        private const string SystemEventNotification = "DEVICE_SYSTEM_EVENT";

        /// <summary>
        /// Define the notification types this library is covering
        /// </summary>
        private static int requestId = 1;
        /// <summary>
        /// ProcessBusNotification checks the Event value against this array with an exact,
        /// case-sensitive Contains. Any other value is logged as Unsupported and dropped.
        /// </summary>
        private static readonly string[] supportedNotifications =
        [
            DeviceAttachedNotification,
            DeviceDetachedNotification,
            DeviceUpdatedNotification,
            DeviceSettingChangedNotification,
            CallControlNotification,
            SystemEventNotification
        ];
        /// <summary>
        /// Read once from the client context in the constructor. When it is false, InitializeAsync
        /// adds the ACE_CONDUCTOR_MODE flag to context initialization.
        /// </summary>
        private readonly bool isRoom;
        private readonly ILogger<ValnenexBusLibrary> logger;
        /// <summary>
        /// Native bus interface. The constructor creates a new PolyBusDll when none is passed in.
        /// </summary>
        private readonly IPolyBusDll dll;
        /// <summary>
        /// Passed as an int to poly_bus_get_devices by the enumeration that InitializeAsync starts.
        /// </summary>
        private readonly DeviceEnumerationMode deviceEnumerationMode;
        /// <summary>
        /// As long as this callback is referenced by this object it must not be destroyed to avoid a Runtime Exception because of NativeCallbackTypeMismatch
        /// (please don't set it to null)
        /// </summary>
        private BusDeviceNotificationCallback deviceNotificationCallback;

        /// <summary>
        /// Key under which the debouncer factory looks up its configuration for setting-change
        /// events.
        /// </summary>
        private const string SettingChangeNotificationDebouncerConfigKey = nameof(ValnenexBusLibrary) + "SettingChangeNotification";
        /// <summary>
        /// Keyed by the (path, setting) pair. DebounceAndTriggerSettingChangedEvent raises
        /// SettingChanged only when ShouldBeProcessed returns true for that pair.
        /// </summary>
        private readonly ILibraryNotificationDebouncer<(string path, Setting setting)> settingChangeNotificationDebouncer;
        /// <summary>
        /// GetSettingsAsync reads through this cache, and GetSettingAsync asks it whether a setting
        /// exists before contacting the device. A detach clears the device's entry, and Dispose
        /// disposes the cache.
        /// </summary>
        private readonly ISettingsMetadataCache settingsMetadataCache;
        /// <summary>
        /// Used by SetSettingAsync after a successful set, with a delegate that reads the setting
        /// back through GetSettingAsync.
        /// </summary>
        private readonly SettingVerifier settingVerifier;

        /// <summary>
        /// Raised from the notification loop for DEVICE_ATTACHED, after the lock entry has been
        /// created and parent details copied. The handler's bool result is ignored here.
        /// </summary>
        public event Func<DeviceNotificationData, bool> Attached;

        /// <summary>
        /// Raised for DEVICE_DETACHED after the device's lock, parent-map entry and metadata cache
        /// entry have been removed. The bool result is ignored.
        /// </summary>
        public event Func<DeviceNotificationData, bool> Detached;

        /// <summary>
        /// Raised for DEVICE_UPDATED, with the same lock and parent handling as attach.
        /// </summary>
        public event Action<DeviceNotificationData> Updated;

        /// <summary>
        /// Receives the Method and Notification fields of a CALL_CONTROL_EVENT notification
        /// unchanged.
        /// </summary>
        public event Action<BusCallControlCommands, string> CallControlEventReceived;

        /// <summary>
        /// Settings from Devices that require Verification, require:
        /// The Setting Name
        /// The Setting Changed value.
        /// </summary>
        public event Action<SettingChangeEventData> SettingChanged;

        /// <summary>
        /// Raised only when the system notification has a non-null Notification.Event.EventData.
        /// Any other system notification throws and is logged by ProcessBusNotification.
        /// </summary>
        public event Action<DeviceSystemEventNotification> SystemEvent;

        /// <summary>
        /// Occurs when device enumeration has finished.
        /// Only triggered by proper device enumeration.
        /// </summary>
        public event Action<IEnumerable<DeviceNotificationData>> Enumerated;

        /// <summary>
        /// Maps handles to device paths to have a shortcut.
        /// Some engine functions create events with handles and not with control paths.
        /// Handle (int)=> [path (string), Vid(int), Pid(int)]
        /// </summary>
        private readonly ConcurrentDictionary<int, (string path, int vid, int pid)> deviceHandleToPathVidPid = new();

        // device enumeration is performed via notifications.
        // device notitication arrives on unknown thread and needs to be passed to consumer in callback thread (context thread hereafter)
        // to achieve synchronization hand off notifications to context thread via a queue
        private nint context = IntPtr.Zero;
        /// <summary>
        /// Filled by OnBusNotification on the native callback thread and drained only by the loop
        /// in EnumerateDevicesAsync. Notifications are therefore handled one at a time, in arrival
        /// order.
        /// </summary>
        private readonly ConcurrentQueue<string> notifications = new();
        /// <summary>
        /// Auto-reset signal paired with the queue. The loop always tries to dequeue before it
        /// waits, so a signal set while it was busy causes at most one extra empty pass, and no
        /// queued item is left waiting.
        /// </summary>
        private readonly EventWaitHandle notificationsAvailable = new(false, EventResetMode.AutoReset);

        /// <summary>
        /// Device paths are locked while changes are made through the library.
        /// This way we are sure that the device is not removed in between and we avoid an inconsistent state in the library.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> devicePathToSettingsLock = [];
        /// <summary>
        /// Passed, with a key built per request and device, to LogTraceOnChange when bus responses
        /// are traced.
        /// </summary>
        private readonly Dictionary<string, int> responseMessagesHashCache = [];
        /// <summary>
        /// Maps a path to the notification data first stored for that device. StoreParentInfo adds
        /// entries, detach removes them, and OnDeviceAttachedOrUpdated reads a child's parent entry
        /// from here. It is a plain Dictionary used from the notification loop.
        /// </summary>
        public Dictionary<string, DeviceNotificationData> mapOfParentChildDeviceEvents = [];
        /// <summary>
        /// Only devices of these types get the read-back verification and SettingChanged event
        /// after a successful SetSettingAsync. For every other type, the method returns right after
        /// the response check.
        /// </summary>
        private readonly FrozenSet<DeviceType> deviceTypesRequiringSettingChangeVerification = new HashSet<DeviceType> {
            DeviceType.Earpiece_V4w,
            DeviceType.Headset_V4w,
        }.ToFrozenSet();
        /// <summary>
        /// Names of bus modules to leave out at context initialization. It defaults to empty and is
        /// replaced by the configured ExcludeLibraries when an options value is present.
        /// </summary>
        private readonly string[] polyBusLibrariesToExclude = [];

        /// <summary>
        /// Only stores dependencies and creates the verifier and debouncer. No native call is made
        /// until InitializeAsync.
        /// </summary>
        public ValnenexBusLibrary(
            ILogger<ValnenexBusLibrary> logger,
            IOptions<ValnenexBusOptions> busOptions,
            IClientContextProvider clientContextProvider,
            ILibraryNotificationDebouncerFactory notificationDebouncerFactory,
            ISettingsMetadataCache settingsMetadataCache,
            IPolyBusDll dll = null)
        {
            // With no options value the exclude list stays empty, so the encoded list is a single
            // terminating zero byte.
            if (busOptions.Value != null)
            {
                polyBusLibrariesToExclude = busOptions.Value.ExcludeLibraries;
            }

            this.logger = logger;
            this.dll = dll ?? new PolyBusDll();
            this.settingVerifier = new SettingVerifier(this.logger);
            this.settingChangeNotificationDebouncer = notificationDebouncerFactory.Create<(string path, Setting setting)>(SettingChangeNotificationDebouncerConfigKey);

            this.isRoom = clientContextProvider.IsRoom;
            this.settingsMetadataCache = settingsMetadataCache;
        }

        /// <summary>
        /// Encodes the list of libraries to exclude during initialization into a byte array
        /// </summary>
        /// <returns></returns>
        private byte[] EncodeLibraryListForBus()
        {
            // Drops null or empty names, joins the rest with a pipe and appends a zero terminator
            // for the native side. For example, the list a, empty, b becomes a|b followed by one
            // zero byte.
            string libraryToExclude = string.Join("|", polyBusLibrariesToExclude.Where(module => !string.IsNullOrEmpty(module))) + '\0';
            return Encoding.UTF8.GetBytes(libraryToExclude);
        }

        /// <summary>
        /// initialize/start
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // The order matters. The context must exist before the callback is registered, and the
            // callback is registered before enumeration so that notifications raised meanwhile are
            // queued and handled after Enumerated. The returned task does not complete until
            // cancellationToken is cancelled, because enumeration ends in the notification loop.
            using var perfLogger = new PerformanceLogger(this.logger, nameof(InitializeAsync));

            // Notifications are always requested; conductor mode is added only when isRoom is
            // false.
            uint flags = (uint)PolyBusDllInitializationFlags.NOTIFICATIONS;

            if (!isRoom)
            {
                flags |= (uint)PolyBusDllInitializationFlags.ACE_CONDUCTOR_MODE;
            }

            var encodedLibrariesToExclude = EncodeLibraryListForBus();
            // A nonzero result throws here, so no callback is registered and no loop is started.
            CheckErrorCode(this.dll.poly_initialize_context_ex2(ref this.context, flags, encodedLibrariesToExclude), "context initialization failed");

            CreateDeviceEventListener();
            await EnumerateDevicesAsync(this.deviceEnumerationMode, cancellationToken);
        }

        /// <summary>
        /// Get Device Library version
        /// </summary>
        /// <returns>Device Library version</returns>
        public string GetVersion()
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(GetVersion));
            byte[] versionAsBytes;
            try
            {
                // First asks the bus for its driver list and returns the first entry's
                // LibraryVersion. Any failure there is swallowed, and a missing or null version
                // falls through to the native call below.
                var busVersionsResponse = SendBusRequestAndGetResponse<BusRequest, BusGetVersionsResponse>(BuildBusRequest("LIST", string.Empty, "driver"));
                var firstVersion = busVersionsResponse.Reply.FirstOrDefault()?.LibraryVersion;
                if(firstVersion != null)
                {
                    return firstVersion;
                }
            }  //if it fails we'll try the old dll call
            catch
            {
            }

            versionAsBytes = new byte[ByteBufferSize];
            // Fallback path: the DLL fills a 1024-byte buffer, which is decoded as ASCII with its
            // trailing zero padding stripped.
            CheckErrorCode(this.dll.poly_get_version(ByteBufferSize, versionAsBytes), "getting version failed");
            return Encoding.ASCII.GetString(versionAsBytes).TrimEnd('\0');
        }

        /// <summary>
        /// Get Property for a specific device
        /// </summary>
        /// <param name="path">path to device</param>
        /// <param name="property">property to be read</param>
        /// <returns>property as byte array</returns>
        public string GetProperty(string path, DeviceProperty property)
        {
            // Firmware version and firmware component versions use their own lookups; every other
            // property is read as a generic setting. Each path yields bytes that may carry zero
            // padding, and that padding is trimmed after UTF-8 decoding.
            using var perfLogger = new PerformanceLogger(this.logger, "GetProperty for {Path} and {Property}", path, property);

            byte[] result;
            if (property == DeviceProperty.FirmwareVersion)
            {
                result = this.FindDeviceFirmwareVersion(path, ByteBufferSize);
            }
            else if (property == DeviceProperty.FirmwareComponentsVersions)
            {
                result = this.ReadFirmwareComponentsVersions(path, ByteBufferSize);
            }
            else
            {
                result = this.ReadProperty(path, property, ByteBufferSize);
            }

            return Encoding.UTF8.GetString(result).TrimEnd('\0');
        }

        /// <summary>
        /// Get Setting Asynchronous.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="includeCurrentSettingValues">Sets whether to include current values for the settings or not.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(GetSettingsAsync) + " for {DeviceId}", deviceId);

            try
            {
                // Passes this library as the metadata provider, so the cache can load settings
                // through it. Cancellation is rethrown unchanged, and any other failure is wrapped
                // in InvalidOperationException.
                return await this.settingsMetadataCache.GetSettingsMetadataByDeviceIdAsync(deviceId, includeCurrentSettingValues, this, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not read settings", exception);
            }
        }

        /// <summary>
        /// Load all settings from a device returning basic metadata
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="includeValues"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken)
        {
            // Sends a LIST on /device/settings under the device's lock, with GetValues taken from
            // includeValues. An unknown deviceId fails at the lock lookup.
            var request = BuildBusListSettingRequest(deviceId, includeValues);
            var response = await SendBusRequestAndGetResponseAsync<BusRequest, BusListSettingsResponse>(request, cancellationToken);
            return response.Reply.Settings;
        }



        /// <summary>
        /// Get all Generic settings from a device
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public List<GenericSetting> GetGenericSettings(string deviceId)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(GetGenericSettings) + " for {DeviceId}", deviceId);
            try
            {
                // Passes its own name as logId, which turns on response tracing for this request.
                // Any failure, including an unsuccessful bus response, becomes an
                // InvalidOperationException that keeps only the message, not the inner exception.
                return SendBusRequestAndGetResponse<BusRequest, BusListGenericSettingsResponse>(BuildBusListGenericSettingRequest(deviceId), nameof(GetGenericSettings)).Reply.GenericSettings;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not read generic settings, " + exception.Message);
            }
        }

        /// <summary>
        /// Get a Generic setting from a device
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="settingName"></param>
        /// <returns></returns>
        public GenericSetting GetGenericSetting(string deviceId, string settingName)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(GetGenericSetting) + " for {DeviceId} and {SettingName}", deviceId, settingName);
            try
            {
                // The name match ignores case. A missing setting or any failure yields an empty
                // GenericSetting instead of null or an exception, so callers see its Value as
                // absent.
                return GetGenericSettings(deviceId).FirstOrDefault(s => s.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase)) ?? new GenericSetting();
            }
            catch
            {
                //dont throw an exception
                return new GenericSetting();
            }
        }

        /// <summary>
        /// Set a setting of a specific device
        /// </summary>
        /// <param name="settingRequestData">setting to be set on device</param>
        /// <param name="cancellationToken">task cancellation token</param>
        /// <returns>task</returns>
        /// <exception cref="ArgumentException">when setting is or its path are empty</exception>
        /// <exception cref="InvalidOperationException">when setting cannot be set</exception>
        public async Task SetSettingAsync(DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(SetSettingAsync) + " for {DeviceId} and {SettingName}", settingRequestData?.Path, settingRequestData?.SettingName);

            // Validation throws ArgumentException before the try block, so the error is not
            // converted to InvalidOperationException and no read-back happens.
            if (
               settingRequestData == null ||
               string.IsNullOrWhiteSpace(settingRequestData.Path) ||
               string.IsNullOrWhiteSpace(settingRequestData.SettingName)
               )
            {
                throw new ArgumentException("Device setting data, Path, and SettingName cannot be null or empty.", nameof(settingRequestData));
            }

            try
            {
                // The set request is sent under the device's lock, and an unsuccessful response
                // throws into the catch below.
                var request = BuildBusSetSettingRequest(settingRequestData);
                var response = await SendBusRequestAndGetResponseAsync<BusSetSettingRequest, BusResponse>(request, cancellationToken);
                CheckResponseForErrors(response);

                // Store event relevant info for devices that can't retrieve the event through PolyBus
                if (!deviceTypesRequiringSettingChangeVerification.Contains(settingRequestData.DeviceType))
                {
                    return;
                }

                // When the caller skips verification, no SettingChanged event is raised for this
                // set, even for a device type that would otherwise need one.
                if (settingRequestData.SkipVerification)
                {
                    if (this.logger.IsEnabled(LogLevel.Trace))
                    {
                        this.logger.LogTrace("Setting {SettingName} for device {DeviceId} was set, but verification was skipped.", settingRequestData.SettingName, settingRequestData.Path);
                    }

                    return;
                }

                // Each read-back goes through GetSettingAsync, and therefore through the metadata
                // cache check and the device lock.
                var verifiedSetting = await this.settingVerifier.VerifySettingHasBeenSetAsync(
                    (ct) => this.GetSettingAsync(settingRequestData.Path, settingRequestData.SettingName, ct),
                    settingRequestData,
                    cancellationToken);

                // A null result means no value could be read back. The method then returns quietly
                // without raising SettingChanged.
                if (verifiedSetting == null)
                {
                    if (this.logger.IsEnabled(LogLevel.Trace))
                    {
                        this.logger.LogTrace("Setting {SettingName} could not be verified because its value could not be retrieved.", settingRequestData.SettingName);
                    }

                    return;
                }

                // A verified value goes through the same debouncer used for setting-change
                // notifications from the bus.
                this.DebounceAndTriggerSettingChangedEvent(settingRequestData.Path, verifiedSetting);
            }
            catch (Exception exception)
            {
                // On any failure, the current value is read and published without debouncing, so
                // listeners see what the device holds. If this read throws, its exception leaves
                // the method in place of the wrapped one below, and the same applies when the
                // token is already cancelled.
                var currentSetting = await this.GetSettingAsync(settingRequestData.Path, settingRequestData.SettingName, cancellationToken);

                this.TriggerSettingChangedEvent(settingRequestData.Path, currentSetting);

                throw new InvalidOperationException("Could not set setting " + settingRequestData.SettingName + ", exception: " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Raises SettingChanged directly with no debouncing. Both the error path of
        /// SetSettingAsync and the debounced helper call it.
        /// </summary>
        private void TriggerSettingChangedEvent(string path, Setting setting)
        {
            this.SettingChanged?.Invoke(new SettingChangeEventData()
            {
                Path = path,
                Setting = setting,
            });
        }

        /// <summary>
        /// Builds the (path, setting) key and lets the debouncer decide. When ShouldBeProcessed
        /// returns false, the event is dropped.
        /// </summary>
        private void DebounceAndTriggerSettingChangedEvent(string path, Setting setting)
        {
            var key = (path, setting);
            if (!this.settingChangeNotificationDebouncer.ShouldBeProcessed(key))
            {
                return;
            }

            this.TriggerSettingChangedEvent(path, setting);
        }

        /// <summary>
        /// Get setting from a device
        /// </summary>
        /// <param name="deviceId">device to be set</param>
        /// <param name="settingName">name of setting to be set</param>
        /// <param name="cancellationToken">task cancellation token</param>
        /// <returns>setting with updated value</returns>
        /// <exception cref="InvalidOperationException">when empty setting is returned</exception>
        public async Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(GetSettingAsync) + " for {DeviceId} and {SettingName}", deviceId, settingName);
            try
            {
                // Settings missing from the metadata cache are refused before any bus traffic.
                // SettingNotSupportedException is thrown inside the try, so callers receive it as
                // the inner exception of an InvalidOperationException, like every other failure
                // here, including cancellation.
                if (!await this.settingsMetadataCache.ContainsSettingAsync(deviceId, settingName, cancellationToken))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Setting {SettingName} for device {DeviceId} doesn't exist in metadata cache, skipping request", settingName, deviceId);
                    }

                    throw new SettingNotSupportedException(deviceId, settingName);
                }

                var request = BuildBusGetSettingRequest(deviceId, settingName);
                // A GET on /device/settings, sent under the device lock. A reply without a
                // setting, or a setting without a name or any value, is rejected.
                var response = await SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusGetSettingResponse>(request, cancellationToken);
                if (response.Reply == null)
                {
                    throw new InvalidOperationException("received setting is empty");
                }

                var setting = response.Reply;
                ValidateReceivedSettingValue(setting);

                return setting;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not get setting, " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Reboot device
        /// </summary>
        /// <param name="path">device to be rebooted</param>
        public void Reboot(string path)
        {
            // Sent synchronously on the caller's thread, without the per-device lock. A failed
            // native call or an unsuccessful response throws InvalidOperationException from the
            // send helper.
            using var perfLogger = new PerformanceLogger(this.logger, nameof(Reboot) + " for {Path}", path);

            _ = SendBusRequestAndGetResponse<BusRequest, BusResponse>(BuildBusRequest("POST", path, "/device/control/restart"));
        }

        /// <summary>
        /// Reset device
        /// </summary>
        /// <param name="path">device to be reset</param>
        public void Reset(string path)
        {
            // Same pattern as Reboot, using the reset resource.
            using var perfLogger = new PerformanceLogger(this.logger, nameof(Reset) + " for {Path}", path);

            _ = SendBusRequestAndGetResponse<BusRequest, BusResponse>(BuildBusRequest("POST", path, "/device/control/reset"));
        }

        /// <summary>
        /// Set library's log level and path
        /// </summary>
        /// <param name="logFilePath">the log file path</param>
        /// <param name="logLevel">the log level</param>
        public void SetLoggingConfiguration(string logFilePath, int logLevel)
        {
            // The level is passed by reference and the path in a StringBuilder with capacity 512.
            // Either native failure throws, and a failure on the level means the path is never
            // set.
            CheckErrorCode(this.dll.set_logging_level(ref logLevel), "set log level failed");
            CheckErrorCode(this.dll.set_log_output_path(new StringBuilder(logFilePath, 512)), "set log path failed");
        }

        /// <summary>
        /// Get the Logging Configuration compound with Log level and Path
        /// </summary>
        /// <returns></returns>
        public Log GetLoggingConfiguration()
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(GetLoggingConfiguration));

            // The DLL fills the level and the 512-capacity builder. Both calls must succeed before
            // a Log is returned.
            var level = 0;
            var path = new StringBuilder(512);

            CheckErrorCode(this.dll.get_logging_level(ref level), "get log level failed");
            CheckErrorCode(this.dll.get_log_output_path(path), "get log path failed");

            return new Log() { LogLevel = level, Path = path.ToString() };
        }

        /// <summary>
        /// Puts the device to BVR mode.  If the device is already in BVR mode, the call is still considered
        /// a success.
        /// </summary>
        /// <param name="path">device to enter BVR mode</param>
        public void PrepareForDfu(string path)
        {
            // A failure is rethrown as InvalidOperationException carrying only the message; the
            // original exception is not attached.
            using var perfLogger = new PerformanceLogger(this.logger, nameof(PrepareForDfu) + " for {Path}", path);

            try
            {
                _ = SendBusRequestAndGetResponse<BusRequest, BusResponse>(BuildBusRequest("POST", path, "/device/control/prepareForDfu"));
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not prepare device for DFU, " + exception.Message);
            }
        }

        /// <summary>
        /// Releases the device from BVR mode.  If the device is not in BVR mode, the call is still considered
        /// a success.
        /// </summary>
        /// <param name="path">device to exit BVR mode</param>
        public void ReleaseFromDfu(string path)
        {
            // Same error handling as PrepareForDfu, using the release resource.
            using var perfLogger = new PerformanceLogger(this.logger, nameof(ReleaseFromDfu) + " for {Path}", path);

            try
            {
                _ = SendBusRequestAndGetResponse<BusRequest, BusResponse>(BuildBusRequest("POST", path, "/device/control/releaseFromDfu"));
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not release device from DFU, " + exception.Message);
            }
        }

        /// <summary>
        /// Dispose device library
        /// </summary>
        public void Dispose()
        {
            // Runs the full cleanup, then suppresses finalization so the native context is not
            // cleaned up again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // ref https://learn.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
            if (!this.isDisposed)
            {
                // Marked disposed before any cleanup, so a second call does nothing, even if a
                // step below threw.
                this.isDisposed = true;
                using var perfLogger = new PerformanceLogger(this.logger, nameof(Dispose));
                if (disposing)
                {
                    // Managed members are released only on the Dispose() path, not when disposing
                    // is false.
                    this.notificationsAvailable?.Dispose();
                    this.settingsMetadataCache?.Dispose();
                }

                // cleanup PolyBus context
                this.dll.poly_cleanup_context(this.context);
            }
        }


        private async Task EnumerateDevicesAsync(DeviceEnumerationMode enumerationMode, CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(EnumerateDevicesAsync));

            // The buffer starts at 4096 bytes. When the DLL answers BufferTooSmall, it reports the
            // size it needs in enumeratedBytes, and a buffer of exactly that size is allocated for
            // the retry. For example, a reported need of 9000 bytes gives a 9000-byte buffer on
            // the second call. At most ten calls are made; if the tenth is still too small,
            // CheckErrorCode throws.
            var enumerationList = new byte[InitialBufferSize];
            uint enumeratedBytes = 0;
            BusDeviceList deviceList = null;
            PolyBusDllResult errorCode;

            // if data in buffer is not enough, we need to allocate more, max tries = 10

            int maxRetry = 10;
            do
            {
                errorCode = this.dll.poly_bus_get_devices(enumerationList, Convert.ToUInt32(enumerationList.Length), ref enumeratedBytes, (int)enumerationMode);
                if (errorCode == PolyBusDllResult.BufferTooSmall)
                {
                    enumerationList = new byte[enumeratedBytes];
                    enumeratedBytes = 0;
                    maxRetry--;
                }
            }
            while (errorCode == PolyBusDllResult.BufferTooSmall && maxRetry > 0);

            CheckErrorCode(errorCode, "could not enumerate devices");

            // Zero padding past the JSON text is trimmed. An empty result skips deserialization
            // and leaves deviceList null.
            var enumerationString = Encoding.UTF8.GetString(enumerationList).TrimEnd('\0');
            if (this.logger.IsEnabled(LogLevel.Trace))
            {
                this.logger.LogTrace("Device enumeration data: {0:l}", Logger.RemoveFormatting(enumerationString));
            }

            if (enumerationString.Length > 0)
            {
                deviceList = System.Text.Json.JsonSerializer.Deserialize<BusDeviceList>(enumerationString, DefaultJsonOptions.Deserialize);
            }

            // An empty enumeration result means Enumerated is not raised at all, but the
            // notification pump below is still started.
            if (deviceList != null)
            {
                // Select is deferred, so the handle map and lock entries are filled only as a
                // handler iterates the sequence. This happens again on every iteration, and not at
                // all when no handler is attached. Each pass also replaces the device's lock
                // object with a new one.
                this.Enumerated?.Invoke(deviceList.List.Select(device =>
                {
                    var deviceHandle = device.DeviceHandle;
                    var deviceData = device.Data;
                    var busDeviceId = device.DeviceId;
                    // Hex strings that cannot be parsed become 0 for VID, PID and headset PID.
                    var deviceVendorId = Int.FromHexString(deviceData.DeviceVendorId) ?? 0;
                    var deviceProductId = Int.FromHexString(deviceData.DeviceProductId) ?? 0;
                    var deviceHeadsetPid = Int.FromHexString(deviceData.AdditionalHeadsetState.HeadsetPid) ?? 0;

                    this.deviceHandleToPathVidPid[deviceHandle] = new(busDeviceId, deviceVendorId, deviceProductId);

                    this.devicePathToSettingsLock[busDeviceId] = new();
                    DeviceNotificationData info = new()
                    {
                        BusDeviceId = busDeviceId,
                        ParentBusDeviceId = device.ParentDeviceId,
                        Connection = deviceData.Enumerator,
                        Name = deviceData.DeviceName ?? string.Empty,
                        Vid = deviceVendorId,
                        Pid = deviceProductId,
                        HeadsetPid = deviceHeadsetPid,
                        State = deviceData.DeviceState,
                        MultiComponentState = deviceData.MultiComponentState == null ? null : new MultiComponentState
                            { LeftEarbud = deviceData.MultiComponentState.LeftEarbud, RightEarbud = deviceData.MultiComponentState.RightEarbud },
                        Enumerator = deviceData.Enumerator,
                        DfuProtocol = deviceData.DfuProtocol,
                        Library = deviceData.DeviceLib ?? string.Empty,
                        Interface = deviceData.Interface ?? string.Empty,
                        HandledBy = device.HandledBy ?? string.Empty,
                        SerialNumber = deviceData.SerialNumber ?? string.Empty,
                        Address = deviceData.DeviceAddress ?? string.Empty,
                        DeviceType = deviceData.DeviceType,
                        IsAbleToBePrimaryForCallControl = deviceData.IsAbleToBePrimaryForCallControl,
                        IsLanguageChangeForbidden = deviceData.AdditionalHeadsetState.IsLanguageChangeForbidden,
                        HasChargeCase = deviceData.HasChargeCase,
                        DeviceEncryption = deviceData.DeviceEncryption,
                    };
                    return info;
                }));
            }

            // The loop runs on a pool thread until cancellationToken is cancelled and is the only
            // consumer of the queue, so every notification-driven event handler runs there.
            // Passing CancellationToken.None lets the task start even if the token is already
            // cancelled, in which case the loop exits at once.
            await Task.Run(() =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (this.notifications.TryDequeue(out var notification))
                    {
                        this.ProcessBusNotification(notification);
                    }
                    else
                    {
                        // Blocks until a notification is signalled or the token's wait handle is
                        // set; the loop condition then decides whether to continue.
                        WaitHandle.WaitAny([this.notificationsAvailable, cancellationToken.WaitHandle]);
                    }
                }
            }, CancellationToken.None); // ensure dequeueing notification is not stopped
        }

        /// <summary>
        /// Queues a device notification for processing
        /// </summary>
        private void OnBusNotification(string data)
        {
            // Runs on the native callback thread and only enqueues and signals, which keeps all
            // parsing and event raising on the loop thread.
            this.notifications.Enqueue(data);
            _ = this.notificationsAvailable.Set();
        }

        private void ProcessBusNotification(string data)
        {
            // Parses the payload twice: first as BusNotification to read DeviceId and Event, then
            // as the event's specific type. Every exception inside is caught and logged with the
            // raw data, so a bad notification never stops the loop.
            using var perfLogger = new PerformanceLogger(this.logger, nameof(ProcessBusNotification));

            string deviceId = string.Empty;
            try
            {
                // An empty string is reported as an error instead of being deserialized.
                if (data.Length <= 0)
                {
                    throw new Exception("Notification contains no data");
                }

                var notification = System.Text.Json.JsonSerializer.Deserialize<BusNotification>(data, DefaultJsonOptions.Deserialize)
                    ?? throw new Exception("Base notification could not be parsed");

                deviceId = notification.DeviceId;
                if (!supportedNotifications.Contains(notification.Event))
                {
                    LogNotificationError(deviceId, "Received unsupported " + notification.Event + " notification", "Unsupported", data);
                    return;
                }

                if (notification.Event == DeviceSettingChangedNotification)
                {
                    var settingChangeNotification = System.Text.Json.JsonSerializer.Deserialize<BusSettingChangeNotification>(data, DefaultJsonOptions.Deserialize)
                        ?? throw new Exception("Setting change notification could not be parsed");

                    // Rejects a missing notification body, or one equal to a default-constructed
                    // Notification.
                    if (settingChangeNotification.Notification == null || settingChangeNotification.Notification == new Notification())
                    {
                        throw new Exception("Setting change notification contains no notification data");
                    }

                    this.ProcessSettingChangeNotification(settingChangeNotification);
                }
                else if (notification.Event == CallControlNotification)
                {
                    var callControlNotification = System.Text.Json.JsonSerializer.Deserialize<BusCallControlNotification>(data, DefaultJsonOptions.Deserialize)
                        ?? throw new Exception("CallControl  notification could not be parsed");

                    this.ProcessCallControlNotification(callControlNotification);
                    return;
                }
                else if (notification.Event == SystemEventNotification)
                {
                    var systemEventNotification = System.Text.Json.JsonSerializer.Deserialize<DeviceSystemEventNotification>(data, DefaultJsonOptions.Deserialize)
                        ?? throw new Exception("System event notification could not be parsed");

                    if (this.logger.IsEnabled(LogLevel.Trace))
                    {
                        this.logger.LogTrace("[{DeviceId:l}] Device system event data: {Data:l}", systemEventNotification.DeviceId, Logger.RemoveFormatting(data));
                    }

                    this.ProcessDeviceSystemEvent(systemEventNotification);
                    return;
                }
                else
                {
                    var deviceNotification = System.Text.Json.JsonSerializer.Deserialize<BusDeviceNotification>(data, DefaultJsonOptions.Deserialize)
                        ?? throw new Exception("Device notification could not be parsed");

                    // Likewise rejects device notifications whose Data is null or equal to a
                    // default BusDeviceData.
                    if (deviceNotification.Data == null || deviceNotification.Data == new BusDeviceData())
                    {
                        throw new Exception("Device notification contains incorrect device data");
                    }

                    if (this.logger.IsEnabled(LogLevel.Trace))
                    {
                        this.logger.LogTrace("[{DeviceId:l}] Device notification data: {Data:l}", deviceNotification.DeviceId, Logger.RemoveFormatting(data));
                    }

                    this.ProcessDeviceNotification(deviceNotification);
                }
                return;
            }
            catch (Exception ex)
            {
                // deviceId is still empty when the failure happened before the base notification
                // was parsed, or when it carried no DeviceId. That selects the unknown-device log
                // format.
                LogNotificationError(deviceId, "Error while processing notification", "Incorrect", data, ex);
                return;
            }

        }

        /// <summary>
        /// Logs at Error when an exception is given and Error is enabled, otherwise at Warning if
        /// that is enabled. The raw payload is logged separately at Debug with formatting removed,
        /// and it is shown as EMPTY when nothing is left.
        /// </summary>
        private void LogNotificationError(string deviceId, string message, string type, string data, Exception ex = null)
        {
            var noDeviceId = string.IsNullOrWhiteSpace(deviceId);

            if (ex != null && this.logger.IsEnabled(LogLevel.Error))
            {
                if (noDeviceId)
                {
                    this.logger.LogError(ex, message);
                }
                else
                {
                    this.logger.LogError(ex, "[{DeviceId:l}] {Message:l}", deviceId, message);
                }
            }
            else if (this.logger.IsEnabled(LogLevel.Warning))
            {
                if (noDeviceId)
                {
                    this.logger.LogWarning(message);
                }
                else
                {
                    this.logger.LogWarning("[{DeviceId:l}] {Message:l}", deviceId, message);
                }
            }

            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                data = Logger.RemoveFormatting(data);
                if (string.IsNullOrEmpty(data))
                {
                    data = "EMPTY";
                }

                if (noDeviceId)
                {
                    this.logger.LogDebug("{Type:l} notification for unknown device: {Data:l}", type, data);
                }
                else
                {
                    this.logger.LogDebug("[{DeviceId:l}] {Type:l} notification: {Data:l}", deviceId, type, data);
                }
            }
        }

        private void ProcessDeviceNotification(BusDeviceNotification deviceNotification)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(ProcessDeviceNotification) + " for {DeviceId} with event {Event}", deviceNotification.DeviceId, deviceNotification.Event);

            var busDeviceId = deviceNotification.DeviceId;
            var deviceData = deviceNotification.Data;
            var deviceName = string.IsNullOrWhiteSpace(deviceData.DeviceName) ? string.Empty : deviceData.DeviceName;

            var deviceVendorId = Int.FromHexString(deviceData.DeviceVendorId) ?? 0;
            var deviceProductId = Int.FromHexString(deviceData.DeviceProductId) ?? 0;

            // Devices recognized by AppleDevices.IsAppleDevice from their vendor ID are dropped
            // before any map is touched or any event is raised.
            if (AppleDevices.IsAppleDevice(deviceVendorId))
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Recognized apple device with system name: {SystemName}, Pid: {Pid} and Vid: {Vid}, ignoring", deviceName, deviceProductId, deviceVendorId);
                }
                return;
            }

            var deviceHeadsetPid = Int.FromHexString(deviceData.AdditionalHeadsetState.HeadsetPid) ?? 0;

            // The handle map follows the notification: a detach removes the handle, while attach
            // and update add or overwrite its path, VID and PID.
            if (deviceNotification.Event == DeviceDetachedNotification)
            {
                this.deviceHandleToPathVidPid.Remove(deviceNotification.DeviceHandle, out _);
            }
            else
            {
                this.deviceHandleToPathVidPid[deviceNotification.DeviceHandle] = new(busDeviceId, deviceVendorId, deviceProductId);
            }

            var info = new DeviceNotificationData
            {
                BusDeviceId = busDeviceId,
                ParentBusDeviceId = deviceNotification.ParentDeviceId,
                Connection = deviceData.Enumerator,
                Name = deviceData.DeviceName ?? string.Empty,
                Vid = deviceVendorId,
                Pid = deviceProductId,
                HeadsetPid = deviceHeadsetPid,
                State = deviceData.DeviceState,
                Enumerator = deviceData.Enumerator,
                Library = deviceData.DeviceLib ?? string.Empty,
                Interface = deviceData.Interface ?? string.Empty,
                HandledBy = deviceNotification.HandledBy ?? string.Empty,
                DfuProtocol = deviceData.DfuProtocol,
                SerialNumber = deviceData.SerialNumber ?? string.Empty,
                Address = deviceData.DeviceAddress ?? string.Empty,
                DeviceType = deviceData.DeviceType,
                IsAbleToBePrimaryForCallControl = deviceData.IsAbleToBePrimaryForCallControl,
                IsLanguageChangeForbidden = deviceData.AdditionalHeadsetState.IsLanguageChangeForbidden,
                HasChargeCase = deviceData.HasChargeCase,
                MultiComponentState = deviceData.MultiComponentState == null ? null :
                new MultiComponentState
                {
                    LeftEarbud = deviceData.MultiComponentState.LeftEarbud,
                    RightEarbud = deviceData.MultiComponentState.RightEarbud
                },
                DeviceEncryption = deviceData.DeviceEncryption
            };

            // Stored before the switch, so a detach first adds the entry that OnDeviceDetached
            // then removes. A device already present keeps its first stored data, and the
            // duplicate is only logged.
            this.StoreParentInfo(info);

            // Internal bookkeeping runs before each event is raised, so handlers already see the
            // lock entry, the parent details and the cleared cache.
            switch (deviceNotification.Event)
            {
                case DeviceAttachedNotification:
                    this.OnDeviceAttachedOrUpdated(info);
                    this.Attached?.Invoke(info);
                    break;
                case DeviceDetachedNotification:
                    this.OnDeviceDetached(info);
                    this.Detached?.Invoke(info);
                    break;
                case DeviceUpdatedNotification:
                    this.OnDeviceAttachedOrUpdated(info);
                    this.Updated?.Invoke(info);
                    break;
            }
        }

        private void ProcessCallControlNotification(BusCallControlNotification callControlNotification)
        {
            this.CallControlEventReceived?.Invoke(callControlNotification.Method, callControlNotification.Notification);
        }

        /// <summary>
        /// A setting without a name or value throws, and ProcessBusNotification logs it. Valid
        /// settings go through the debouncer, keyed by the device ID.
        /// </summary>
        private void ProcessSettingChangeNotification(BusSettingChangeNotification settingChangeNotification)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(ProcessSettingChangeNotification) + " for {DeviceId}", settingChangeNotification.DeviceId);

            var busDeviceId = settingChangeNotification.DeviceId;
            ValidateReceivedSettingValue(settingChangeNotification.Notification.Setting);

            this.DebounceAndTriggerSettingChangedEvent(busDeviceId, settingChangeNotification.Notification.Setting);
        }

        private void ProcessDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
        {
            // A missing link anywhere along Notification.Event.EventData throws. The message
            // includes the notification type when one is available.
            if (deviceStatusChangeEvent?.Notification?.Event?.EventData == null)
            {
                throw new Exception("System event notification of type: " + deviceStatusChangeEvent?.Notification?.Type + " contains no event data");
            }

            this.SystemEvent?.Invoke(deviceStatusChangeEvent);
        }

        private void OnDeviceAttachedOrUpdated(DeviceNotificationData data)
        {
            // Create a entry To be used for lock
            if (!this.devicePathToSettingsLock.ContainsKey(data.BusDeviceId))
            {
                // An existing lock object is kept, so requests already waiting on it stay
                // serialized with new ones.
                this.devicePathToSettingsLock[data.BusDeviceId] = new();
            }
            // if this child device is attached, obtain and set the parents vidpid & serial numbers 
            if (!string.IsNullOrEmpty(data.ParentBusDeviceId) && this.mapOfParentChildDeviceEvents.ContainsKey(data.ParentBusDeviceId))
            {
                // Copies the stored parent's VID, PID, serial number and connection onto the child
                // before the event is raised. If the parent's notification has not been stored
                // yet, these fields stay unset.
                var parentData = this.mapOfParentChildDeviceEvents[data.ParentBusDeviceId];
                data.ParentVid = parentData.Vid;
                data.ParentPid = parentData.Pid;
                data.ParentSerialNumber = parentData.SerialNumber;
                data.ParentConnection = parentData.Connection;
            }
        }

        private void OnDeviceDetached(DeviceNotificationData data)
        {
            // After removal, device-scoped async requests for this path fail at the lock lookup
            // until the device is attached again. The device's cached settings metadata is cleared
            // as well.
            this.devicePathToSettingsLock.Remove(data.BusDeviceId, out _);
            _ = this.mapOfParentChildDeviceEvents.Remove(data.BusDeviceId);
            this.settingsMetadataCache.ClearCache(data.BusDeviceId);
        }

        private void StoreParentInfo(DeviceNotificationData data)
        {
            try
            {
                // Dictionary.Add throws ArgumentException on a duplicate key; that exception is
                // caught and logged, and the earlier entry stays in place.
                this.mapOfParentChildDeviceEvents.Add(data.BusDeviceId, data);
            }
            catch (ArgumentException)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError("Key already exists in mapOfDeviceEvents Dictionary");
                }
            }
        }

        /// <summary>
        /// Creates a device event listener
        /// </summary>
        /// <exception cref="Exception">thrown in case of PolyBus DLL call failure</exception>
        private void CreateDeviceEventListener()
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(CreateDeviceEventListener));

            // Native code keeps only a function pointer, so this field is what keeps the delegate
            // reachable while the DLL may still call it.
            this.deviceNotificationCallback = new BusDeviceNotificationCallback(OnBusNotification);
            CheckErrorCode(this.dll.poly_bus_register_notification_callback(this.deviceNotificationCallback), "failed to register device event callback");
        }

        private byte[] FindDeviceFirmwareVersion(string path, uint bufferSize)
        {
            // Reads four candidates. Failures in the two setting reads come back as empty strings,
            // and the generic reads come back as empty settings.
            var setId = this.GetSettingValueAsString(path, "Set ID");
            var deviceInfoVersionSw = this.GetSettingValueAsString(path, "Device Info Version SW");
            var firmwareVersionGenericSetting = GetGenericSetting(path, "Firmware Version")?.Value?.ToString();
            var firmwareVersionsList = GetGenericSetting(path, "firmwareVersionsList")?.Value?.ToString();

            var devicesFirmwareVersion = string.Empty;

            // Only the setId property of the JSON list is used. Invalid JSON throws here, and the
            // exception propagates out of GetProperty.
            if(!string.IsNullOrEmpty(firmwareVersionsList))
            {
                using var jsonDoc = JsonDocument.Parse(firmwareVersionsList);
                var root = jsonDoc.RootElement;
                if(root.TryGetProperty("setId", out JsonElement setIdElement))
                {
                    devicesFirmwareVersion = setIdElement.GetString();
                }
            }
            this.logger.LogDebug("Read \"Set ID\":\"{SetId}\", components \"Set ID\":\"{firmwareVersionSetId}\", \"Device Info Version SW\":\"{DeviceInfoVersionSw}\", \"Firmware Version\":\"{FirmwareVersion}\" for path \"{Path}\"", setId, devicesFirmwareVersion, deviceInfoVersionSw, firmwareVersionGenericSetting, path);

            // Priority order is the Set ID setting, the setId from the list, Device Info Version
            // SW, then the Firmware Version generic setting. The first non-blank value wins; for
            // example, a blank Set ID and a list whose setId is 1.2 give 1.2.
            string[] deviceFirmwareVersions = [setId, devicesFirmwareVersion, deviceInfoVersionSw, firmwareVersionGenericSetting];
            var deviceFirmwareVersion = deviceFirmwareVersions.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (string.IsNullOrWhiteSpace(deviceFirmwareVersion))
            {
                // When no version is found, a zero-filled buffer of bufferSize is returned, which
                // GetProperty trims to an empty string.
                return new byte[(int)bufferSize];
            }

            return Encoding.UTF8.GetBytes(deviceFirmwareVersion);
        }

        private byte[] ReadFirmwareComponentsVersions(string path, uint bufferSize)
        {
            //check the cache for list of firmware versions
            var firmwareVersionsListSetting = GetGenericSetting(path, "firmwareVersionsList");
            // A non-blank firmwareVersionsList generic setting is returned as is, without the
            // native call.
            var firmwareVersionsList = GetGenericSettingValueAsString(firmwareVersionsListSetting);
            if (!string.IsNullOrWhiteSpace(firmwareVersionsList))
            {
                return Encoding.UTF8.GetBytes(firmwareVersionsList);
            }
            // Otherwise the handle is looked up by path, throwing ArgumentException if it is
            // unknown, and the DLL writes into a bufferSize array. The whole array is returned,
            // and GetProperty trims its zero padding.
            var deviceHandle = this.GetDeviceHandle(path);
            var firmwareVersion = new byte[bufferSize];
            var actualLength = 0u;

            //otherwise obtain it directly from the device
            CheckErrorCode(this.dll.poly_dfu_get_detailed_version(this.context, deviceHandle, bufferSize, firmwareVersion, ref actualLength), "could not get firmware version");
            return firmwareVersion;
        }

        private byte[] ReadProperty(string path, DeviceProperty property, uint bufferSize)
        {
            // An unmapped property is looked up with an empty name, and a missing setting yields
            // empty bytes.
            var foundProperty = this.GetGenericSetting(path, DevicePropertyToSettingName(property));
            var propertyValue = GetGenericSettingValueAsString(foundProperty);
            return Encoding.UTF8.GetBytes(propertyValue);
        }

        private async Task<TResponse> SendBusRequestAndGetResponseAsync<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
            where TRequest : BusRequest
            where TResponse : BusResponse
        {
            return await Task.Run(() =>
            {
                // Serializes requests per device on the lock object for request.DeviceId. The
                // indexer throws if the path has no entry, either never seen or already detached,
                // and a null DeviceId throws as well. The token is checked again after the lock is
                // acquired, so a request that had to wait is not sent once cancelled.
                lock (this.devicePathToSettingsLock[request.DeviceId])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return SendBusRequestAndGetResponse<TRequest, TResponse>(request);
                }
            }, cancellationToken);
        }

        private async Task<TResponse> SendCallControlRequestAndGetResponseAsync<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
            where TRequest : BusRequest
            where TResponse : BusResponse
        {
            return await Task.Run(() =>
            {
                // Call control requests carry no DeviceId, so they skip the per-device lock and
                // are not serialized against device requests.
                cancellationToken.ThrowIfCancellationRequested();
                return SendBusRequestAndGetResponse<TRequest, TResponse>(request);
            }, cancellationToken);
        }

        /// <summary>
        /// Allocates source and destination memory, sends request, receives response, deserializes response
        /// </summary>
        /// <typeparam name="TRequest">specific request type</typeparam>
        /// <typeparam name="TResponse">specific response type</typeparam>
        /// <param name="request">request to be sent</param>
        /// <param name="logId">optional logging identifier</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private TResponse SendBusRequestAndGetResponse<TRequest, TResponse>(TRequest request, string logId = null)
            where TRequest : BusRequest
            where TResponse : BusResponse
        {
            var serializedRequest = SerializeRequest(request);
            // Guards against an empty payload. Even an empty JSON object plus the zero terminator
            // is three bytes.
            if (serializedRequest.Length < 2)
            {
                throw new ArgumentException("request array is too short");
            }

            var busResponsePointer = IntPtr.Zero;
            // The DLL allocates the response and returns a pointer. The response is read as UTF-8
            // and freed immediately, before any parsing.
            CheckErrorCode(this.dll.poly_bus_request(serializedRequest, ref busResponsePointer), "sending request failed");
            var serializedResponse = this.dll.poly_bus_get_utf8(busResponsePointer);
            this.dll.poly_bus_free(busResponsePointer);

            // Response tracing needs a DeviceId, a logId and Trace enabled. In this class, only
            // GetGenericSettings passes a logId.
            if (!string.IsNullOrWhiteSpace(request.DeviceId) && !string.IsNullOrWhiteSpace(logId) && this.logger.IsEnabled(LogLevel.Trace))
            {
                this.logger.LogTraceOnChange(this.responseMessagesHashCache, logId + "_" + request.DeviceId, "[{0:l}] Received PolyBus response: {1:l}", request.DeviceId, Logger.RemoveFormatting(serializedResponse));
            }

            if (string.IsNullOrWhiteSpace(serializedResponse))
            {
                throw new InvalidOperationException("response is empty or null");
            }

            // The reply is parsed first as the base BusResponse, so the success flag is checked
            // the same way for every response type. Only after that is it parsed again as
            // TResponse.
            var baseResponse = System.Text.Json.JsonSerializer.Deserialize<BusResponse>(serializedResponse, DefaultJsonOptions.Deserialize)
                ?? throw new InvalidOperationException("response could not be deserialized into BusResponse");
            CheckResponseForErrors(baseResponse);

            var response = System.Text.Json.JsonSerializer.Deserialize<TResponse>(serializedResponse, DefaultJsonOptions.Deserialize);

            if (response == null)
            {
                throw new InvalidOperationException("response could not be deserialized into " + typeof(TResponse).Name);
            }

            return response;
        }

        private void CheckResponseForErrors(BusResponse response)
        {
            // An unsuccessful response throws with the bus error message, or with "unknown error"
            // when that message is blank.
            if (!response.Successful)
            {
                throw new InvalidOperationException("operation unsuccessful, " + (string.IsNullOrWhiteSpace(response.ErrorMessage) ? "unknown error" : response.ErrorMessage));
            }
        }

        /// <summary>
        /// Gets deviceId handle from deviceId info cache or throws an exception when it is not found
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private int GetDeviceHandle(string path)
        {
            // Linear search of the handle map by path. When nothing matches, FirstOrDefault
            // returns a default pair whose Key is 0, so a handle of 0 is treated as not found.
            var handle = this.deviceHandleToPathVidPid.FirstOrDefault((keyValue) =>
            {
                var (devicePath, _, _) = keyValue.Value;
                return devicePath == path;
            }).Key;

            if (handle == 0)
            {
                throw new ArgumentException("Device with path " + path + " does not exist");
            }

            return handle;
        }

        /// <summary>
        /// Serialize request and append DLL separator '\0'
        /// </summary>
        /// <typeparam name="T">request type</typeparam>
        /// <param name="request">request instance</param>
        /// <returns>serialized request with separator</returns>
        private static byte[] SerializeRequest<T>(T request) where T : BusRequest
        {
            // Uses the bus serializer options and appends one zero byte as the terminator for the
            // DLL.
            var serializedRequest = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(request, DefaultJsonOptions.SerializeForDeviceBus);
            return serializedRequest.Append((byte)0).ToArray();
        }

        /// <summary>
        /// Checks if PolyBus DLL function returned with failure
        /// </summary>
        /// <param name="errorCode">DLL function's return value</param>
        /// <param name="message">message to be prepended</param>
        /// <exception cref="Exception">when errorCode indicates error</exception>
        private static void CheckErrorCode(PolyBusDllResult errorCode, string message)
        {
            // The switch only builds text; whether to throw depends on the integer value alone.
            // Any nonzero code throws, including values outside the enum, which read "Unknown
            // result". The message has the form: message, text (code).
            var errorCodeString = errorCode switch
            {
                PolyBusDllResult.Success => "operation finished successfully",
                PolyBusDllResult.Failure => "operation failed",
                PolyBusDllResult.BufferTooSmall => "buffer too small",
                PolyBusDllResult.IllegalArgument => "illegal argument",
                PolyBusDllResult.NotFound => "not found",
                PolyBusDllResult.NotSupported => "not supported",
                PolyBusDllResult.DataNotAvailable => "data not available",
                PolyBusDllResult.Busy => "busy",
                PolyBusDllResult.UsageNotFound => "usage not found",
                PolyBusDllResult.NotImplemented => "not implemented",
                PolyBusDllResult.InvalidProductSerialNumber => "invalid product serial number",
                PolyBusDllResult.InvalidProductBuildNumber => "invalid product build number",
                PolyBusDllResult.InvalidReference => "invalid reference",
                PolyBusDllResult.InvalidPointer => "invalid pointer",
                PolyBusDllResult.InvalidHandle => "invalid handle",
                PolyBusDllResult.InvalidDeviceHandle => "invalid device handle",
                PolyBusDllResult.InvalidDeviceApi => "invalid device api",
                PolyBusDllResult.HidDeviceError => "hid device error",
                PolyBusDllResult.SystemError => "system error",
                PolyBusDllResult.NoMemory => "no memory",
                PolyBusDllResult.NotEnoughMemory => "not enough memory",
                PolyBusDllResult.AccessDenied => "access denied",
                PolyBusDllResult.SharingViolation => "sharing violation",
                PolyBusDllResult.Timeout => "timeout",
                PolyBusDllResult.BladeRunnerNotSupported => "blade runner not supported",
                PolyBusDllResult.BladeRunnerProtocolError => "blade runner protocol error",
                PolyBusDllResult.BladeRunnerResultException => "blade runner result exception",
                PolyBusDllResult.BladeRunnerBadVersion => "blade runner bad version",
                PolyBusDllResult.BladeRunnerCancelled => "blade runner cancelled",
                PolyBusDllResult.BladeRunnerCanRepeat => "blade runner can repeat",
                PolyBusDllResult.HidWriteError => "hid write error",
                PolyBusDllResult.HidReadError => "hid read error",
                PolyBusDllResult.IoSystemError => "io system error",
                PolyBusDllResult.StdLibException => "stdlib exception",
                PolyBusDllResult.QueueCancelled => "queue cancelled",
                PolyBusDllResult.DeviceAlreadyExists => "device already exists",
                PolyBusDllResult.DeviceNotConnected => "device not connected",
                PolyBusDllResult.ServiceClosed => "service closed",
                PolyBusDllResult.JsonSyntaxError => "json syntax error",
                PolyBusDllResult.JsonInvalidRequestList => "json invalid request list",
                PolyBusDllResult.JsonInvalidRequest => "json invalid request",
                _ => "Unknown result"
            };

            if ((int)errorCode != 0)
            {
                throw new InvalidOperationException($"{message}, {errorCodeString} ({(int)errorCode})");
            }
        }

        /// <summary>
        /// Converts device property enum to a valid device setting name.
        /// </summary>
        /// <param name="deviceProperty">device property enum</param>
        /// <returns>device setting name</returns>
        private static string DevicePropertyToSettingName(DeviceProperty deviceProperty)
        {
            // Maps each property to the generic setting name used on the bus; any property not
            // listed yields an empty string.
            return deviceProperty switch
            {
                DeviceProperty.ProductId => "product_id",
                DeviceProperty.VendorId => "vendor_id",
                DeviceProperty.ProductName => "product_name",
                DeviceProperty.ManufacturerName => "manufacturer",
                DeviceProperty.SerialNumberGenes => "Serial Number",
                DeviceProperty.SerialNumberTattoo => "Serial Number Tattoo",
                DeviceProperty.BuildCode => "Build Code",
                DeviceProperty.VersionNumber => "product_version",
                DeviceProperty.BladeRunnerAddress => "Bladerunner Address",
                DeviceProperty.ParentId => "Product Parent ID",
                DeviceProperty.FirmwareComponentsVersions => "Firmware Version",
                DeviceProperty.DeviceState => "Device State",
                DeviceProperty.DeviceType => "device_type",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Gets Generic setting value as string
        /// </summary>
        /// <param name="setting">Generic setting</param>
        /// <returns>Generic setting value or string.Empty if setting value is null</returns>
        private static string GetGenericSettingValueAsString(GenericSetting setting)
        {
            // A null setting or null value gives an empty string; otherwise the result is the
            // value's ToString.
            if (setting == null || setting.Value == null)
            {
                return string.Empty;
            }

            return setting.Value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Checks if setting is not null and Name or Value is not empty
        /// </summary>
        /// <param name="setting">setting instance</param>
        /// <exception cref="InvalidOperationException">received setting value is invalid</exception>
        private static void ValidateReceivedSettingValue(Setting setting)
        {
            // A setting is accepted when it has a non-blank name and at least one of Value and
            // ValueCompound; either one alone is enough.
            if (setting == null)
            {
                throw new InvalidOperationException("received setting is null");
            }

            if (string.IsNullOrWhiteSpace(setting.Name))
            {
                throw new InvalidOperationException("received setting has no name");
            }

            if (setting.ValueCompound == null && setting.Value == null)
            {
                throw new InvalidOperationException("received setting does not have a value nor a value compound");
            }
        }

        /// <summary>
        /// Builds a common bus Get Setting Request with increasing Request Id
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="settingsName"></param>
        /// <returns></returns>
        private static BusGetSettingRequest BuildBusGetSettingRequest(string deviceId, string settingsName)
        {
            // requestId is static and shared by all instances. Interlocked.Increment gives each
            // request a unique ID across threads, starting at 2 because the field begins at 1.
            return new BusGetSettingRequest
            {
                Method = "GET",
                RequestId = Interlocked.Increment(ref requestId),
                DeviceId = deviceId,
                ResourceId = "/device/settings",
                Params = new BusGetSettingParams() { Name = settingsName }
            };
        }

        /// <summary>
        /// Builds a common bus Request with increasing Request Id
        /// </summary>
        /// <param name="method"></param>
        /// <param name="deviceId"></param>
        /// <param name="resourceId"></param>
        /// <param name="requestParams"></param>
        /// <returns></returns>
        private static BusRequest BuildBusRequest(string method, string deviceId, string resourceId, BusRequestParams requestParams = null)
        {
            // Params stays null unless passed in; GetVersion, Reboot, Reset and the DFU calls pass
            // none.
            return new BusRequest
            {
                Method = method,
                RequestId = Interlocked.Increment(ref requestId),
                DeviceId = deviceId,
                ResourceId = resourceId,
                Params = requestParams
            };
        }

        /// <summary>
        /// Builds a common bus List Generic Setting Request with increasing Request Id
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        private static BusRequest BuildBusListGenericSettingRequest(string deviceId)
        {
            // A LIST on /device/generic with no parameters. GetGenericSettings reads every generic
            // setting of the device from its reply.
            return new BusRequest
            {
                Method = "LIST",
                RequestId = Interlocked.Increment(ref requestId),
                DeviceId = deviceId,
                ResourceId = "/device/generic"
            };
        }

        /// <summary>
        /// Builds a common bus List Setting Request with increasing Request Id
        /// </summary>
        /// <param name="deviceId">Callers are responsible to lock this device ID before performing the operation</param>
        /// <param name="includeCurrentSettingValues">setting this flag sets whether GetValues of the settings that have it</param>
        /// <returns></returns>
        private static BusRequest BuildBusListSettingRequest(string deviceId, bool includeCurrentSettingValues)
        {
            // GetValues controls whether current values come back with the metadata.
            return new BusRequest
            {
                Method = "LIST",
                RequestId = Interlocked.Increment(ref requestId),
                DeviceId = deviceId,
                ResourceId = "/device/settings",
                Params = new BusRequestParams
                {
                    GetValues = includeCurrentSettingValues
                }
            };
        }

        /// <summary>
        /// Builds a common bus Request with increasing Request Id
        /// </summary>
        /// <param name="deviceSettingRequestData"></param>
        /// <returns></returns>
        private static BusSetSettingRequest BuildBusSetSettingRequest(DeviceSettingRequestData deviceSettingRequestData)
        {
            // The path becomes the DeviceId, which is also the key
            // SendBusRequestAndGetResponseAsync locks on. Value, compound value and AutoMode are
            // sent as given.
            return new BusSetSettingRequest
            {
                Method = "SET",
                RequestId = Interlocked.Increment(ref requestId),
                DeviceId = deviceSettingRequestData.Path,
                ResourceId = "/device/settings",
                Params = new BusSetSettingParams
                {
                    Name = deviceSettingRequestData.SettingName,
                    AutoMode = deviceSettingRequestData.AutoMode,
                    Value = deviceSettingRequestData.SettingValue,
                    ValueCompound = deviceSettingRequestData.SettingValueCompound,
                }
            };
        }

        /// <summary>
        /// Get setting with the specified name for the device and return the value as a string. 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="settingName"></param>
        /// <returns></returns>
        private string GetSettingValueAsString(string path, string settingName)
        {
            // Blocks on the async read with .Result and returns an empty string for any failure,
            // including unsupported settings, so FindDeviceFirmwareVersion can fall through to its
            // next candidate.
            try
            {
                var setting = GetSettingAsync(path, settingName, CancellationToken.None).Result;
                return setting?.Value?.ToString() ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        #region call control endpoints.

        public async Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken)
        {
            try
            {
                // No DeviceId is set, which matches the lock-free call control send path.
                var resourceUrl = "/extension/legacyhost/callcontrol/GetPrimaryDevice";
                var request = new BusRequest
                {
                    Method = "POST",
                    RequestId = Interlocked.Increment(ref requestId),
                    ResourceId = resourceUrl
                };

                var json = System.Text.Json.JsonSerializer.Serialize(request, DefaultJsonOptions.SerializeForDeviceBus);
                // The response content is discarded; only a failure matters, and it is wrapped
                // below with the message only.
                _ = await SendCallControlRequestAndGetResponseAsync<BusRequest, BusResponse>(request, cancellationToken);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not call control message, " + exception.Message);
            }
        }

        public async Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken)
        {
            try
            {
                var resourceUrl = "/extension/legacyhost/callcontrol/SetPrimaryDevice";
                // The target device travels in Payload.DeviceId rather than in the request's own
                // DeviceId.
                var request = new BusCallControlSetPrimaryDevice
                {
                    Method = "POST",
                    RequestId = Interlocked.Increment(ref requestId),
                    ResourceId = resourceUrl,
                    Payload = new BusSetPrimaryDevice
                    {
                        DeviceId = path
                    }
                };

                var json = System.Text.Json.JsonSerializer.Serialize(request, DefaultJsonOptions.SerializeForDeviceBus);

                _ = await SendCallControlRequestAndGetResponseAsync<BusCallControlSetPrimaryDevice, BusResponse>(request, cancellationToken);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not call control message, " + exception.Message);
            }
        }

        public async Task SendAERSEventSettingAsync(BusAERSEventSetting busAERSEventSetting, CancellationToken cancellationToken)
        {
            try
            {
                var resourceUrl = "/extension/legacyhost/callcontrol/SetAERSSettings";

                // The caller's settings object is sent as given under AERSSetting, through the
                // same lock-free path and error wrapping as the other call control requests.
                var request = new BusCallControlAERSEventSetting
                {
                    Method = "POST",
                    RequestId = Interlocked.Increment(ref requestId),
                    ResourceId = resourceUrl,
                    AERSSetting = busAERSEventSetting
                };

                var json = System.Text.Json.JsonSerializer.Serialize(request, DefaultJsonOptions.SerializeForDeviceBus);

                _ = await SendCallControlRequestAndGetResponseAsync<BusCallControlAERSEventSetting, BusResponse>(request, cancellationToken);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not call control message, " + exception.Message);
            }
        }
        #endregion
    }
}
