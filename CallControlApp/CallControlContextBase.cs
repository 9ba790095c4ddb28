/*
 * Connects the local softphone plugins to the LCS service over a JSON message client. The
 * constructor wires three inputs: blocking event-bus handlers for plugin events, call manager
 * callbacks, and one message-client handler per LCS message type; it then starts the client. On
 * connect the class registers itself. On the registration reply it resets the device repository,
 * requests the device list and reports every supported plugin. Each device message updates
 * lcsDeviceRepository and then re-runs the Teams and Zoom active-device selection. That selection
 * writes plugin2ActiveDevice, which OnCallControlEvent reads to attach an LCS device path to each
 * outgoing call event.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.Events;
using CallControl.LcsDevices;
using CallControl.Plugins;
using CallControl.Softphones;
using LensControlService.Events;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.Messaging;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// This is the common message handing code for LCS and softphone plugins.
    /// </summary>
    public class CallControlContextBase
    {
        /// <summary>
        /// Used as the first part of the client name sent in RegisterClient.
        /// </summary>
        private readonly string AppName;
        /// <summary>
        /// Names the event-bus subscription and appears in the listener's log lines.
        /// </summary>
        private readonly string AppContextName;

        /// <summary>
        /// Created in the constructor. The background listener task waits on it until
        /// gracefulShutdown is cancelled.
        /// </summary>
        private readonly ISubscription subscription;
        private readonly IBus eventBus;
        private readonly ILogger<CallControlContextBase> logger;

        private readonly IMessageClient<JsonMessage> messageClient;
        private readonly ILcsDeviceRepository lcsDeviceRepository;
        private readonly ISoftphonePluginManager pluginManager;
        private readonly IAudioDeviceWatcher deviceWatcher;
        /// <summary>
        /// Its token goes to SubscriptionEventListenerAsync, and Stop cancels it to end that wait.
        /// </summary>
        private readonly CancellationTokenSource gracefulShutdown = new();
        /// <summary>
        /// Set from the ClientRegistered reply and cleared on disconnect, so both stay empty until
        /// registration has completed.
        /// </summary>
        private string lcServiceName = string.Empty;
        private string lcServiceVersion = string.Empty;
        /// <summary>
        /// This is used as a session identifier for the app - it is sent with calls.
        /// Should be assigned when connecting/registering with LCService - see HandleServiceConnected()
        /// </summary>
        private string appSessionId = string.Empty;
        /// <summary>
        /// Its CallControlEvent and InCallStateChanged events are forwarded to LCS as CallEvent and
        /// InCall messages.
        /// </summary>
        private readonly ICallManager callManager;
        /// <summary>
        /// The device chosen for one plugin. SystemDevice is the local capture device from
        /// deviceWatcher and can be null when no capture device matched. DeviceId and DeviceName
        /// come either from the selection event or from the matched system device.
        /// </summary>
        private class ActiveAudioDevice
        {
            public IDevice? SystemDevice { get; init; }
            /// <summary>
            /// Defaults to Guid.Empty, but both places that create an entry set it explicitly.
            /// </summary>
            public Guid PluginId { get; init; } = Guid.Empty;
            public string DeviceName { get; init; } = string.Empty;
            public string DeviceId { get; init; } = string.Empty;
        }
        /// <summary>
        /// Keyed by plugin Guid; only the PluginGuid.ZOOM and PluginGuid.TEAMS keys are ever
        /// written here. Entries are replaced whole and never removed, so a plugin keeps its last
        /// entry even after a reset or a disconnect. Bus handlers, message handlers and call
        /// callbacks all reach it, and the concurrent dictionary lets them do so without an
        /// explicit lock.
        /// </summary>
        private ConcurrentDictionary<Guid, ActiveAudioDevice> plugin2ActiveDevice = new ConcurrentDictionary<Guid, ActiveAudioDevice>();
        /// <summary>
        /// These getters return empty strings before a ClientRegistered reply arrives and after a
        /// disconnect.
        /// </summary>
        public string GetLcsServiceName() { return lcServiceName; }
        public string GetLcsServiceVersion() { return lcServiceVersion; }
        /// <summary>
        /// The order matters. The bus handlers are registered before the listener task starts, and
        /// all message handlers and Connected/Disconnected hooks are attached before
        /// messageClient.Start, so nothing that arrives right after connecting lacks a handler.
        /// </summary>
        public CallControlContextBase(
            string appName,
            string appContextName,
            ILogger<CallControlContextBase> logger,
            IBus eventBus,
            IMessageClient<JsonMessage> messageClient,
            ILcsDeviceRepository lcsDeviceRepository,
            ISoftphonePluginManager pluginManager,
            IAudioDeviceWatcher devWatcher,
            ICallManager callManager
            )
        {
            AppName = appName;
            AppContextName = appContextName;
            this.logger = logger;
            this.messageClient = messageClient;
            this.lcsDeviceRepository = lcsDeviceRepository;
            this.pluginManager = pluginManager;
            this.eventBus = eventBus;
            // Each handler is registered as blocking on a subscription named by appContextName;
            // these handlers run while SubscriptionEventListenerAsync is waiting for events.
            this.subscription = this.eventBus.Subscribe(appContextName)
                                   .RegisterBlocking<ActiveDeviceSelected>(HandleActiveDeviceSelectedEvent)
                                   .RegisterBlocking<PluginStatusChanged>(HandlePluginStatusChangedEvent)
                                   .RegisterBlocking<ActiveDeviceRequested>(HandleActiveDeviceRequestedEvent);
            // The listener task is started and not stored. A failure inside it is rethrown into
            // that task, so it shows up only through the error log in
            // SubscriptionEventListenerAsync.
            Task.Run(async () =>
            {
                await this.SubscriptionEventListenerAsync(this.gracefulShutdown.Token);

            });
            deviceWatcher = devWatcher;
            this.callManager = callManager;
            // Call events are forwarded only for plugins that already have an entry in
            // plugin2ActiveDevice; see OnCallControlEvent.
            this.callManager.CallControlEvent += OnCallControlEvent;
            this.callManager.InCallStateChanged += OnInCallStateChanged;
            // Works together with HandleServiceConnected, which sends a fresh registration
            // whenever a connection is made.
            messageClient.ReconnectAutomatically = true;

            messageClient.Connected += HandleServiceConnected;
            messageClient.Disconnected += HandleServiceDisconnected;

            messageClient.RegisterMessageHandler<ClientRegistered>(HandleClientRegistered);
            messageClient.RegisterMessageHandler<DeviceList>(HandleDeviceList);
            messageClient.RegisterMessageHandler<DeviceUpdated>(HandleDeviceUpdated);
            messageClient.RegisterMessageHandler<DeviceAttached>(HandleDeviceAttached);
            messageClient.RegisterMessageHandler<DeviceDetached>(HandleDeviceDetached);
            messageClient.RegisterMessageHandler<SoftphonesRegistered>(HandleSoftphonesRegistered);
            messageClient.RegisterMessageHandler<SoftphoneControl>(HandleSoftphoneControl);


            // Called last, after every handler is wired. Connection is attempted from here, and
            // HandleServiceConnected then starts the registration exchange.
            messageClient.Start(); // Attempts to connect
        }
        /// <summary>
        /// Cancelling first ends the event-bus wait, and then the message client is stopped. The
        /// call manager handlers attached in the constructor stay attached.
        /// </summary>
        public void Stop()
        {
            this.gracefulShutdown.Cancel();
            messageClient?.Stop();
        }

        /// <summary>
        /// Drops the event when the plugin has no active-device entry. Otherwise it builds
        /// CallEventInfo and sends it to LCS. DeviceId comes from GetActiveDevicePath, so it is an
        /// LCS path from the Bluetooth match, else from the name match, else the raw stored
        /// DeviceId.
        /// </summary>
        private void OnCallControlEvent(CallInfo callInfo)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Sending call control event to LCS.");
            if (!plugin2ActiveDevice.ContainsKey(callInfo.PluginGuid))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning("There is no active device selected.");
                return;
            }

            // GetPlugin may return null; the null-conditional reads below then fill PluginId,
            // SoftphoneVersion and Source with empty strings.
            var activePlugin = this.pluginManager.GetPlugin(callInfo.PluginGuid);

            // DurationMilliseconds is copied as-is into Duration, and StateName goes into Name.
            CallEventInfo eventInfo = new CallEventInfo
            {
                CallId = callInfo.Id,
                DeviceId = this.GetActiveDevicePath(callInfo.PluginGuid),
                Direction = callInfo.Direction,
                Duration = callInfo.DurationMilliseconds,
                EventTime = DateTime.UtcNow.ToString("o"),
                LineType = callInfo.LineType,
                Name = callInfo.StateName,
                PluginId = activePlugin?.GetPluginId().ToString() ?? string.Empty,
                SessionId = this.appSessionId,
                SoftphoneVersion = activePlugin?.GetVersion() ?? string.Empty,
                Source = activePlugin?.GetName() ?? string.Empty,
                Type = callInfo.Type,
                UserAction = callInfo.UserAction
            };

            // The event details are wrapped in a CallEvent message because that is the type sent
            // to LCS.
            CallEvent message = new CallEvent()
            {
                CallEventInfo = eventInfo
            };
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation($"CallEventInfo: {eventInfo}");
            this.messageClient.Send(message);
        }

        /// <summary>
        /// Sends only the boolean state, with no plugin or device data, and does not check whether
        /// registration has completed.
        /// </summary>
        private void OnInCallStateChanged(bool isInCall)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Sending InCall state: {@isInCall} to LCS.", isInCall);

            var response = new InCall()
            {
                IsInCall = isInCall
            };

            messageClient.Send(response);
        }

        /// <summary>
        /// Awaits the subscription so that handler exceptions are observed. A normal return, for
        /// example after cancellation, is logged as a warning. An exception is logged and rethrown
        /// into the unobserved task started in the constructor.
        /// </summary>
        protected async Task SubscriptionEventListenerAsync(CancellationToken gracefulShutdownToken)
        {
            try
            {
                // Block so that exceptions are observed.
                await subscription.WaitForEventsAsync(gracefulShutdownToken);
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning("Finished executing {@AppContextName}", AppContextName);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(e, "Executing {@AppContextName} failed", AppContextName);
                throw;
            }
        }

        /// <summary>
        /// Builds the client name as AppName_sessionId_processId. For example, AppName "CallApp",
        /// session 1 and process 4321 give "CallApp_1_4321". It also stores appSessionId for later
        /// call events, subscribes to the seven message types whose handlers the constructor
        /// registered, and sends the registration. Exceptions are logged, not rethrown.
        /// </summary>
        private void HandleServiceConnected()
        {
            try
            {
                var servicename = this.AppName;
                var process = Process.GetCurrentProcess();
                // This is the operating-system session of the current process. Every CallEvent
                // sends it as SessionId, and it stays empty until the first connection.
                this.appSessionId = process.SessionId.ToString();
                var processId = process.Id.ToString();
                var clientName = servicename + "_" + appSessionId + "_" + processId;

                var appRegistration = new RegisterClient()
                {
                    Name = clientName
                };
                // These subscriptions mirror the RegisterMessageHandler calls in the constructor.
                // A type added to one list needs adding to the other, or its messages are either
                // never requested or never handled.
                appRegistration.SubscribeTo<ClientRegistered>();
                appRegistration.SubscribeTo<DeviceList>();
                appRegistration.SubscribeTo<DeviceUpdated>();
                appRegistration.SubscribeTo<DeviceAttached>();
                appRegistration.SubscribeTo<DeviceDetached>();
                appRegistration.SubscribeTo<SoftphonesRegistered>();
                appRegistration.SubscribeTo<SoftphoneControl>();
                this.messageClient.Send(appRegistration);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandleServiceConnected() exception: {@ex}", ex);
            }
        }


        /// <summary>
        /// Forgets the service identity and empties the device repository. plugin2ActiveDevice is
        /// left unchanged, so the next device messages re-run selection against stale entries.
        /// </summary>
        private void HandleServiceDisconnected()
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning("\"{@lcServiceName}\", Version {@lcServiceVersion} service disconnected!", this.lcServiceName, this.lcServiceVersion);
                this.lcServiceName = string.Empty;
                this.lcServiceVersion = string.Empty;
                this.lcsDeviceRepository.Reset();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandleServiceDisconnected() exception: {@ex}", ex);
            }
        }

        /// <summary>
        /// After registration, the steps run in order. The repository is reset, the service
        /// identity is recorded, and the device list is requested; its reply arrives in
        /// HandleDeviceList. Then the supported plugins are registered and one SoftphoneStatus is
        /// sent for each. Any exception stops the remaining steps and is only logged.
        /// </summary>
        private void HandleClientRegistered(ClientRegistered appRegistered)
        {
            try
            {
                // Clears devices from an earlier session so the DeviceList reply rebuilds the
                // repository from scratch.
                this.lcsDeviceRepository.Reset();
                this.lcServiceName = appRegistered.ServiceProductName;
                this.lcServiceVersion = appRegistered.ServiceVersion;
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Connected to \"{@lcServiceName}\", Version {@lcServiceVersion}", this.lcServiceName, this.lcServiceVersion);

                // Send a request for a list of devices.
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Send a request for a list of devices supported by the service.");
                this.messageClient.Send(new GetDeviceList());

                // Send a list of loaded plugins.
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Send list of loaded plugins (softphones).");

                // Read once here and enumerated twice: first for the RegisterSoftphones list and
                // then for the per-plugin status messages.
                var supportedPlugins = this.pluginManager.GetSupportedPluginsStates();
                var pluginList = new RegisterSoftphones();
                // Each plugin is registered by its Guid string and display name. LCS later refers
                // to it by that Id in SoftphonesRegistered and SoftphoneControl.
                foreach (var plugin in supportedPlugins)
                    pluginList.Softphones.Add(new RegisterSoftphonesEntry() { Id = plugin.Guid.ToString(), DisplayName = plugin.Name });
                this.messageClient.Send(pluginList);

                // Status is sent after the registration list, so each status refers to a plugin
                // LCS has already been told about.
                foreach (var plugin in supportedPlugins)
                {
                    var pluginStatus = new SoftphoneStatus()
                    {
                        Id = plugin.Guid.ToString(),
                        Enabled = plugin.IsEnabled,
                        Connected = plugin.IsConnectedToSoftphoneProcess
                    };
                    this.messageClient.Send(pluginStatus);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandleClientRegistered failed : {@ex}", ex);
            }
        }

        /// <summary>
        /// Replaces the whole repository, then recomputes both Teams and Zoom selection.
        /// SetZoomActiveDevice returns false and logs an error when Zoom has never selected a
        /// device; that result is ignored here.
        /// </summary>
        private void HandleDeviceList(DeviceList deviceList)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Received Device List Message:");
                // SetDevices runs before both selection calls because those calls read GetDevices.
                this.lcsDeviceRepository.SetDevices(deviceList);
                this.SetTeamsActiveDevice();
                this.SetZoomActiveDevice();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandleDeviceList() exception: {@ex}", ex);
            }
        }

        /// <summary>
        /// Same pattern as HandleDeviceList, but for one changed device: the repository is updated
        /// first, then both plugin selections are recomputed.
        /// </summary>
        private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
        {
            try
            {
                this.lcsDeviceRepository.UpdateDevice(deviceUpdated);
                this.SetTeamsActiveDevice();
                this.SetZoomActiveDevice();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandleDeviceUpdated() exception: {@ex}", ex);
            }

        }

        /// <summary>
        /// A newly attached device can make a Teams device available or match the stored Zoom
        /// selection, so both selections are recomputed after adding it.
        /// </summary>
        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            try
            {
                this.lcsDeviceRepository.AddDevice(deviceAttached);
                this.SetTeamsActiveDevice();
                this.SetZoomActiveDevice();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "HandleDeviceAttached() exception occurred.");
            }
        }

        /// <summary>
        /// After removal, a selection that relied on this device fails to match, and the Teams or
        /// Zoom active device is reset inside the Set methods.
        /// </summary>
        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            try
            {
                this.lcsDeviceRepository.RemoveDevice(deviceDetached);
                this.SetTeamsActiveDevice();
                this.SetZoomActiveDevice();

            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandleDeviceDetached() exception: {@ex}", ex);
            }
        }

        /// <summary>
        /// Applies the enabled flag for each listed plugin. An entry whose Id is not a Guid is
        /// skipped with a warning and the rest are still applied. EnablePlugin reports whether the
        /// state actually changed, and that result is only logged.
        /// </summary>
        private void HandleSoftphonesRegistered(SoftphonesRegistered registeredPlugins)
        {
            try
            {
                foreach (var item in registeredPlugins.Softphones)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                        logger.LogInformation("SoftphonesRegistered LCS message received - pluginId = {@Id}, isEnabled = {@Enabled}", item.Id, item.Enabled);
                    Guid pluginId;
                    try
                    {
                        // Guid.Parse throws on malformed text. The catch is per item, so one bad
                        // Id does not stop the loop.
                        pluginId = Guid.Parse(item.Id);
                    }
                    catch (Exception)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                            logger.LogWarning("HandleSoftphonesRegistered : Plugin id not a GUID: {@itemId}, ignored.", item.Id);
                        continue;
                    }

                    bool newState = item.Enabled;
                    var changed = this.pluginManager.EnablePlugin(pluginId, newState);
                    if (logger.IsEnabled(LogLevel.Information))
                        logger.LogInformation("Enabling plugin: {@pluginId}: with state: {@isEnabled}. Status changed: {@isChanged}.", pluginId, newState, changed);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "HandleSoftphonesRegistered failed");
            }

        }

        /// <summary>
        /// Handles a single plugin toggle. Unlike HandleSoftphonesRegistered, a malformed Id makes
        /// Guid.Parse throw into the outer catch, so the message is dropped after logging.
        /// </summary>
        private void HandleSoftphoneControl(SoftphoneControl softControl)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("SoftphoneControl LCS message received - pluginId = {@Id}, isEnabled = {@Enabled}", softControl.Id, softControl.Enabled);
                var pluginId = Guid.Parse(softControl.Id);
                var newState = softControl.Enabled;

                var changed = this.pluginManager.EnablePlugin(pluginId, newState);
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Enabling plugin: {@pluginId}: with state: {@isEnabled}. Status changed: {@isChanged}.", pluginId, newState, changed);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "HandleSoftphoneControl failed");
            }
        }

        /// <summary>
        /// Accepts only events for PluginGuid.ZOOM. It replaces the Zoom entry with the selected
        /// device, looks up the matching capture device by id, then tries to activate it. The entry
        /// is stored even when no capture device matches, with SystemDevice left null.
        /// </summary>
        private void HandleActiveDeviceSelectedEvent(ActiveDeviceSelected zoomSelectedDevice)
        {
            if (zoomSelectedDevice.PluginId != PluginGuid.ZOOM)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning($"HandleActiveDeviceRequestedEvent pluginId : {zoomSelectedDevice.PluginId} is not Zoom!");
                return;
            }
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("HandleActiveDeviceSelectedEvent(): PluginId:{@selectDeviceEventPluginId} Device: {@selectDeviceEventDeviceName}",
                    zoomSelectedDevice.PluginId, zoomSelectedDevice.DeviceName);
            // The key is always PluginGuid.ZOOM, and the earlier check makes it equal to PluginId
            // as well.
            plugin2ActiveDevice[PluginGuid.ZOOM] = new ActiveAudioDevice
            {
                PluginId = zoomSelectedDevice.PluginId,
                DeviceId = zoomSelectedDevice.DeviceId,
                DeviceName = zoomSelectedDevice.DeviceName,
                SystemDevice = this.GetActiveSystemDevice(zoomSelectedDevice.DeviceId)
            };
            this.SetZoomActiveDevice();
        }

        /// <summary>
        /// Forwards a plugin's enabled and connected state to LCS as a SoftphoneStatus, the same
        /// message shape HandleClientRegistered sends for each plugin on registration.
        /// </summary>
        private void HandlePluginStatusChangedEvent(PluginStatusChanged pluginStatus)
        {
            try
            {
                var pluginId = pluginStatus.PluginId;
                var isConnected = pluginStatus.IsConnected;
                var isEnabled = pluginStatus.IsEnabled;
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("HandlePluginStatusChangedEvent: PluginId : {@pluginId}, IsConnected : {@isConnected}, IsEnabled :{@isEnabled}",
                        pluginId, isConnected, isEnabled);

                var message = new SoftphoneStatus()
                {
                    Id = pluginId.ToString(),
                    Enabled = isEnabled,
                    Connected = isConnected,
                };

                messageClient.Send(message);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("HandlePluginStatusChangedEvent() exception: {@ex}", ex);
            }
        }
        /// <summary>
        /// Activates Zoom's selected device only when it also appears in the LCS list. The checks
        /// run in order: a Zoom entry exists, the LCS list is non-empty, a device path resolves, an
        /// LCS device has that path, and a system device is stored. The plugin's active device is
        /// reset on an empty list, an unmatched path or a missing system device, but not on an
        /// empty path or on a failed activation. Callers in this class ignore the bool it returns.
        /// </summary>
        private bool SetZoomActiveDevice()
        {
            if (!this.plugin2ActiveDevice.ContainsKey(PluginGuid.ZOOM))
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("SetZoomActiveDevice() Can't set Zoom active device, there is no device selected.");
                return false;
            }

            var lcsDeviceList = this.lcsDeviceRepository.GetDevices();

            if (!lcsDeviceList.Any())
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("SetZoomActiveDevice() Can't check for Valnenex devices. LCS device list is empty.");
                this.pluginManager.ResetActiveDevice(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
                return false;
            }


            // This can be the stored DeviceId when both Bluetooth and name matching fail. That
            // value then matches only if some LCS Path equals it.
            string activeDevicePath = this.GetActiveDevicePath(this.plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
            if (string.IsNullOrWhiteSpace(activeDevicePath))
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("SetZoomActiveDevice() Failed to get LCS device path for Zoom active device. Cant't set Zoom active device.");
                return false;
            }

            // Paths are compared case-insensitively for equality, not by substring.
            var lcsDevice = lcsDeviceList.FirstOrDefault(device =>
                device.Path.Equals(activeDevicePath, StringComparison.OrdinalIgnoreCase));
            if (lcsDevice == null)
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("SetZoomActiveDevice() Can't set Zoom active device. Unsupported device: " +
                        plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName);
                this.pluginManager.ResetActiveDevice(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
                return false;
            }
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation($"SetZoomActiveDevice() Matched {plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName} by path: {activeDevicePath}.");

            var activeSystemDevice = this.GetPluginActiveSystemDevice(PluginGuid.ZOOM);
            if (activeSystemDevice is null)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("SetZoomActiveDevice() Failed to get system representation of Zoom active device. Device not connected?");
                this.pluginManager.ResetActiveDevice(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
                return false;
            }

            // LCS identity data is copied onto the system device before SetActiveDevice, so the
            // plugin manager receives the device with these values set.
            activeSystemDevice.SetDeviceSerialNumber(lcsDevice.SerialNumber);
            activeSystemDevice.SetDeviceBluetoothAddress(lcsDevice.BluetoothAddress);
            var activated = this.pluginManager.SetActiveDevice(activeSystemDevice, plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);

            if (activated)
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation($"SetZoomActiveDevice() Device activated: {plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName}, pluginId: {plugin2ActiveDevice[PluginGuid.ZOOM].PluginId}");
                return true;
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"SetZoomActiveDevice() Set Zoom Active Device failed for device: DeviceName: {plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName}, pluginId: {plugin2ActiveDevice[PluginGuid.ZOOM].PluginId}");
            }

            return false;
        }

        /// <summary>
        /// Returns the first capture device whose id contains deviceId, ignoring case, or null. For
        /// example, deviceId "abc12" matches a capture id "X{ABC12}Y". Failures while listing
        /// devices are logged and also give null.
        /// </summary>
        private IDevice? GetActiveSystemDevice(string deviceId)
        {
            try
            {
                var availableDevices = this.deviceWatcher.GetCaptureDeviceList();
                var systemDevice = availableDevices.FirstOrDefault(device => device.GetId().Contains(deviceId, StringComparison.OrdinalIgnoreCase));
                if (systemDevice is null)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                        logger.LogError("Failed to match any system device to the active device: " + deviceId + ".");
                }
                return systemDevice;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("GetActiveSystemDevice() exception: {@ex}", ex);
                return null;
            }
        }

        // LCS has no a "device_path" concept for Valnenex devices.
        // Instead we try to match active system device with all Valnenex devices available in LCS device list.
        private string GetActiveDevicePath(Guid pluginGuid)
        {
            // Resolves a plugin's active device to an LCS path. It tries Bluetooth MAC matching
            // first and then name matching, and the name matcher itself falls back to the stored
            // DeviceId. An empty result means the plugin has no entry or none of the steps
            // produced a value.
            if (!this.plugin2ActiveDevice.ContainsKey(pluginGuid))
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"No active device selected for plugin {pluginGuid}. Nothing to match with LCS devices.");
                return string.Empty;
            }

            // Try best effort matching first - compare system device's bt mac address with the one in
            // LCS device list entry.

            string activeDevicePath = this.GetActiveDevicePathByBthMacAddress(pluginGuid);
            // Whitespace counts as no result, so a blank path from the Bluetooth step also
            // triggers the name fallback.
            if (!string.IsNullOrWhiteSpace(activeDevicePath))
                return activeDevicePath;

            // If that fails, fall back to name matching.

            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("Failed to extract device BT MAC address. Falling back to matching by name.");
            return GetActiveDevicePathByDeviceName(pluginGuid);
        }

        /// <summary>
        /// Takes the stored system device's Bluetooth MAC and picks the first LCS device whose
        /// BluetoothAddress contains it, ignoring case. For example, MAC "a0:b1:c2" matches LCS
        /// address "A0:B1:C2". It returns empty when there is no system device, no MAC or no match.
        /// </summary>
        private string GetActiveDevicePathByBthMacAddress(Guid pluginGuid)
        {
            var systemDevice = this.GetPluginActiveSystemDevice(pluginGuid);
            if (systemDevice is null)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"Active device for plugin {pluginGuid} is null. Can't determine it's deviceId.");
                return string.Empty;
            }
            string systemDeviceBTMacAddress = systemDevice.GetBtMacAddress();

            if (string.IsNullOrWhiteSpace(systemDeviceBTMacAddress))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning($"Failed to match selected device for plugin {pluginGuid}: BT mac address is empty");
                return string.Empty;
            }

            var lcsDeviceList = this.lcsDeviceRepository.GetDevices();

            // Where is lazy, so the Any, Count and First calls below each re-scan the repository's
            // device list.
            var lcsDeviceListMatching = lcsDeviceList.Where(
                device =>
                    device.BluetoothAddress != null &&
                    device.BluetoothAddress.Contains(systemDeviceBTMacAddress, StringComparison.OrdinalIgnoreCase));

            if (!lcsDeviceListMatching.Any())
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning($"Failed to match active device by BT mac address for plugin {pluginGuid}.");
                return string.Empty;
            }

            // When several devices match, the first one in repository order wins; the warning is
            // only informational.
            if (lcsDeviceListMatching.Count() > 1)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning($"{lcsDeviceListMatching.Count()} LCS devices match active system device for plugin {pluginGuid}. First one matching will be used.");
            }

            return lcsDeviceListMatching.First().Path;
        }

        /// <summary>
        /// Matches when the stored DeviceName contains an LCS device's SystemName, ignoring case.
        /// For example, "Headset X (Wireless)" contains "Headset X". Entries with an empty name on
        /// either side are skipped. The first match's Path is returned; with no match, the stored
        /// DeviceId is returned instead of a path.
        /// </summary>
        private string GetActiveDevicePathByDeviceName(Guid pluginGuid)
        {
            if (!this.plugin2ActiveDevice.ContainsKey(pluginGuid))
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"Active device for plugin {pluginGuid} is null. Can't determine it's name.");
                return string.Empty;
            }

            List<Device> matchingDevices = [];

            foreach (var device in this.lcsDeviceRepository.GetDevices())
            {
                if (!string.IsNullOrEmpty(device.SystemName) && 
                    !string.IsNullOrEmpty(plugin2ActiveDevice[pluginGuid].DeviceName) && 
                    plugin2ActiveDevice[pluginGuid].DeviceName.Contains(device.SystemName, StringComparison.OrdinalIgnoreCase))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                        logger.LogInformation(
                            "Matched system device {SysDev} for plugin {PluginId} by name with LCS device: {LcsDevName}, {LcsDevId}, {LcsDevSerialNumber}.",
                            plugin2ActiveDevice[pluginGuid].DeviceName,
                            pluginGuid,
                            device.SystemName,
                            device.DeviceId,
                            device.SerialNumber);
                    matchingDevices.Add(device);
                }
            }
            if (matchingDevices.Count == 0)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning($"Failed to match active device by name for plugin {pluginGuid}. DeviceId can't be determined, using device Guid instead.");

                // The caller receives an id rather than an LCS path here. SetZoomActiveDevice then
                // usually finds no LCS device and resets Zoom.
                return plugin2ActiveDevice[pluginGuid].DeviceId.ToString();
            }
            if (matchingDevices.Count > 1 && logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"{matchingDevices.Count} devices match active device for plugin {pluginGuid}. First one matching will be used.");
            }
            return matchingDevices.First().Path;
        }

        /// <summary>
        /// Accepts only PluginGuid.TEAMS and recomputes the Teams device. The request carries no
        /// device choice of its own.
        /// </summary>
        private void HandleActiveDeviceRequestedEvent(ActiveDeviceRequested activeDeviceRequested)
        {
            if (activeDeviceRequested.PluginId != PluginGuid.TEAMS)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning($"HandleActiveDeviceRequestedEvent pluginId : {activeDeviceRequested.PluginId} is not Teams!");
                return;
            }
              
            SetTeamsActiveDevice();

        }

        /// <summary>
        /// Chooses the Teams device from the LCS list rather than from a user selection. It takes
        /// the first device with a serial number, no Bluetooth address, Online state and Attached.
        /// It then finds the capture device whose friendly name equals that device's SystemName,
        /// stores it as the Teams entry and activates it. If either lookup fails, the Teams active
        /// device is reset, but the old dictionary entry stays.
        /// </summary>
        private void SetTeamsActiveDevice()
        {
            try
            {
                var lcsDeviceList = this.lcsDeviceRepository.GetDevices();

                var firstLcsDolphinDeviceInLcsList = lcsDeviceList.FirstOrDefault(lcsDevice =>
                    !String.IsNullOrEmpty(lcsDevice.SerialNumber) &&
                    String.IsNullOrWhiteSpace(lcsDevice.BluetoothAddress) &&
                    lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
                    lcsDevice.Attached);

                if (firstLcsDolphinDeviceInLcsList == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                        logger.LogWarning("SetTeamsActiveDevice() there is no attached online Dolphin device in LCS device list");
                    pluginManager.ResetActiveDevice(PluginGuid.TEAMS);
                    return;
                }
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("SetTeamsActiveDevice() found Dolphin device in LCS list " + firstLcsDolphinDeviceInLcsList.SystemName);


                var availableDevices = this.deviceWatcher.GetCaptureDeviceList();
                // Friendly names are compared for exact equality ignoring case, unlike the
                // substring id match used for Zoom.
                var matchingSystemDevice = availableDevices.FirstOrDefault(systemDevice =>
                string.Equals(systemDevice.GetDeviceInterfaceFriendlyName(), firstLcsDolphinDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if (matchingSystemDevice == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                        logger.LogWarning("SetTeamsActiveDevice() there is no Dolphin device in system device list");
                    pluginManager.ResetActiveDevice(PluginGuid.TEAMS);
                    return;
                }

                // By the filter above, the Bluetooth address copied here is null, empty or
                // whitespace.
                matchingSystemDevice.SetDeviceSerialNumber(firstLcsDolphinDeviceInLcsList.SerialNumber);
                matchingSystemDevice.SetDeviceBluetoothAddress(firstLcsDolphinDeviceInLcsList.BluetoothAddress);

                // The entry is stored before activation, so call events use this device even if
                // SetActiveDevice reports failure.
                this.plugin2ActiveDevice[PluginGuid.TEAMS] = new ActiveAudioDevice
                {
                    PluginId = PluginGuid.TEAMS,
                    DeviceId = matchingSystemDevice.GetId(),
                    DeviceName = matchingSystemDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = matchingSystemDevice
                };
                var activated = pluginManager.SetActiveDevice(this.plugin2ActiveDevice[PluginGuid.TEAMS].SystemDevice, this.plugin2ActiveDevice[PluginGuid.TEAMS].PluginId);

                if (activated)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                        logger.LogInformation($"Teams device activated: {this.plugin2ActiveDevice[PluginGuid.TEAMS].DeviceName}," +
                                              $"pluginId: {this.plugin2ActiveDevice[PluginGuid.TEAMS].PluginId}");

                }
                else if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"Teams device failed to activate: {this.plugin2ActiveDevice[PluginGuid.TEAMS].DeviceName}," +
                                    $"pluginId: {this.plugin2ActiveDevice[PluginGuid.TEAMS].PluginId}");
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "SetTeamsActiveDevice() exception thrown while setting Teams active device");
            }
        }

        /// <summary>
        /// Returns the SystemDevice stored for the plugin. It gives null both when the plugin has
        /// no entry and when its entry holds no system device, such as a Zoom selection that
        /// matched no capture device.
        /// </summary>
        private IDevice? GetPluginActiveSystemDevice(Guid pluginId)
        {
            if (!this.plugin2ActiveDevice.ContainsKey(pluginId))
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"Plugin {pluginId} does not have an active device.");
                return null;
            }

            var activeDevice = this.plugin2ActiveDevice[pluginId].SystemDevice;
            if (activeDevice is null)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError($"Active device for plugin {pluginId} is null.");
                return null;
            }

            return activeDevice;
        }
    }
}
