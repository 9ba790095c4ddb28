/*
 * Bridges the local event bus and a cloud messaging endpoint reached through an Azure IoT device
 * client, as a hosted background service. Bus events about devices, settings, calls, telemetry and
 * onboarding become outbound messages through LensMessageSender. A receive loop acknowledges cloud
 * messages and dispatches them by name through LensMessageRouter. Registration runs on a tracked
 * task that blocks on ManualResetEventSlim gates until system, network and, for room systems,
 * display-name and onboarding events arrive, then starts the send and receive loops. All these
 * tasks share one cancellation source that CancelLensCommunicationTasks cancels, waits on and
 * replaces before any re-registration or reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.Authentication;
using LensControlService.LensMessaging.DeviceData;
using LensControlService.LensMessaging.DeviceLoggingHelper;
using LensControlService.LensMessaging.DeviceSettings;
using LensControlService.LensMessaging.LogFiles;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Networking;
using LensControlService.Utilities.Wrappers;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SystemEventMonitor;

namespace LensControlService.LensMessaging
{
    public class LensMessagingBackgroundService : BackgroundService, IDisposable
    {
        /// <summary>
        /// Holds the inputs of one registration attempt; the instance is kept in
        /// lensRegisterAndConnectArgs so that disconnect and network-change retries can repeat
        /// exactly the same registration later.
        /// </summary>
        internal class LensRegisterAndConnectArgs
        {
            /// <summary>
            /// JsonIgnore keeps the user token and the tenant token out of the JSON that the retry
            /// and network-change log lines serialize from this object; the remaining properties do
            /// appear in those logs.
            /// </summary>
            [JsonIgnore]
            public string UserJWT { get; set; }
            [JsonIgnore]
            public string TenantToken { get; set; }
            public string ClientVersion { get; set; }
            public string UserSubject { get; set; }
            public string Mail { get; set; }
            public string UserName { get; set; }
            public string FullName { get; set; }
            public bool ForceLensRegister { get; set; }
            public string ApplicationId { get; set; }
        }

        private const string ServiceName = "LensMessagingBackgroundService";
        private const string DeviceLogsSetting = "System Log";
        private const string LensOptionsKey = "Lens";
        /// <summary>
        /// Used as the vendor id of the host PC entry that AddDeviceData creates on room systems.
        /// </summary>
        private const string PolyVendorId = "0f66b49a-b624-40ec-90ed-0d146bfefba";
        private const string PolyManufacturer = "Northwind";
        private const string RoomPcDeviceType = "roompc";
        /// <summary>
        /// ValidateCallStatus compares against this value ignoring case, while the in-call handlers
        /// compare it exactly.
        /// </summary>
        private const string ConnectedStatus = "connected";
        private const string DeviceProvisioned = "DeviceProvisioned";
        private const string DeviceDeProvisioned = "DeviceDeProvisioned";

        private readonly ILogger<LensMessagingBackgroundService> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IConfiguration configuration;
        private readonly ISubscription subscription;
        private readonly CloudConnectivity.GraphQl.IGraphQlQuery graphQlQuery;
        private readonly INetwork network;
        private readonly CloudConnectivity.LensMessaging.ILensDeviceClient lensDeviceClient;
        private readonly CloudConnectivity.DeviceRegistration.IDeviceRegistration deviceRegistration;
        private readonly IKeyValueDatabase database;
        private readonly IEnvironmentProvider environmentProvider;
        private readonly IDeviceLoggingHelper deviceLoggingHelper;
        private readonly IProtectedStorage protectedStorage;
        private readonly ILensMessager lensMessager;
        private readonly ILensAuthLoginless lensAuthLoginless;
        private readonly ISystemDatabase systemDatabase;
        private readonly IFileSystem fileSystem;
        private readonly INetworkChangeEvents networkChangeEvents;
        private readonly ILogFilesUploader logFilesUploader;
        private readonly LensMessageRouter lensMessageRouter;
        private readonly LensMessageSender lensMessageSender;
        private readonly DeviceSettingsProcessor deviceSettingsProcessor;
        private readonly DevicePolicyRegistrationCoordinator devicePolicyRegistrationCoordinator;
        private readonly TelemetryConfigurationService telemetryConfigurationService;
        private readonly ShutdownOptions shutdownOptions;
        /// <summary>
        /// Maps lower-cased cloud-side device ids to local device ids. Lookups by cloud-side id
        /// lower-case their input; the reverse lookup scans the values and compares them exactly.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceId = new();
        /// <summary>
        /// Keyed by the parent's local device id, with the orphaned child's local device id as
        /// value; one entry per parent, so a later orphan overwrites an earlier one, and lookups
        /// remove the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> orphanedChildToParentDeviceId = new();
        /// <summary>
        /// Correlates the request id of a ClientLogFilesNeeded event with the frame id of the cloud
        /// request, so the later upload response can answer that frame.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> idToFrameId = new();
        /// <summary>
        /// Settings waiting to be sent, keyed by cloud-side device id; filled by the settings-read
        /// handlers and drained by the sending loop through SendDeviceSettingsMessages.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedSetting> cachedDeviceSettings = new();
        /// <summary>
        /// Local device ids whose first full settings list has already been processed as a batch;
        /// later lists and single-setting updates for them are processed individually.
        /// </summary>
        private readonly ConcurrentBag<string> syncedDevices = new();
        /// <summary>
        /// Accumulates application settings across partial updates;
        /// HandleApplicationSettingsUpdated merges into it and registration replays it once the
        /// device id is known.
        /// </summary>
        private readonly ApplicationSettingsUpdated cachedApplicationSettings = new();

        private readonly ILensDeviceDataCollection devicesData = new LensDeviceDataCollection();
        /// <summary>
        /// These gates block the registration task until the matching bus event or cloud reply
        /// arrives. systemInformationReady, networkInformationReady and mtrUserDisplayReceived are
        /// never reset, so once set they release every later registration at once.
        /// </summary>
        private readonly ManualResetEventSlim systemInformationReady = new();
        private readonly ManualResetEventSlim networkInformationReady = new();
        private readonly ManualResetEventSlim callConnectionUpdateReady = new();
        private readonly ManualResetEventSlim onboardingMethodSelected = new();
        private readonly ManualResetEventSlim mtrDeviceOnboarded = new();
        private readonly ManualResetEventSlim initResponseReceived = new();
        private readonly ManualResetEventSlim cleanDeviceListReceived = new();
        private readonly ManualResetEventSlim mtrUserDisplayReceived = new();
        private readonly ServiceOptions serviceOptions;
        private readonly LensOptions lensOptions;
        private readonly IClientContextProvider clientContextProvider;
        /// <summary>
        /// Tracks the background tasks started here so ExecuteAsync can wait for them, bounded by a
        /// timeout, during shutdown.
        /// </summary>
        private readonly TasksTracker tasksTracker = new();
        private readonly bool isRoomSystem;
        private readonly bool noUserInfoMode;
        private readonly bool noDataMode;
        /// <summary>
        /// Becomes true after the first request to read all device settings and is never reset, so
        /// that request is published once per service lifetime.
        /// </summary>
        private bool hasPublishedSettingsRequest;
        /// <summary>
        /// Last system-wide call flag; only a change of this value makes HandleInCallUpdated resend
        /// the call status.
        /// </summary>
        private bool inCallStatus;
        private SystemInformationData systemInformationData = new();
        private IEnumerable<NetworkInterfaceData> networkInformationData = [];
        private LensRegisterAndConnectArgs lensRegisterAndConnectArgs;
        /// <summary>
        /// Last device call status, possibly rewritten to match the system call flag; null until
        /// the first device report arrives.
        /// </summary>
        private DeviceCallConnectionUpdateData callStatusData;
        /// <summary>
        /// True while a reset waits for the cloud to report the device as no longer onboarded;
        /// HandleInitMessageAsync keeps sending INIT until that happens.
        /// </summary>
        private bool waitingOnUnregistration = false;
        /// <summary>
        /// Shared onboarding state; every change replaces the record with a copy and most changes
        /// publish it on the bus.
        /// </summary>
        private MtrOnboardingStatusChanged mtrOnboarding = new();
        private string mtrDeviceId = string.Empty;
        /// <summary>
        /// Empty until a PublicIpAddressCollected event arrives; it is sent to the device twin
        /// during startup messages.
        /// </summary>
        private string devicePublicIp = string.Empty;
        private string systemName = string.Empty;
        private string linkedDeviceId = string.Empty;
        private string roomDeviceId = string.Empty;
        /// <summary>
        /// Set from the BIOS serial number; it identifies the host PC entry and decides whether a
        /// reboot or reset targets this machine.
        /// </summary>
        private string hostPcDeviceId = string.Empty;
        private string mtrUserDisplayName = string.Empty;
        /// <summary>
        /// Counts retries since the last Connected state. Each disconnect retries only while the
        /// count is below MaxDisconnectRetryCount, so after ten retries without a connection
        /// further disconnects start none until a connection resets it to zero.
        /// </summary>
        private int disconnectRetryCount = 0;
        private const int MaxDisconnectRetryCount = 10;
        /// <summary>
        /// Periodic policy-check timer; replaced whenever the automatic update settings change.
        /// </summary>
        private Timer policyCheckTimer;
        private bool isDisposed;
        /// <summary>
        /// Static, so shared by every instance; records cloud-side ids of devices already reported
        /// as entering DFU mode, so the CHANGED update is sent only once per DFU session.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> ongoingDfuDevicesMap = new();
        /// <summary>
        /// Handles of the current registration, receive and send tasks. They start as completed
        /// tasks so the first CancelLensCommunicationTasks waits on nothing.
        /// </summary>
        private Task lensRegistrationTask = Task.CompletedTask;
        private Task lensMessagesReceivingTask = Task.CompletedTask;
        private Task lensMessagesSendingTask = Task.CompletedTask;
        /// <summary>
        /// Replaced by a new source after every cancel; tasks started before a cancel keep the old,
        /// cancelled token, while tasks started afterwards read the new one.
        /// </summary>
        private CancellationTokenSource lensCommunicationTasksCancellation = new();
        /// <summary>
        /// Set by the receive loop and cleared by CancelLensCommunicationTasks; the onboarding
        /// reset uses it to decide whether an unregister request can be sent.
        /// </summary>
        private bool lensMessageTaskRunning = false;
        private CancellationToken lensCommunicationTasksCancellationToken;
        /// <summary>
        /// Default until ExecuteAsync stores the host token, so sources created before then are
        /// linked to a token that never cancels.
        /// </summary>
        private CancellationToken gracefulShutdownToken;

        public LensMessagingBackgroundService(ILogger<LensMessagingBackgroundService> logger, ILoggerFactory loggerFactory, IBus eventBus, IConfiguration configuration,
            CloudConnectivity.GraphQl.IGraphQlQuery graphQlQuery, INetwork network, CloudConnectivity.LensMessaging.ILensDeviceClient lensDeviceClient, CloudConnectivity.DeviceRegistration.IDeviceRegistration deviceRegistration, IKeyValueDatabase database, IEnvironmentProvider environmentProvider,
            IDeviceLoggingHelper deviceLoggingHelper, IProtectedStorage protectedStorage, ILensMessager lensMessager, ILensAuthLoginless lensAuthLoginless, ISystemDatabase systemDatabase, IFileSystem fileSystem, IClientContextProvider clientContextProvider,
            INetworkChangeEvents networkChangeEvents, IOptions<ConstantsOptions> constantsOptions, ILogFilesUploader logFilesUploader, TelemetryForwarder.ITelemetryForwarder telemetryForwarder)
        {
            // Both modes are read once from the system database at construction and stay fixed for
            // the service's lifetime.
            noDataMode = systemDatabase.IsLensDesktopInstalledInNoDataMode();
            noUserInfoMode = systemDatabase.IsLensDesktopInstalledInNoUserInfoMode();

            this.logger = logger;
            this.loggerFactory = loggerFactory;
            this.configuration = configuration;
            this.graphQlQuery = graphQlQuery;
            this.network = network;
            this.lensDeviceClient = lensDeviceClient;
            this.deviceRegistration = deviceRegistration;
            this.database = database;
            this.environmentProvider = environmentProvider;
            this.deviceLoggingHelper = deviceLoggingHelper;
            this.protectedStorage = protectedStorage;
            this.lensMessager = lensMessager;
            this.lensAuthLoginless = lensAuthLoginless;
            this.systemDatabase = systemDatabase;
            this.fileSystem = fileSystem;
            this.clientContextProvider = clientContextProvider;
            this.networkChangeEvents = networkChangeEvents;
            this.logFilesUploader = logFilesUploader;

            lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;

            // In NoData mode the subscription gets no handlers, so none of the bus events below
            // reach this service; the cloud router, sender and coordinator are still built.
            if (!noDataMode)
            {
                // The two handlers registered with RegisterNonBlocking are the ones returning
                // Task; the rest are void handlers, one of them async void.
                subscription = eventBus
                    .Subscribe(ServiceName)
                    .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                    .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
                    .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                    .RegisterBlocking<DeviceDeleted>(HandleDeviceDeleted)
                    .RegisterBlocking<SystemInformationCollected>(HandleSystemInformationCollected)
                    .RegisterBlocking<NetworkInformationCollected>(HandleNetworkInformationCollected)
                    .RegisterBlocking<DeviceCallConnectionStatusChanged>(HandleCallConnectionStatusChanged)
                    .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
                    .RegisterNonBlocking<MtrOnboardingResetRequested>(HandleMtrOnboardingResetAsync)
                    .RegisterBlocking<MtrOnboardingVerificationRequested>(HandleOnboardingVerification)
                    .RegisterBlocking<MtrOnboardingMethodSelected>(HandleOnboardingMethodSelected)
                    .RegisterBlocking<DeviceSettingsRead>(HandleDeviceSettingsRead)
                    .RegisterBlocking<MtrSettingValueRead>(HandleMtrSettingValueRead)
                    .RegisterBlocking<MtrSettingsRead>(HandleMtrSettingsRead)
                    .RegisterBlocking<DeviceSettingValueRead>(HandleSettingValueUpdated)
                    .RegisterBlocking<DeviceDFUStatusResponse>(HandleAvailableNewerDfuResponse)
                    .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusReceivedEvent)
                    .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                    .RegisterBlocking<DeviceListCleaned>(HandleDeviceListCleaned)
                    .RegisterBlocking<DfuAutomaticUpdateSettingsChanged>(HandleDfuAutomaticUpdateSettingsChanged)
                    .RegisterBlocking<GetJWTForTenantTokenRequested>(HandleGetJWTForTenantToken)
                    .RegisterBlocking<RegisterEndUserApplicationRequested>(HandleRegisterEndUserApplicationRequested)
                    .RegisterBlocking<RegisterEndUserApplicationWithTenantTokenRequested>(HandleRegisterEndUserApplicationWithTenantTokenRequested)
                    .RegisterBlocking<CallConnectionProcessed>(HandleCallConnectionProcessed)
                    .RegisterBlocking<CallCdrInfoProcessed>(HandleCallCdrInfoProcessed)
                    .RegisterBlocking<AcousticIncidentEventBatch>(HandleAcousticIncidentEventBatch)
                    .RegisterBlocking<ConversationAnalyticsEventBatch>(HandleConversationAnalyticsEventBatch)
                    .RegisterBlocking<LinkQualityEventBatch>(HandleLinkQualityEventBatch)
                    .RegisterBlocking<TwaEventBatch>(HandleTwaEventBatch)
                    .RegisterBlocking<SpeedTestInfo>(HandleSpeedTestInfo)
                    .RegisterBlocking<ApplicationSettingsUpdated>(HandleApplicationSettingsUpdated)
                    .RegisterBlocking<MachineIsAboutToGoToSleep>(HandleSystemSleeper)
                    .RegisterBlocking<MachineHasResumedFromSleep>(HandleSystemResumed)
                    .RegisterBlocking<DeviceSoftwareSettingsUpdated>(HandleDeviceSoftwareSettingsUpdated)
                    .RegisterBlocking<DeviceFaceTrackingUpdated>(HandleDeviceFaceTrackingUpdated)
                    .RegisterBlocking<PublicIpAddressCollected>(HandlePublicIpAddressCollected)
                    .RegisterBlocking<DeviceAttachedPeripheralsChanged>(HandleDeviceAttachedPeripheralsChanged)
                    .RegisterNonBlocking<ClientLogFileReady>(HandleClientLogFileReady);
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Registering only minimum needed services {ServiceName}. LCS is configured in NoData mode.", ServiceName);
                }

                subscription = eventBus.Subscribe(ServiceName);
            }

            // Sender failures are reported as errors only before onboarding, and a
            // ReRegisterNeeded signal from the sender tears down and restarts cloud messaging
            // through ResetLensMessaging.
            lensMessageSender = new(loggerFactory.CreateLogger<LensMessageSender>(), lensDeviceClient, clientContextProvider, telemetryForwarder);
            lensMessageSender.SendingMessageFailed += OnLensMessageSendingFailed;
            lensMessageSender.ReRegisterNeeded += ResetLensMessaging;

            telemetryConfigurationService = new TelemetryConfigurationService(loggerFactory.CreateLogger<TelemetryConfigurationService>(), telemetryForwarder, lensMessageSender, database);

            deviceSettingsProcessor = new DeviceSettingsProcessor(loggerFactory.CreateLogger<DeviceSettingsProcessor>(), lensMessageSender, database, fileSystem, telemetryConfigurationService);
            // Each handler is keyed by the incoming message name, and the type argument is the
            // message type that handler receives from the router.
            lensMessageRouter = new(loggerFactory.CreateLogger<LensMessageRouter>());
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("DO_REBOOT", HandleRebootMessageAsync);
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("DO_RESET", HandleResetMessageAsync);
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("INIT", HandleInitMessageAsync);
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("CLOUD_MESSAGE", HandleCloudMessageAsync);
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("unregister-device", HandleUnregisterDeviceResponseAsync);
            lensMessageRouter.RegisterHandler<LensDeviceC10PolicyMessage>("com.poly.lens.command.c10", HandleC10CommandAsync);
            lensMessageRouter.RegisterHandler<IncomingLensMessage>("push-device-policy-capabilities", HandlePushDevicePolicyCapabilitiesResponseAsync);
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("UPLOAD_DIAGNOSTICS", HandleUploadDiagnosticsMessageAsync);
            lensMessageRouter.RegisterHandler<UniversalLensMessage>("UPLOAD_FILE", HandleUploadFileMessageAsync);
            // Internet-availability changes retry the last registration, but only when arguments
            // from an earlier registration are stored.
            networkChangeEvents.InternetAvailable += NetworkAvailabilityChanged;
            isRoomSystem = this.clientContextProvider.IsRoom;

            // The coordinator asks this service to send policy-capability requests through the
            // sender and, for a device with no policy in place, to schedule a DFU check.
            devicePolicyRegistrationCoordinator = new DevicePolicyRegistrationCoordinator(loggerFactory.CreateLogger<DevicePolicyRegistrationCoordinator>(), configuration);
            devicePolicyRegistrationCoordinator.RequestSendingRegistrationMessage += (frameId, deviceId, lensProductId) => lensMessageSender.SendPushDevicePolicyCapabilitiesRequest(frameId, deviceId, lensProductId);
            devicePolicyRegistrationCoordinator.RequestDfuScheduleWhenNoPolicyInPlace += (string lensDeviceId) => PublishDfuScheduleWhenNoPolicyInPlace(lensDeviceId);

            // Options are bound from the Shutdown, Service and Lens configuration sections;
            // Shutdown supplies the command run when the host PC is told to reboot.
            shutdownOptions = new();
            configuration.GetSection("Shutdown").Bind(shutdownOptions);
            serviceOptions = new();
            configuration.GetSection("Service").Bind(serviceOptions);
            lensOptions = new();
            configuration.GetSection(LensOptionsKey).Bind(lensOptions);

            // Connection failures become ErrorOccurred events; connection state changes drive the
            // reconnect logic in OnIotConnectionStateChange.
            this.lensMessager.FailedToConnect += OnFailedToConnectToLensCloud;
            this.lensMessager.IotConnectionStateChange += OnIotConnectionStateChange;

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting {ServiceName} roomSystem: {AppName}", ServiceName, this.clientContextProvider.AppName);
            }
        }

        /// <summary>
        /// Records the system-wide in-call flag and, only when it flips, rewrites the stored device
        /// call status to match and resends it. For example, a stored idle becomes connected when a
        /// call starts, and connected becomes idle when it ends; other statuses are left alone when
        /// a call ends. Nothing is sent before a device status has been received.
        /// </summary>
        private void HandleInCallUpdated(InCallUpdated inCallUpdated)
        {
            var previousInCallStatus = inCallStatus;
            inCallStatus = inCallUpdated.IsInCall;

            if (previousInCallStatus != inCallStatus)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("System call status changed to {Status}", inCallStatus ? "in call" : "not in call");
                }

                if (callStatusData != null)
                {
                    // The status is resent only when the rewrite actually changed it, so a device
                    // already reporting connected at call start sends nothing new.
                    bool updated = false;

                    if (inCallStatus && callStatusData.CallStatus != ConnectedStatus)
                    {
                        callStatusData = callStatusData with { CallStatus = ConnectedStatus };
                        updated = true;
                    }
                    else if (!inCallStatus && callStatusData.CallStatus == ConnectedStatus)
                    {
                        callStatusData = callStatusData with { CallStatus = "idle" };
                        updated = true;
                    }

                    if (updated)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Updating call status to {Status} based on system-wide call event", callStatusData.CallStatus);
                        }

                        lensMessageSender.SendDeviceCallConnectionUpdateMessage(callStatusData);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the device-reported call status, forcing it to connected while the system says a
        /// call is active, then releases callConnectionUpdateReady and sends the result. A device
        /// that reports connected outside a system call keeps its own status.
        /// </summary>
        private void HandleCallConnectionStatusChanged(DeviceCallConnectionStatusChanged incomingData)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Received call connection update: {CallStatus}", incomingData.CallStatus);
            }

            callStatusData = new DeviceCallConnectionUpdateData()
            {
                CallStatus = incomingData.CallStatus,
                Source = incomingData.Source,
            };

            // Cross-validate with system-wide call state
            if (inCallStatus && callStatusData.CallStatus != ConnectedStatus)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Overriding device call status to 'connected' based on system-wide call state");
                }

                callStatusData = callStatusData with { CallStatus = ConnectedStatus };
            }
            else if (!inCallStatus && callStatusData.CallStatus == ConnectedStatus)
            {
                // If the device reports "connected" but system says not in call, trust the device
                // as it may have direct knowledge of WebRTC connections
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Device reports 'connected' but system-wide call state is false - accepting device state");
                }
            }

            callConnectionUpdateReady.Set();
            lensMessageSender.SendDeviceCallConnectionUpdateMessage(callStatusData);
        }

        /// <summary>
        /// Refuses reboot and reset commands while either the system flag or the last device call
        /// status, compared ignoring case, says connected; the request frame is answered with a
        /// failure before returning false.
        /// </summary>
        private bool ValidateCallStatus(UniversalLensMessage message)
        {
            if (inCallStatus || (callStatusData != null && string.Equals(callStatusData.CallStatus, ConnectedStatus, StringComparison.InvariantCultureIgnoreCase)))
            {
                SendRebootResetResponse(message, false, "Intended device is in an active call.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Links the communication cancellation to the host token, restores the onboarding state,
        /// starts room registration and then blocks in WaitForEventsAsync until shutdown.
        /// Afterwards it stops the coordinator and sender before announcing
        /// LensCloudRegistrationTerminated, and waits a bounded time for tracked tasks.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(ExecuteAsync), LogLevel.Trace);

            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Starting {@ServiceName} roomSystem: {@IsRoomSystem}", ServiceName, isRoomSystem);
                }

                this.gracefulShutdownToken = gracefulShutdownToken;
                // The constructor's source was linked to nothing; replacing it here makes host
                // shutdown cancel every communication task started from now on.
                lensCommunicationTasksCancellation = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
                lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;

                // Runs before registration so Onboarded() during the room INIT exchange sees the
                // stored status, and so an already chosen method releases the method-selection
                // gate.
                ReadMtrOnboardingStatusFromDatabase();

                // Non-room systems register only when a RegisterEndUserApplication request arrives
                // on the bus.
                if (isRoomSystem)
                {
                    RoomSystemLensRegisterAndConnect();
                }

                await subscription.WaitForEventsAsync(gracefulShutdownToken);

                devicePolicyRegistrationCoordinator.Stop();
                lensMessageSender.Stop();
                subscription.Publish(new LensCloudRegistrationTerminated());
                policyCheckTimer?.Dispose();
                // Waits for tracked tasks only after the sender and coordinator are stopped, so
                // those tasks are not fed new work while being waited on.
                tasksTracker.WaitForAllTasksToComplete(ShutdownTimeouts.LensMessagingBackgroundService);

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing {@ServiceName}", ServiceName);
                }

            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Executing {@ServiceName} failed", ServiceName);
                }

                throw;
            }
        }

        /// <summary>
        /// Base StopAsync signals the stopping token that ExecuteAsync waits on, then waits for it
        /// to finish or for the given token to cancel; failures are logged and rethrown.
        /// </summary>
        public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Stopping {@ServiceName}", ServiceName);
            }

            try
            {
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
                await base.StopAsync(ungracefulShutdownToken);

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Stopped {@ServiceName}", ServiceName);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Stopping {@ServiceName} failed", ServiceName);
                }

                throw;
            }
        }

        /// <summary>
        /// Room systems register with the loginless token stored in the system database and no user
        /// details or application id.
        /// </summary>
        private void RoomSystemLensRegisterAndConnect()
        {
            var args = new LensRegisterAndConnectArgs
            {
                TenantToken = systemDatabase.GetRoomLoginlessToken()
            };
            LensRegisterAndConnect(args);
        }

        /// <summary>
        /// Stores the arguments first, even when offline, so a later network or disconnect event
        /// can retry them. It cancels and waits for any previous communication tasks, then runs the
        /// whole registration on a tracked task that blocks on the information gates, registers if
        /// needed, connects, fills device data, starts the loops and sends startup messages.
        /// </summary>
        private void LensRegisterAndConnect(LensRegisterAndConnectArgs args)
        {
            lensRegisterAndConnectArgs = args;

            if (!networkChangeEvents.IsNetworkAvailable())
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Network is not available");
                }

                return;
            }

            using var perfLogger = new PerformanceLogger(logger, nameof(LensRegisterAndConnect), LogLevel.Trace);
            devicePolicyRegistrationCoordinator.Start();
            // Waits for the previous registration, send and receive tasks to end and swaps in a
            // fresh token, so the loops of an earlier registration have stopped before the new one
            // starts.
            CancelLensCommunicationTasks();

            lensRegistrationTask = tasksTracker.Add(Task.Run(async () =>
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Started Lens Cloud registration: lensMessager.IsLensRegistered: {IsLensRegistered} force: {ForceLensRegister} roomSystem: {isRoomSystem} clientVersion: {ClientVersion}",
                        lensMessager.IsLensRegistered, args.ForceLensRegister, isRoomSystem, args.ClientVersion);
                }

                try
                {
                    // Blocks this task until both system and network information have arrived; a
                    // cancel throws OperationCanceledException, which the catch below ignores
                    // because the token is then cancelled.
                    WaitForSystemAndNetworkInformationAsync();
                    WaitForMtrDisplayName();
                    // An application id supplied in the request wins over the one from system
                    // information.
                    mtrDeviceId = string.IsNullOrWhiteSpace(args.ApplicationId) ? systemInformationData.ApplicationId : args.ApplicationId;
                    mtrOnboarding = mtrOnboarding with { MtrDeviceId = mtrDeviceId };

                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("GetMtrDeviceId: {MtrOnboarding} cachedAppSettings: {CachedApplicationSettings}", mtrOnboarding, cachedApplicationSettings);
                    }

                    // Application settings that arrived while mtrDeviceId was empty were only
                    // cached; replaying them here processes them under the new id.
                    if (!string.IsNullOrEmpty(cachedApplicationSettings.StartTime))
                    {
                        HandleApplicationSettingsUpdated(cachedApplicationSettings);
                    }

                    // Resolved before the connection so the same version is used for device data
                    // and all startup messages.
                    string softwareVersion = GetSoftwareVersion(args.ClientVersion);

                    ChangeIotConnectionStatus(IotConnectionState.Connecting);

                    // Registration is skipped when already registered unless the request forces
                    // it; end-user requests always force it.
                    if (args.ForceLensRegister || !lensMessager.IsLensRegistered)
                    {
                        await RegisterWithLensAsync(args);
                    }

                    // Published before the registration check, so listeners see the updated tenant
                    // and status even when registration failed.
                    subscription.Publish(mtrOnboarding);

                    // Reaching here unregistered, for example after a non-room request carrying
                    // neither a JWT nor a tenant token where no register call succeeded, throws
                    // into the catch, which reports the error.
                    if (!lensMessager.IsLensRegistered)
                    {
                        throw new Exception("Registration failed");
                    }

                    await lensMessager.ConnectIoTAsync(lensCommunicationTasksCancellationToken);

                    // The id assigned by the messager replaces the one from the request or system
                    // information and is used as the device id in all later messages.
                    mtrDeviceId = lensMessager.DeviceId;

                    if (clientContextProvider.IsRoom)
                    {
                        devicesData.SetAsRoomSystem();
                    }


                    AddDeviceData(softwareVersion);

                    lensMessageSender.Start(lensCommunicationTasksCancellationToken);
                    // The receive loop starts before the room INIT exchange because
                    // HandleRoomSystemInitAsync waits for the INIT reply that this loop routes.
                    StartReceivingLensMessages();

                    if (isRoomSystem)
                    {
                        // For room systems this blocks until the cloud answers INIT and, if not
                        // yet onboarded, until onboarding completes, so startup messages and
                        // device-state sending wait for onboarding.
                        HandleRoomSystemInitAsync();
                    }

                    await SendStartupMessagesToLensAsync(softwareVersion);
                    // Device-state sending starts only after the startup messages have been
                    // queued.
                    StartSendingLensDeviceMessages();
                    subscription.Publish(new LensCloudRegistrationComplete());
                }
                catch (Exception ex)
                {
                    // Exceptions raised by a deliberate cancel are swallowed; only real failures
                    // are reported and tear down the other tasks.
                    if (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "Lens Cloud registration failed");
                        }

                        PublishErrorOccurred(ex.Message, ErrorCode.InternalLensMessagingError);
                        // withoutRegistration skips waiting on lensRegistrationTask, which refers
                        // to this registration's own task.
                        CancelLensCommunicationTasks(true);
                    }
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Done with Lens Cloud registration");
                }
            }));
        }

        /// <summary>
        /// Blocks the calling thread on both gates; each is set by a bus handler and stays set
        /// afterwards.
        /// </summary>
        private void WaitForSystemAndNetworkInformationAsync()
        {
            systemInformationReady.Wait(lensCommunicationTasksCancellationToken);
            networkInformationReady.Wait(lensCommunicationTasksCancellationToken);
        }

        /// <summary>
        /// Room registration needs the display name; the request is published and the thread blocks
        /// until HandleMtrUserDisplayNameSetting sets the gate, which happens even when the value
        /// turns out empty.
        /// </summary>
        private void WaitForMtrDisplayName()
        {
            if (isRoomSystem && string.IsNullOrWhiteSpace(mtrUserDisplayName))
            {
                subscription.Publish(new MtrSettingValueRequested { Name = "MTRUserDisplayName" });
                mtrUserDisplayReceived.Wait(lensCommunicationTasksCancellationToken);
            }
        }

        /// <summary>
        /// Picks the first non-blank of the requested client version, the installed desktop product
        /// version and the system-information version. For example, a blank request on a machine
        /// with an installed product version yields that installed version.
        /// </summary>
        private string GetSoftwareVersion(string clientVersion)
        {
            string softwareVersion = string.IsNullOrWhiteSpace(clientVersion) ? systemDatabase.GetLensDesktopProductVersion() : clientVersion;

            if (!string.IsNullOrWhiteSpace(softwareVersion))
            {
                return softwareVersion;
            }

            return systemInformationData.SoftwareVersion;
        }

        /// <summary>
        /// Chooses the registration route from what the arguments carry: a tenant token (loginless,
        /// with a room variant), else a user JWT, else plain room registration on room systems. The
        /// stored tenant id is deleted up front, so a failed or skipped route leaves no tenant;
        /// only a non-empty tenant id marks the device onboarded, persists tenant and status and
        /// announces the user.
        /// </summary>
        private async Task RegisterWithLensAsync(LensRegisterAndConnectArgs args)
        {
            string tenantId = string.Empty;
            database.Delete("TenantId");
            mtrOnboarding = mtrOnboarding with { TenantId = tenantId };

            // End user JWT provided may have been retrieved via B2C and thus have a different subject than the call via B4B
            // NOTE: This has been resolved with JWT being re-processed by LensMessager. The subject can be nullified in the future
            var userSubject = args.UserSubject;

            // with { } makes a copy, so overriding ApplicationId for this registration leaves the
            // stored system information unchanged.
            var systemInformationDataWithApplicationId = string.IsNullOrWhiteSpace(args.ApplicationId) ? systemInformationData with { } : systemInformationData with { ApplicationId = args.ApplicationId };

            if (!string.IsNullOrEmpty(args.TenantToken))
            {
                if (isRoomSystem)
                {
                    tenantId = await lensMessager.RegisterRoomLoginlessWithLensAsync(args.TenantToken, mtrUserDisplayName, clientContextProvider.Pid, systemInformationDataWithApplicationId, lensCommunicationTasksCancellationToken);
                }
                else
                {
                    tenantId = await lensMessager.RegisterLoginlessWithLensAsync(args.TenantToken, systemInformationDataWithApplicationId, lensCommunicationTasksCancellationToken);
                }

                // User details come from the loginless service; in noUserInfoMode they are fetched
                // but not attached to device data, though the subject is still kept for the
                // onboarding status.
                var userInfo = await lensAuthLoginless.GetLoginlessUserInfoAsync(tenantId, args.TenantToken, args.Mail, args.UserName, args.FullName, lensCommunicationTasksCancellationToken);

                if (!noUserInfoMode)
                {
                    devicesData.AddUserInfo(userInfo?.Subject, userInfo?.EncryptedMail, userInfo?.EncryptedUserName, userInfo?.EncryptedFullName);
                }
                else if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("LensRegisterAndConnect: skipping user information due to noUserInfo mode");
                }

                userSubject = userInfo?.Subject;
            }
            else if (!string.IsNullOrEmpty(args.UserJWT))
            {
                // The token is parsed only to log its subject and expiry; JwtSecurityToken throws
                // when the string is not a well-formed JWT, which aborts registration.
                var jwtSecurityToken = new JwtSecurityToken(args.UserJWT);
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("End user registration: token subject: {Subject} valid to: {ValidTo}", jwtSecurityToken.Subject, jwtSecurityToken.ValidTo);
                }

                tenantId = await lensMessager.RegisterEndUserWithLensAsync(args.UserJWT, systemInformationDataWithApplicationId, lensCommunicationTasksCancellationToken);

                if (!noUserInfoMode)
                {
                    devicesData.AddUserInfo(args.UserSubject, args.Mail, args.UserName, args.FullName);
                }
                else if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("LensRegisterAndConnect: skipping user information due to noUserInfo mode");
                }
            }
            else if (isRoomSystem)
            {
                // With no token of either kind only room systems register; other systems leave
                // tenantId empty and nothing below is persisted or announced.
                tenantId = await lensMessager.RegisterRoomWithLensAsync(systemInformationData, lensCommunicationTasksCancellationToken);
            }

            if (!string.IsNullOrEmpty(tenantId))
            {
                PublishingLoggedInUser(tenantId, args.UserJWT, args.TenantToken);

                mtrOnboarding = mtrOnboarding with
                {
                    TenantId = tenantId,
                    Status = MtrOnboarding.Onboarded,
                    UserSubject = userSubject // This subject may not be same as the subject for the tenant token retrieved but will be associated with the tenantId below
                };

                // Tenant and status are persisted so ReadMtrOnboardingStatusFromDatabase can
                // restore them on the next start.
                database.Save("TenantId", tenantId);
                database.Save("OnboardingStatus", mtrOnboarding.Status);

                // Only the FrameSafe and Forge2 contexts announce the registered application id on
                // the bus.
                if (clientContextProvider.Context == Context.FrameSafe || clientContextProvider.Context == Context.Forge2)
                {
                    subscription.Publish(new ApplicationDeviceRegistered { ApplicationId = lensMessager.DeviceId, Component = clientContextProvider.Pid });
                }
            }
        }

        /// <summary>
        /// Adds the proxy agent and the application itself under mtrDeviceId and, on room systems,
        /// the host PC, keyed by its BIOS serial and described from system information. The host
        /// PC's IPv4 address is that of the first reported interface, or empty when none was
        /// reported.
        /// </summary>
        private void AddDeviceData(string softwareVersion)
        {
            devicesData.AddProxyAgent(clientContextProvider.ProxyAgent, mtrDeviceId, softwareVersion);
            devicesData.AddApplication(new DeviceInfoStateEntityData
            {
                DeviceId = mtrDeviceId,
                VendorId = string.Empty,
                DeviceType = string.Empty,
                HardwareModel = string.Empty,
                Manufacturer = PolyManufacturer,
                ProductId = clientContextProvider.Pid,
                SoftwareVersion = softwareVersion,
                Connected = true
            });

            if (isRoomSystem)
            {
                string ipv4Address = networkInformationData.FirstOrDefault()?.Ipv4Address ?? string.Empty;

                devicesData.AddHostPc(new DeviceInfoStateEntityData()
                {
                    DeviceId = hostPcDeviceId,
                    VendorId = PolyVendorId,
                    DeviceType = RoomPcDeviceType,
                    HardwareModel = systemInformationData.SystemModel,
                    Manufacturer = PolyManufacturer,
                    ProductId = systemInformationData.BaseBoardManufacturer + "-" + systemInformationData.BaseBoardProduct,
                    SoftwareVersion = systemInformationData.SoftwareVersion,
                    ProductName = systemInformationData.SystemModel,
                    DeviceName = systemInformationData.DeviceName,
                    Connected = true,
                    DeviceSpecificInfo = new()
                    {
                        Ipv4Address = ipv4Address,
                        MacAddress = systemInformationData.MacAddress,
                        ComponentVersions = new ComponentVersions(),
                        GenesSerialNumber = hostPcDeviceId,
                        TattooSerialNumber = hostPcDeviceId,
                        HeadsetType = "0",
                        BuildCode = "0"
                    }
                });
            }
        }

        /// <summary>
        /// Sends INIT and waits for the reply, which HandleInitMessageAsync releases only for
        /// status 200 outside an unregistration wait, so a non-200 reply leaves this blocked until
        /// cancelled. The final check stops registration if a cancel arrived just after the waits
        /// were released.
        /// </summary>
        private void HandleRoomSystemInitAsync()
        {
            SendInitRequest();
            initResponseReceived.Wait(lensCommunicationTasksCancellationToken);

            if (!Onboarded())
            {
                // A device not yet onboarded holds registration here until the onboarded reply or
                // a provisioning message sets the gate.
                mtrDeviceOnboarded.Wait(lensCommunicationTasksCancellationToken);
            }

            lensCommunicationTasksCancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Loops until cancelled, handling one cloud message per pass. A disposed client ends the
        /// loop, while other errors are logged and the loop goes straight on to the next receive.
        /// </summary>
        private void StartReceivingLensMessages()
        {
            lensMessagesReceivingTask = tasksTracker.Add(Task.Run(async () =>
            {
                lensMessageTaskRunning = true;

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Started receiving Lens Cloud messages");
                }

                while (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await ProcessLensCloudMessageAsync();
                    }
                    catch (ObjectDisposedException)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("IoT client is disposed");
                        }

                        break;
                    }
                    catch (Exception ex)
                    {
                        if (!lensCommunicationTasksCancellationToken.IsCancellationRequested && logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "Error while receiving Lens Cloud messages");
                        }
                    }
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Stopped receiving Lens Cloud messages");
                }

            }));
        }

        /// <summary>
        /// Each message is completed, which removes it from the cloud queue, before routing, so a
        /// handler that throws does not cause redelivery. The message is disposed when the method
        /// returns, after routing. A message received just as cancellation fires is neither
        /// completed nor routed.
        /// </summary>
        private async Task ProcessLensCloudMessageAsync()
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(ProcessLensCloudMessageAsync), LogLevel.Trace);

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("{Method}: cancellationRequested: {Cancel}", nameof(ProcessLensCloudMessageAsync), lensCommunicationTasksCancellationToken.IsCancellationRequested);
            }

            using Message receivedMessage = await lensDeviceClient.ReceiveMessageAsync(lensCommunicationTasksCancellationToken);

            if (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("{Method}: completing message", nameof(ProcessLensCloudMessageAsync));
                }

                await lensDeviceClient.CompleteAsync(receivedMessage, lensCommunicationTasksCancellationToken);

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("{Method}: routing message", nameof(ProcessLensCloudMessageAsync));
                }

                await lensMessageRouter.Route(receivedMessage, lensCommunicationTasksCancellationToken);
            }

        }

        /// <summary>
        /// Waits for device data to be ready, sends the full device state once, schedules policy
        /// registration for every known device except the host PC, then drains incremental updates
        /// every LensMessagingLoopIntervalInSeconds until cancelled. Any exception ends the loop;
        /// only those not caused by cancellation are logged.
        /// </summary>
        private void StartSendingLensDeviceMessages()
        {
            lensMessagesSendingTask = tasksTracker.Add(Task.Run(async () =>
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Started sending Lens Cloud messages");
                }

                try
                {
                    devicesData.Ready.Wait(lensCommunicationTasksCancellationToken);
                    SendDeviceInfoStateMessage();

                    // The host PC is excluded because it is described from system information
                    // rather than as an attached device.
                    devicePolicyRegistrationCoordinator.ScheduleDevices([.. devicesData.DeviceInfoStateData.Where(d => d.DeviceId != hostPcDeviceId)]);
                    while (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                    {
                        ProcessDeviceInfoUpdates();
                        await Task.Delay(TimeSpan.FromSeconds(lensOptions.LensMessagingLoopIntervalInSeconds), lensCommunicationTasksCancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    if (!lensCommunicationTasksCancellationToken.IsCancellationRequested && logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Error while sending Lens Cloud messages");
                    }
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Stopped sending Lens Cloud messages");
                }

            }));
        }

        /// <summary>
        /// Sends every queued device update and pending settings batch until both are empty,
        /// scheduling each updated device for policy registration. The one-time request to read all
        /// settings is repeated each pass until at least one device has been mapped.
        /// </summary>
        private void ProcessDeviceInfoUpdates()
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(ProcessDeviceInfoUpdates), LogLevel.Trace);

            devicesData.Ready.Wait(lensCommunicationTasksCancellationToken);
            var nextDeviceUpdate = devicesData.NextDeviceInfoUpdate;

            if (!hasPublishedSettingsRequest)
            {
                PublishReadAllSettingsRequestForAttachedDevices();
            }

            // Each pass removes at least one pending settings entry or one queued update, so the
            // loop ends once nothing new arrives in between.
            while (nextDeviceUpdate != null || cachedDeviceSettings.Any())
            {
                if (nextDeviceUpdate != null)
                {
                    lensMessageSender.SendDeviceInfoUpdateMessage(nextDeviceUpdate);
                    devicePolicyRegistrationCoordinator.ScheduleDevice(nextDeviceUpdate);
                }

                SendDeviceSettingsMessages();
                nextDeviceUpdate = devicesData.NextDeviceInfoUpdate;
            }
        }

        /// <summary>
        /// Requests full settings for every mapped device plus the room settings and marks the
        /// request done; while no device is mapped nothing is published and the flag stays false.
        /// </summary>
        private void PublishReadAllSettingsRequestForAttachedDevices()
        {
            if (lensDeviceIdToDeviceId.IsEmpty)
            {
                return;
            }

            foreach (var deviceId in lensDeviceIdToDeviceId.Values)
            {
                subscription.Publish(new DeviceSettingsRequested { DeviceId = deviceId });
            }

            subscription.Publish(new MtrSettingsRequested());
            hasPublishedSettingsRequest = true;
        }

        /// <summary>
        /// Removes each pending entry and pushes its settings into the device's state update and
        /// the settings processor. The first full list seen for a device is processed as a batch
        /// and the device is remembered. If a device has no state entry the method returns at once,
        /// leaving remaining keys for the caller's next pass; the removed entry itself is not
        /// processed.
        /// </summary>
        private void SendDeviceSettingsMessages()
        {
            if (!cachedDeviceSettings.Any())
            {
                return;
            }

            foreach (var lensDeviceId in cachedDeviceSettings.Keys)
            {
                // Removing before processing means a setting that arrives meanwhile is cached anew
                // rather than overwritten by this pass.
                cachedDeviceSettings.Remove(lensDeviceId, out var cachedSetting);

                if (cachedSetting != null)
                {
                    var settingsRead = new DeviceSettingsRead { DeviceId = cachedSetting.DeviceId, Settings = cachedSetting.Settings, LensDeviceId = lensDeviceId };

                    devicesData.SendDeviceInfoUpdateMessageWithUpdatedSettings(settingsRead, lensDeviceId);
                    var deviceInfoStateData = this.devicesData.DeviceInfoStateData.Find(x => x.DeviceId.Equals(lensDeviceId, StringComparison.OrdinalIgnoreCase));

                    if (deviceInfoStateData == null)
                        return;

                    // Example: a first full list for a device is processed with isBatchUpdate
                    // true; a second full list or any single-setting update for the same device is
                    // processed with false.
                    var isInitialSettingsData = cachedSetting.IsFullSettings && !syncedDevices.Contains(settingsRead.DeviceId);

                    if (isInitialSettingsData)
                        syncedDevices.Add(settingsRead.DeviceId);

                    deviceSettingsProcessor.ProcessDeviceSettings(settingsRead, deviceInfoStateData, isBatchUpdate: isInitialSettingsData);
                }
            }
        }

        /// <summary>
        /// After onboarding, send failures are not surfaced as errors.
        /// </summary>
        private void OnLensMessageSendingFailed(ILensMessage _, Exception ex)
        {
            if (!Onboarded())
            {
                PublishErrorOccurred(ex.Message, ErrorCode.OutboundLensMessagingError);
            }
        }

        private void OnFailedToConnectToLensCloud(string reason, ErrorCode errorCode)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Failed to connect to Lens Cloud, code {ErrorCode}", errorCode);
            }

            PublishErrorOccurred(reason, errorCode);
        }

        /// <summary>
        /// Maps the client status to three states, anything other than Connected or Disconnected
        /// counting as Connecting, and publishes it. A disconnect is reported as DeviceLost and
        /// starts a retry while arguments are stored and the retry limit is not reached. A
        /// connection clears the sender's outbound queue and the retry count.
        /// </summary>
        private void OnIotConnectionStateChange(ConnectionStatus status)
        {
            var connectionState = status == ConnectionStatus.Connected ? IotConnectionState.Connected
            : status == ConnectionStatus.Disconnected ? IotConnectionState.Disconnected
            : IotConnectionState.Connecting;
            ChangeIotConnectionStatus(connectionState);

            if (connectionState == IotConnectionState.Connected)
            {
                disconnectRetryCount = 0;
            }

            if (status == ConnectionStatus.Disconnected)
            {
                var reason = "Connection has been lost";
                const ErrorCode errorCode = ErrorCode.DeviceLost;
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Disconnected from Lens Cloud, reason: {Reason}, errorCode: {ErrorCode} retryCount: {RetryCount} maxRetryCount: {MaxRetryCount} args: {Args} ",
                        reason, errorCode, disconnectRetryCount, MaxDisconnectRetryCount, lensRegisterAndConnectArgs);
                }

                PublishErrorOccurred(reason, errorCode);

                // lensRegisterAndConnectArgs is null after ResetLensMessaging clears it, and while
                // it is null disconnects start no retry.
                if (lensRegisterAndConnectArgs != null && disconnectRetryCount < MaxDisconnectRetryCount)
                {
                    disconnectRetryCount++;
                    RetryLensRegisterAndConnect(lensRegisterAndConnectArgs);
                }
            }

            if (connectionState == IotConnectionState.Connected)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogDebug("Lens Cloud connection established, clear outbound cloud message queue");
                }

                lensMessageSender.ClearMessages();
                disconnectRetryCount = 0;
            }
        }

        /// <summary>
        /// Runs LensRegisterAndConnect on a new tracked task because it blocks while waiting for
        /// the previous tasks, which would otherwise hold up the connection-state or network
        /// callback that triggered it. CancellationToken.None lets the retry start even after a
        /// cancel.
        /// </summary>
        private void RetryLensRegisterAndConnect(LensRegisterAndConnectArgs retryArgs)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Retrying Lens Cloud registration and connection with args: {Args}",
                    JsonSerializer.Serialize(lensRegisterAndConnectArgs, DefaultJsonOptions.SerializeForLogs));
            }

            // Use tasksTracker.Add to start a new task instead of calling LensRegisterAndConnect directly.
            tasksTracker.Add(Task.Run(() =>
            {
                try
                {
                    LensRegisterAndConnect(retryArgs);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Error reconnecting");
                    }
                }
            }, CancellationToken.None));
        }

        /// <summary>
        /// Sends, in order, primary device info, network info, the public IP to the device twin and
        /// the last call status. The device id doubles as serial number and proxy agent id. A twin
        /// failure is only logged, but other failures are logged and rethrown to fail the
        /// registration.
        /// </summary>
        private async Task SendStartupMessagesToLensAsync(string softwareVersion)
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(SendStartupMessagesToLensAsync), LogLevel.Trace);

            try
            {
                PrimaryDeviceInfoData primaryDeviceInfoData = new()
                {
                    HardwareRevision = systemInformationData.HardwareRevision,
                    ProductFamily = clientContextProvider.Family,
                    ProductId = clientContextProvider.Pid,
                    HardwareModel = clientContextProvider.Pid,
                    Manufacturer = PolyManufacturer,
                    MacAddress = systemInformationData.MacAddress,
                    OffsetGMT = systemInformationData.TimeZoneUtcOffset,
                    SerialNumber = mtrDeviceId,
                    SoftwareRelease = softwareVersion,
                    SoftwareBuild = systemInformationData.SoftwareBuild,
                    HostOS = systemInformationData.Edition,
                    HostOSVersion = systemInformationData.Version,
                    HostOSBuild = systemInformationData.OsBuild,
                    HostHardware = systemInformationData.HostHardware,
                    HostName = systemInformationData.DeviceName,
                    ProxyAgent = clientContextProvider.ProxyAgent,
                    ProxyAgentVersion = softwareVersion,
                    ProxyAgentId = mtrDeviceId
                };

                lensMessageSender.SendPrimaryDeviceInfoMessage(primaryDeviceInfoData);
                SendNetworkInfoMessage();
                await UpdateDeviceTwinConnectivityAsync();
                SendCallConnectionUpdateAsync();

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Registration to device endpoint succeeded for MTR device {MtrDeviceId}", mtrDeviceId);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Device client error");
                }

                throw;
            }
        }

        /// <summary>
        /// Decides which devices are reported: a device needs a cloud-side id; a connected one also
        /// needs a serial number; a disconnected one counts only if it was active before detaching;
        /// an unavailable one only when the client context includes all devices. Anything else
        /// passes.
        /// </summary>
        private bool IsDeviceSupportedByCloud(Utilities.DeviceData device)
        {
            if (string.IsNullOrWhiteSpace(device.LensDeviceId))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(device.SerialNumber) && device.State == DeviceState.Connected)
            {
                return false;
            }

            if (device.State == DeviceState.Disconnected && !device.WasActiveBeforeDetach)
            {
                return false;
            }

            if (device.State == DeviceState.NotAvailable && !clientContextProvider.IncludeAllDevices)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends nothing when no call status has arrived yet; send errors are logged and rethrown
        /// into the startup path.
        /// </summary>
        private void SendCallConnectionUpdateAsync()
        {
            try
            {
                if (callStatusData != null)
                {
                    lensMessageSender.SendDeviceCallConnectionUpdateMessage(callStatusData);

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Sending Call Connection update to cloud. Call Status: {CallStatus}", callStatusData.CallStatus);
                    }
                }
                else if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("CallStatusData is empty.");
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Device client error");
                }

                throw;
            }
        }

        /// <summary>
        /// Sends INIT with the current device id and system versions; a send failure becomes an
        /// InvalidInit error instead of an exception, so event handlers calling this continue.
        /// </summary>
        private void SendInitRequest()
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Sending INIT request");
            }

            try
            {
                lensMessageSender.SendInitMessage(new InitData()
                {
                    DeviceId = mtrDeviceId,
                    SoftwareBuild = systemInformationData.SoftwareBuild,
                    SoftwareRelease = systemInformationData.SoftwareVersion,
                    ProxyAgent = clientContextProvider.ProxyAgent,
                    ProxyAgentVersion = systemInformationData.SoftwareVersion,
                    ProxyAgentId = mtrDeviceId
                });
            }
            catch (Exception ex)
            {
                PublishErrorOccurred(ex.Message, ErrorCode.InvalidInit);
            }
        }

        /// <summary>
        /// Only DO_REBOOT and DO_RESET get a response, addressed to the request's frame; other
        /// names are ignored after the error log.
        /// </summary>
        private void SendRebootResetResponse(UniversalLensMessage message, bool success, string error = null)
        {
            if (!success && !string.IsNullOrEmpty(error) && logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("{MessageName} request failed with error: {error}", message.Name, error);
            }

            switch (message.Name)
            {
                case "DO_REBOOT":
                    lensMessageSender.SendRebootResponseAsync(new RebootResponsePayload() { Success = success, Error = error }, message.FrameId);
                    break;

                case "DO_RESET":
                    lensMessageSender.SendResetResponseAsync(new ResetResponsePayload() { Success = success, Error = error }, message.FrameId);
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Side effect: stores the payload's linked id in linkedDeviceId, which
        /// ValidateLinkedDeviceId and the log lines read afterwards, so this must run first. The
        /// host PC matches when that id equals its BIOS serial, ignoring case.
        /// </summary>
        private bool LinkedDeviceIsLCS(UniversalLensMessage message)
        {
            linkedDeviceId = message.Payload.LinkedDeviceId;
            return string.Equals(linkedDeviceId, hostPcDeviceId, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Resolves the stored linked id to a local device id; an id that was never mapped or has
        /// been deleted is answered with a failure and yields null.
        /// </summary>
        private string ValidateLinkedDeviceId(UniversalLensMessage message)
        {
            var deviceId = MapLensDeviceIdToDeviceId(linkedDeviceId);

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                SendRebootResetResponse(message, false, "Device not present or detached");
                return null;
            }

            return deviceId;
        }

        /// <summary>
        /// When the target is the host PC, success is answered first, its device entry re-queued,
        /// then the configured shutdown command started. Other targets get DeviceRebootRequested on
        /// the bus, and success is answered once that request is published, not when the device has
        /// rebooted.
        /// </summary>
        private async Task HandleRebootMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            if (!ValidateCallStatus(message))
            {
                return;
            }

            if (LinkedDeviceIsLCS(message))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Rebooting LCS instance: {LinkedDeviceId}", linkedDeviceId);
                }

                // Answered before shutdown starts, since the shutdown command can end this service
                // before a later response would be sent.
                SendRebootResetResponse(message, true);
                SendDeviceRemovedUpdateToCloud(linkedDeviceId);
                StartShutdownProcess();
            }
            else
            {
                var deviceId = ValidateLinkedDeviceId(message);

                if (deviceId != null)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Rebooting device: {LinkedDeviceId}", linkedDeviceId);
                    }

                    subscription.Publish(new DeviceRebootRequested { DeviceId = deviceId });
                    SendRebootResetResponse(message, true);
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Factory reset is refused for the host PC and published as DeviceResetRequested for a
        /// mapped device; as with reboot, success is sent once the request is published.
        /// </summary>
        private async Task HandleResetMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            if (!ValidateCallStatus(message))
            {
                return;
            }

            if (LinkedDeviceIsLCS(message))
            {
                SendRebootResetResponse(message, false, "Factory reset not implemented for LCS instances, only for attached devices.");
            }
            else
            {
                var deviceId = ValidateLinkedDeviceId(message);

                if (deviceId != null)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Factory resetting device: {LinkedDeviceId}", linkedDeviceId);
                    }

                    subscription.Publish(new DeviceResetRequested { DeviceId = deviceId });
                    SendRebootResetResponse(message, true);
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Re-queues the device's current entry as a CHANGED update; blank or unknown ids do
        /// nothing.
        /// </summary>
        private void SendDeviceRemovedUpdateToCloud(string linkedDeviceId)
        {
            // Keep track of the last LCS instance that was attached in the device status event
            if (string.IsNullOrWhiteSpace(linkedDeviceId))
            {
                return;
            }

            var deviceInfo = this.devicesData.GetDevice(linkedDeviceId);

            if (deviceInfo == null)
            {
                return;
            }

            this.devicesData.UpdateDevice(deviceInfo, "CHANGED");
        }

        /// <summary>
        /// Starts the configured command with no window and no shell and does not wait for it; the
        /// service keeps running until the host stops it.
        /// </summary>
        private void StartShutdownProcess()
        {
            // Shut down LCS so it is not left in an unsupported state because it uses different Lens messages than RAVE
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = shutdownOptions.Command,
                Arguments = shutdownOptions.Arguments,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            System.Diagnostics.Process.Start(processInfo);
        }

        /// <summary>
        /// Only room systems accept INIT replies; elsewhere the exception goes to the router. A
        /// non-200 status returns without releasing initResponseReceived. During an unregistration
        /// wait, an onboarded reply triggers another INIT and a not-onboarded one resets
        /// onboarding. On the PIN-code path the reply completes onboarding or refreshes the PIN;
        /// every non-returning path then releases the init gate.
        /// </summary>
        private async Task HandleInitMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(HandleInitMessageAsync), LogLevel.Trace);

            if (!isRoomSystem)
            {
                throw new Exception("INIT responses not supported in non room systems");
            }

            try
            {
                // NOTE: A RESPONSE is 200 success - else 400 - Not Onboarded, no need to disconnect/re-register
                if (message.Status.Code != 200)
                {
                    return;
                }

                // This polling of INIT replies does not release initResponseReceived; the reset it
                // ends starts a new registration instead.
                if (waitingOnUnregistration)
                {
                    if (!message.Payload.IsOnboarded)
                    {
                        waitingOnUnregistration = false;
                        ResetOnboardingStatus();
                        return;
                    }

                    SendInitRequest();
                    return;
                }

                // If LCS is in PIN code onboarding path
                if (PinCodeOnboardingPath())
                {
                    if (message.Payload.IsOnboarded)
                    {
                        HandleOnboardedMessage(message);
                    }
                    else
                    {
                        HandlePinCodeOnboarding(message);
                    }
                }

                initResponseReceived.Set();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error in handling Init message");
                }
            }
        }

        /// <summary>
        /// Any status other than Known is first reset to Known, clearing the stored tenant, the
        /// onboarded gate and old PIN details, with failures rethrown. Then the new PIN, links and
        /// expiry are stored and the status becomes Pending. Example: an expiration of 300 seconds
        /// received at 10:00 gives an expiry five minutes later, stored as Unix milliseconds and as
        /// UTC time.
        /// </summary>
        private void HandlePinCodeOnboarding(UniversalLensMessage message)
        {
            if (mtrOnboarding.Status != MtrOnboarding.Known)
            {
                database.Delete("TenantId");

                if (mtrDeviceOnboarded.IsSet)
                {
                    mtrDeviceOnboarded.Reset();
                }

                // Because a Pending status is also reset here, each not-onboarded INIT reply
                // replaces the previous PIN with the one it carries.
                mtrOnboarding = mtrOnboarding with { Pin = string.Empty, OnboardingQrUrl = string.Empty, OnboardingUrl = string.Empty, PinExpiration = DateTimeOffset.MinValue.ToUnixTimeMilliseconds(), PinExpiresAt = DateTimeOffset.MinValue.UtcDateTime };
                ChangeOnboardingStatus(MtrOnboarding.Known, false);
            }

            // Update cached onboarding details
            if (mtrOnboarding.Status == MtrOnboarding.Known)
            {
                var expireTime = DateTimeOffset.Now.AddSeconds(message.Payload.OnboardingCodeExpiration);
                var unixTime = expireTime.ToUnixTimeMilliseconds();
                mtrOnboarding = mtrOnboarding with { Pin = message.Payload.OnboardingCode, OnboardingQrUrl = message.Payload.OnboardingQrUrl, OnboardingUrl = message.Payload.OnboardingUrl, PinExpiration = unixTime, PinExpiresAt = expireTime.UtcDateTime };
                ChangeOnboardingStatus(MtrOnboarding.Pending, true);
            }
        }

        /// <summary>
        /// Setting mtrDeviceOnboarded releases a registration blocked in HandleRoomSystemInitAsync;
        /// Known, Pending and Onboarded all map to Onboarded, anything else to Unknown.
        /// </summary>
        private void HandleOnboardedMessage(UniversalLensMessage message)
        {
            try
            {
                mtrDeviceOnboarded.Set();
                mtrOnboarding = mtrOnboarding with { TenantId = message.Payload.TenantId, OnboardingUrl = message.Payload.OnboardingUrl };
                database.Save("TenantId", message.Payload.TenantId);
                ChangeOnboardingStatus(MapOnboardedStatus(mtrOnboarding.Status), true);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "HandleOnboardedMessage failed");
                }

                PublishErrorOccurred(ex.Message, ErrorCode.InitPinCodeOnboarding);
            }
        }

        /// <summary>
        /// Provisioning and deprovisioning notices act only on room systems; other attributes are
        /// ignored, and errors are logged rather than passed to the router.
        /// </summary>
        private async Task HandleCloudMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            try
            {
                if (message.Payload.Attr == DeviceProvisioned)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Received Device Provisioned message from cloud, handling: {IsRoomSystem}", isRoomSystem);
                    }

                    if (isRoomSystem)
                    {
                        // After storing the tenant and publishing the status, INIT is sent again,
                        // and its reply goes through HandleInitMessageAsync with the status now
                        // onboarded.
                        mtrOnboarding = mtrOnboarding with { TenantId = message.Payload.TenantId, MtrDeviceId = mtrDeviceId, OnboardingUrl = message.Payload.OnboardingUrl };
                        database.Save("TenantId", message.Payload.TenantId);
                        ChangeOnboardingStatus(MapOnboardedStatus(mtrOnboarding.Status), true);
                        subscription.Publish(mtrOnboarding);

                        SendInitRequest();
                    }

                }
                else if (message.Payload.Attr == DeviceDeProvisioned)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Received Device Deprovisioned message from cloud");
                    }

                    if (isRoomSystem)
                    {
                        waitingOnUnregistration = false;
                        ResetOnboardingStatus();
                    }
                }

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error in handling cloud message");
                }
            }
        }

        /// <summary>
        /// Answers the cloud frame recorded by HandleUploadDiagnosticsMessageAsync. An unknown
        /// request id is logged and dropped; a reported error is sent as status 500; otherwise the
        /// file is uploaded and the uploader's result forwarded. Upload exceptions are only logged,
        /// so that frame then gets no response.
        /// </summary>
        private async Task HandleClientLogFileReady(ClientLogFileReady clientLogsReady)
        {
            // TryRemove hands each request id out once, so a duplicate ready event for the same
            // request is dropped.
            if (!idToFrameId.TryRemove(clientLogsReady.RequestId, out var frameId))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Could not find frameId");
                }
                return;
            }

            if (!string.IsNullOrEmpty(clientLogsReady.Error))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(clientLogsReady.Error);
                }

                lensMessageSender.SendUploadArchiveMessage(new UploadDiagnosticsData()
                {
                    Data = clientLogsReady.Error,
                    StatusCode = 500
                }, frameId);

                return;
            }

            try
            {
                var uploadResult = await logFilesUploader.UploadClientLogsAsync(clientLogsReady.FilePath, lensCommunicationTasksCancellationToken);
                lensMessageSender.SendUploadArchiveMessage(uploadResult, frameId);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error uploading client logs for requestId {RequestId}", clientLogsReady.RequestId);
                }
            }
        }

        /// <summary>
        /// Room systems upload their own logs directly; other systems ask a client over the bus to
        /// write logs into a fresh temporary directory, remembering the frame id for
        /// HandleClientLogFileReady.
        /// </summary>
        private async Task HandleUploadDiagnosticsMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            if (isRoomSystem)
            {
                var logUploadResult = await logFilesUploader.UploadRoomLogsAsync(lensCommunicationTasksCancellationToken);
                lensMessageSender.SendUploadArchiveMessage(logUploadResult, message.FrameId);
            }
            else
            {
                var requestId = Guid.NewGuid();
                idToFrameId[requestId] = message.FrameId;
                subscription.Publish(new ClientLogFilesNeeded { RequestId = requestId, DirectoryPath = logFilesUploader.CreateTemporaryLogDirectory() });
            }
        }

        /// <summary>
        /// Logs are requested by writing a device-specific path to the device's System Log setting;
        /// the method then waits for the file, uploads it and answers the frame. Any failure,
        /// including an unmapped device or a timed-out wait, is answered with status 500 and the
        /// exception text, and the log directory is deleted if it was left empty.
        /// </summary>
        public async Task HandleUploadFileMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            var deviceId = message.Payload.DeviceId;
            // Here deviceId holds the cloud-side id from the payload, while lensDeviceId holds the
            // local id returned by the mapping, empty when the device is unmapped.
            var lensDeviceId = MapLensDeviceIdToDeviceId(message.Payload.DeviceId);
            var pathToDeviceLogs = deviceLoggingHelper.GetDeviceLogPath(lensDeviceId);
            var fileName = fileSystem.GetFileName(pathToDeviceLogs);

            try
            {
                if (string.IsNullOrEmpty(lensDeviceId))
                {
                    throw new Exception("Cannot find lensDeviceId for given deviceId");
                }

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Requesting logs for device [{lensDeviceId}] to be written to path {pathToDeviceLogs}", lensDeviceId, pathToDeviceLogs);
                }

                subscription.Publish(new DeviceSettingUpdateRequested { DeviceId = lensDeviceId, SettingName = DeviceLogsSetting, SettingValue = pathToDeviceLogs, AutoMode = false });

                // A false result covers both timeout and cancellation; either becomes a
                // FileNotFoundException handled below.
                if (!await deviceLoggingHelper.WaitForFileCreationAsync(pathToDeviceLogs, cancellation).ConfigureAwait(false))
                {
                    throw new FileNotFoundException("File creation timed out or cancelled");
                }

                var result = await deviceLoggingHelper.UploadDeviceLogs(pathToDeviceLogs, fileName, deviceId, cancellation);

                lensMessageSender.SendUploadArchiveResponse(
                    new UploadFileData()
                    {
                        StatusCode = result.StatusCode,
                        Data = result.Data
                    },
                    message.FrameId);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error in handling UPLOAD_FILE message, for lensDeviceId [{lensDeviceId}]", lensDeviceId);
                }

                // Only an empty directory is removed, so files already written for the device are
                // kept.
                var storageDirectoryPath = fileSystem.GetDirectoryName(pathToDeviceLogs);

                if (!string.IsNullOrEmpty(pathToDeviceLogs)
                    && !string.IsNullOrEmpty(lensDeviceId)
                    && fileSystem.DirectoryExists(storageDirectoryPath)
                    && fileSystem.IsDirectoryEmpty(storageDirectoryPath))
                {
                    fileSystem.DeleteDirectory(storageDirectoryPath);
                }

                lensMessageSender.SendUploadArchiveResponse(
                    new UploadFileData()
                    {
                        StatusCode = 500,
                        Data = ex.Message
                    },
                    message.FrameId);
            }
        }

        /// <summary>
        /// Reports the public IP as the twin property pip; it is empty until a
        /// PublicIpAddressCollected event has arrived. Failures are only logged so startup
        /// continues.
        /// </summary>
        private async Task UpdateDeviceTwinConnectivityAsync()
        {
            try
            {
                var twinCollection = new TwinCollection();
                twinCollection["pip"] = devicePublicIp;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Sending Public IP to device twin: {DevicePublicIp}", devicePublicIp);
                }

                await lensMessageSender.UpdateDeviceTwinAsync(twinCollection);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Failed to send public IP to device twin");
                }
            }
        }

        /// <summary>
        /// Stores system information and derives the system name, room id and host PC id, the last
        /// being the BIOS serial, then releases any registration waiting on systemInformationReady.
        /// </summary>
        private void HandleSystemInformationCollected(SystemInformationCollected systemInformationCollected)
        {
            systemInformationData = systemInformationCollected.SystemInformation;
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Received system information: {SystemInformation}", systemInformationData);
            }

            systemName = systemInformationData.SystemName;
            roomDeviceId = systemInformationData.ApplicationId;
            hostPcDeviceId = systemInformationData.BiosSerialNumber;
            systemInformationReady.Set();
        }

        private void HandleNetworkInformationCollected(NetworkInformationCollected networkInformationCollected)
        {
            networkInformationData = networkInformationCollected.Interfaces;
            networkInformationReady.Set();
        }

        /// <summary>
        /// Wraps speed-test results in a payload attributed to the room device id and the proxy
        /// agent; the proxy agent version is read from the system database on each call.
        /// </summary>
        private void HandleSpeedTestInfo(SpeedTestInfo speedTestInfo)
        {
            var proxyAgentVersion = systemDatabase.GetLensDesktopProductVersion();

            lensMessageSender.SendSpeedTestInfo(new SpeedTestPayload
            {
                Value = new()
                {
                    ProxyAgent = clientContextProvider.ProxyAgent,
                    ProxyAgentVersion = proxyAgentVersion,
                    ProxyAgentId = mtrDeviceId,
                    EventTime = speedTestInfo.EndTime,
                    EventData = new()
                    {
                        DeviceId = roomDeviceId,
                        Metadata = new()
                        {
                            Bandwidth = new()
                            {
                                EndTime = speedTestInfo.EndTime,
                                DownloadMbps = speedTestInfo.DownloadMbps,
                                UploadMbps = speedTestInfo.UploadMbps,
                                PingLatencyMs = speedTestInfo.PingLatencyMs,
                                PingLossPercent = speedTestInfo.PingLossPercent,
                                PingJitterMs = speedTestInfo.PingJitterMs,
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Only online, cloud-supported devices are processed. The id mapping is saved first
        /// because orphan recovery, parent linking and the state entry built next all look up ids
        /// through it. A room system also requests the device's settings so that policy can be
        /// applied.
        /// </summary>
        private void HandleDeviceAttached(DeviceAttached device)
        {
            using var perfLogger = new PerformanceLogger(this.logger, nameof(HandleDeviceAttached), LogLevel.Trace);

            if (!DeviceStateIsOnline(device.Properties) || !IsDeviceSupportedByCloud(device.Properties))
            {
                return;
            }

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Received Device Attach/Updated event for device {SerialNumber} with DeviceState being {State}", device.Properties.SerialNumber, device.Properties.State.ToString());
            }

            SaveMappingOfLensDeviceIdToDeviceId(device.Properties.LensDeviceId, device.Properties.DeviceId);
            RecoverOrphanedChildIfNeeded(device.Properties.DeviceId);

            // Correlate with parent as needed
            UpdateParentDevice(device.Properties);

            var deviceInfoStateEntityData = new DeviceInfoStateEntityData(device.Properties, lensDeviceIdToDeviceId);
            this.devicesData.UpdateDevice(deviceInfoStateEntityData, "ADDED");

            HandlePeerDevices(device.Properties, deviceInfoStateEntityData);

            //This is required to ensure that the policy is applied to the device
            if (isRoomSystem && device.Properties != null)
            {
                subscription.Publish(new DeviceSettingsRequested() { DeviceId = device.Properties.DeviceId });
            }
        }

        /// <summary>
        /// For devices with an earbud peer, builds a peer connection from the earbud's lower-cased
        /// serial to the device, adds the charge-case connection re-pointed to start at the earbud
        /// when one exists, and adds the earbud as its own entry copied from the device with its
        /// own ids, form factor and state.
        /// </summary>
        private void HandlePeerDevices(Utilities.DeviceData device, DeviceInfoStateEntityData deviceInfoStateEntityData)
        {
            if (device.PeerDevices?.Earbud == null)
            {
                return;
            }

            // Update connections so that peer state management and earbud placement for settings works
            List<Connection> connections =
            [
                new Connection
                {
                    // Lower-casing keeps this source id equal to the peer entry's id and to the id
                    // linked to the parent in UpdateParentDevice.
                    From = device.PeerDevices.Earbud.GenesSerialNumber.ToLower(),
                    To = deviceInfoStateEntityData.DeviceId,
                    TargetEntityType = "device",
                    Connected = device.PeerDevices.Earbud.DeviceState != DeviceState.Disconnected,
                    Type = "peer"
                }
            ];

            AddChargeCaseConnectionIfPresent(device, deviceInfoStateEntityData, connections);

            var earbudState = DetermineEarbudState(device);

            var peerDeviceInfoStateEntityData = CreatePeerEarbudDeviceInfo(device, deviceInfoStateEntityData, connections, earbudState);

            // Add earbud as peer device (not separate top level device or parent)
            devicesData.UpdateDevice(peerDeviceInfoStateEntityData, "ADDED");
        }

        /// <summary>
        /// Reuses the device's existing connection whose target is the charge case serial, ignoring
        /// case, changing only its source to the earbud; nothing is added when no such connection
        /// exists.
        /// </summary>
        private static void AddChargeCaseConnectionIfPresent(Utilities.DeviceData device, DeviceInfoStateEntityData deviceInfoStateEntityData, List<Connection> connections)
        {
            if (device.PeerDevices?.ChargeCase == null)
            {
                return;
            }

            var chargeCaseConnection = deviceInfoStateEntityData.Connections.FirstOrDefault(c => string.Equals(c.To, device.PeerDevices.ChargeCase.GenesSerialNumber, StringComparison.OrdinalIgnoreCase));
            if (chargeCaseConnection != null)
            {
                connections.Add(chargeCaseConnection with
                {
                    From = device.PeerDevices?.Earbud?.GenesSerialNumber.ToLower()
                });
            }

        }

        /// <summary>
        /// The earbud's state is the left or right component state matching the peer's side;
        /// missing data or any other side counts as Disconnected.
        /// </summary>
        private DeviceState DetermineEarbudState(Utilities.DeviceData device)
        {
            if (device.MultiComponentState == null || device.PeerDevices?.Earbud == null)
            {
                return DeviceState.Disconnected;
            }

            return device.PeerDevices.EarbudSide switch
            {
                Utilities.Device.EarbudSide.Left => device.MultiComponentState.LeftEarbud,
                Utilities.Device.EarbudSide.Right => device.MultiComponentState.RightEarbud,
                _ => DeviceState.Disconnected
            };
        }

        private static DeviceInfoStateEntityData CreatePeerEarbudDeviceInfo(
            Utilities.DeviceData device,
            DeviceInfoStateEntityData deviceInfoStateEntityData,
            List<Connection> connections,
            DeviceState earbudState)
        {
            return deviceInfoStateEntityData with
            {
                DeviceId = device.PeerDevices?.Earbud?.GenesSerialNumber.ToLower(),
                DeviceSpecificInfo = deviceInfoStateEntityData.DeviceSpecificInfo with
                {
                    GenesSerialNumber = device.PeerDevices?.Earbud?.GenesSerialNumber,
                    TattooSerialNumber = device.PeerDevices?.Earbud?.TattooSerialNumber,
                    FormFactor = GetPeerEarbudFormFactor(device)
                },
                State = earbudState,
                Connections = connections
            };
        }

        /// <summary>
        /// Uses the peer's side name when available, else PrimaryEarbudSide, where any value other
        /// than Right maps to Left; empty when neither is set.
        /// </summary>
        private static string GetPeerEarbudFormFactor(Utilities.DeviceData device)
        {
            // Try EarbudSide from PeerDevices first
            string formFactor = device.PeerDevices?.EarbudSide.ToString();
            if (!string.IsNullOrEmpty(formFactor))
            {
                return formFactor;
            }

            // Fall back to DeviceData.PrimaryEarbudSide
            if (device.PrimaryEarbudSide != null)
            {
                return device.PrimaryEarbudSide == Utilities.Device.EarbudSide.Right
                    ? Utilities.Device.EarbudSide.Right.ToString()
                    : Utilities.Device.EarbudSide.Left.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// A mapping is saved only when the device is online and neither direction is known yet.
        /// While in DFU mode the device is reported once as CHANGED and further updates are
        /// ignored; the first update out of DFU mode clears that mark and runs the normal orphan,
        /// parent, state and peer updates.
        /// </summary>
        private void HandleDeviceUpdated(DeviceUpdated device)
        {
            if (!IsDeviceSupportedByCloud(device.Properties))
            {
                return;
            }

            if (DeviceStateIsOnline(device.Properties) && string.IsNullOrEmpty(MapDeviceIdToLensDeviceId(device.Properties.DeviceId)) && string.IsNullOrEmpty(MapLensDeviceIdToDeviceId(device.Properties.LensDeviceId)))
            {
                SaveMappingOfLensDeviceIdToDeviceId(device.Properties.LensDeviceId, device.Properties.DeviceId);
            }

            if (device.Properties.DfuMode)
            {
                if (!ongoingDfuDevicesMap.ContainsKey(device.Properties.LensDeviceId))
                {
                    SendDeviceRemovedUpdateToCloud(device.Properties.LensDeviceId);
                    ongoingDfuDevicesMap[device.Properties.LensDeviceId] = true;
                }

                return;
            }

            // Clearing the DFU mark here lets a later DFU session report the device again.
            ongoingDfuDevicesMap.TryRemove(device.Properties.LensDeviceId, out _);
            RecoverOrphanedChildIfNeeded(device.Properties.DeviceId);

            // Only update parent if the parent id has been set (potentially after being orphaned)
            UpdateParentDevice(device.Properties);

            var deviceInfoStateEntityData = new DeviceInfoStateEntityData(device.Properties, lensDeviceIdToDeviceId);
            this.devicesData.UpdateDevice(deviceInfoStateEntityData, "CHANGED");

            HandlePeerDevices(device.Properties, deviceInfoStateEntityData);
        }

        /// <summary>
        /// Checks whether the given device is the parent of a cached orphan and, if both are
        /// mapped, links the orphan's cloud-side id to this parent's cloud-side id. The cache entry
        /// is removed by the lookup, so when either id is still unmapped the link attempt is
        /// dropped.
        /// </summary>
        private void RecoverOrphanedChildIfNeeded(string parentDeviceId)
        {
            if (string.IsNullOrWhiteSpace(parentDeviceId))
            {
                return;
            }

            var lensOrphanedDeviceId = MapParentToOrphanedDeviceId(parentDeviceId);

            if (!string.IsNullOrWhiteSpace(lensOrphanedDeviceId))
            {
                var orphanedDeviceId = MapDeviceIdToLensDeviceId(lensOrphanedDeviceId);
                var parentLensDeviceId = MapDeviceIdToLensDeviceId(parentDeviceId);
                if (!string.IsNullOrWhiteSpace(orphanedDeviceId) && !string.IsNullOrWhiteSpace(parentLensDeviceId))
                {
                    {
                        logger.LogDebug("Fix orphaned Lens device {OrphanedDeviceId}, linking to parent {ParentDeviceId}", orphanedDeviceId, parentLensDeviceId);
                        devicesData.AddParent(orphanedDeviceId, parentLensDeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// When the parent's cloud-side id is unknown, the child is cached as an orphan if it names
        /// a parent at all, and its parent link is removed. Otherwise the child and its earbud peer
        /// are linked to the parent and the parent entry is re-queued as CHANGED.
        /// </summary>
        private void UpdateParentDevice(Utilities.DeviceData childProperties)
        {
            // Throws if LensDeviceId is null; both callers reach here only after
            // IsDeviceSupportedByCloud rejected blank ids.
            string childLensDeviceId = childProperties.LensDeviceId.ToLower();
            string parentLensDeviceId = MapDeviceIdToLensDeviceId(childProperties.ParentDeviceId);

            // If the parent Lens ID cannot be found, the parent probably has not been discovered yet or the parent is itself an orphan
            if (string.IsNullOrWhiteSpace(parentLensDeviceId))
            {
                /* NOTE: The reason for caching the most recent orphaned child is that a bug was found with Blackwood (RAVE service fails to assign a new
                ParentDeviceId for an earbud after an accessory shutdown causes the earbud to be process crashed -
                workaround has been to wait for the RAVE service to discover the new parent and set it without restarting the earbud process) */

                // Cache the child as orphaned as the ParentDeviceId now needs to be assigned
                if (!string.IsNullOrWhiteSpace(childProperties.ParentDeviceId))
                {
                    logger.LogDebug("Orphaned lens device detected, caching ParentDeviceId {ParentDeviceId} and orphaned DeviceId {DeviceId}", childProperties.ParentDeviceId, childProperties.DeviceId);
                    SaveMappingOfParentToOrphanedDeviceId(childProperties.ParentDeviceId, childProperties.DeviceId);
                }

                devicesData.RemoveParent(childLensDeviceId);
                return;
            }

            DeviceInfoStateEntityData parentDeviceInfo = devicesData.GetDevice(parentLensDeviceId);

            // Should not happen because of corner case logic above - if child sees a previously missing parent it is not orphaned and will be re-added via this method
            if (parentDeviceInfo == null)
            {
                return;
            }

            // Add mapping of child's lens device id to parent's lens device id
            devicesData.AddParent(childProperties.LensDeviceId, parentLensDeviceId);

            // Add mapping of peer's lens device id to parent's lens device id
            string peerDeviceId = childProperties.PeerDevices?.Earbud?.GenesSerialNumber.ToLower();
            if (peerDeviceId != null)
            {
                devicesData.AddParent(peerDeviceId, parentLensDeviceId);
            }

            devicesData.UpdateDevice(parentDeviceInfo, "CHANGED");
        }

        /// <summary>
        /// Detached devices skip the online check and keep their id mapping; the entry is sent as
        /// CHANGED carrying the detached state.
        /// </summary>
        private void HandleDeviceDetached(DeviceDetached device)
        {
            if (!IsDeviceSupportedByCloud(device.Properties))
            {
                return;
            }

            var deviceInfoStateEntityData = new DeviceInfoStateEntityData(device.Properties, lensDeviceIdToDeviceId);
            this.devicesData.UpdateDevice(deviceInfoStateEntityData, "CHANGED");

            HandlePeerDevices(device.Properties, deviceInfoStateEntityData);
        }

        /// <summary>
        /// Deletion finds the cloud-side id by scanning the mapping, removes the mapping and sends
        /// REMOVED; devices with no state entry are ignored and keep their mapping.
        /// </summary>
        private void HandleDeviceDeleted(DeviceDeleted device)
        {
            if (string.IsNullOrWhiteSpace(device.DeviceId))
            {
                return;
            }

            string lensDeviceIdFromDeviceId = MapDeviceIdToLensDeviceId(device.DeviceId);
            var deviceInfoStateEntityData = this.devicesData.GetDevice(lensDeviceIdFromDeviceId);

            if (deviceInfoStateEntityData == null)
            {
                return;
            }

            RemoveMappingOfLensDeviceIdToDeviceId(lensDeviceIdFromDeviceId);
            this.devicesData.UpdateDevice(deviceInfoStateEntityData, "REMOVED");
        }

        /// <summary>
        /// Persists the chosen method as the onboarding status, releases anything waiting on the
        /// method gate and sends INIT so the cloud reply drives the chosen path.
        /// </summary>
        private void HandleOnboardingMethodSelected(MtrOnboardingMethodSelected incomingEvent)
        {
            try
            {
                mtrOnboarding = mtrOnboarding with { Status = incomingEvent.SelectedOnboardingMethod };
                database.Save("OnboardingStatus", mtrOnboarding.Status);
                onboardingMethodSelected.Set();
                SendInitRequest();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Handle onboarding method selected failed");
                }

                PublishErrorOccurred(ex.Message, ErrorCode.FetchOnboardingMethod);
            }
        }

        /// <summary>
        /// If the receive loop is running and the request allows it, stops policy registration and
        /// sends an unregister request with a 10-second timeout; failures are logged and the reset
        /// continues. Non-room or not-yet-onboarded systems reset at once, while an onboarded room
        /// system waits for INIT replies to report it unonboarded.
        /// </summary>
        private async Task HandleMtrOnboardingResetAsync(MtrOnboardingResetRequested incomingEvent)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("HandleMtrOnboardingReset: RoomSystem: {IsRoomSystem} SkipUnregisterDevice: {SkipUnregisterDevice} lens message task running: {LensMessageTaskRunning}",
                    isRoomSystem, incomingEvent.SkipUnregisterDevice, lensMessageTaskRunning);
            }

            if (lensMessageTaskRunning && !incomingEvent.SkipUnregisterDevice)
            {
                try
                {
                    // Only send unregister device if we need to change onboarding flow while Lens device is still registered
                    using var cancellation = new CancellationTokenSource();
                    cancellation.CancelAfter(TimeSpan.FromSeconds(10));
                    devicePolicyRegistrationCoordinator.Stop();
                    await lensMessageSender.SendUnregisterDeviceRequestAsync(roomDeviceId, cancellation.Token);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Error sending device unregister message");
                    }
                }
            }

            if (!isRoomSystem || mtrOnboarding.Status != MtrOnboarding.Onboarded)
            {
                ResetOnboardingStatus();
            }
            else
            {
                waitingOnUnregistration = true;
                SendInitRequest();
            }
        }

        /// <summary>
        /// Tears down messaging on a tracked task while keeping the tenant: clearing the stored
        /// arguments stops disconnect and network retries, tasks and sender stop, device data and
        /// the assigned hub are cleared, the gates reset and the client disconnects. Room systems
        /// then register again with their stored token; failures become a LensMessagingReset error.
        /// </summary>
        private void ResetLensMessaging()
        {
            tasksTracker.Add(Task.Run(() =>
            {
                try
                {
                    lensRegisterAndConnectArgs = null;
                    CancelLensCommunicationTasks();
                    lensMessageSender.Stop();
                    subscription.Publish(new LensCloudRegistrationTerminated());
                    devicesData.Reset();
                    database.Delete("AssignedHub");
                    onboardingMethodSelected.Reset();
                    mtrDeviceOnboarded.Reset();
                    initResponseReceived.Reset();
                    ChangeIotConnectionStatus(IotConnectionState.Disconnected);
                    lensMessager.DisconnectIoT(true);

                    if (isRoomSystem)
                    {
                        RoomSystemLensRegisterAndConnect();
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Lens messaging reset failed");
                    }

                    PublishErrorOccurred("Lens messaging reset failed: " + ex.Message, ErrorCode.LensMessagingReset);
                }
            }));
        }

        /// <summary>
        /// Does what ResetLensMessaging does, apart from clearing the stored arguments and
        /// disconnecting, and also cleans the device list, resets the device client, deletes the
        /// tenant and starts a new onboarding state set to Unknown. That status change rethrows on
        /// failure, so it ends in the catch as a LensMessagingReset error.
        /// </summary>
        private void ResetOnboardingStatus()
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("ResetOnboardingStatus: roomSystem: {IsRoomSystem}", isRoomSystem);
            }

            tasksTracker.Add(Task.Run(() =>
            {
                try
                {
                    // Runs first so the device list is cleaned before device data is reset; it
                    // blocks with no timeout until DeviceListCleaned arrives.
                    CleanUpDeviceList();
                    CancelLensCommunicationTasks();
                    lensMessageSender.Stop();
                    subscription.Publish(new LensCloudRegistrationTerminated());
                    devicesData.Reset();
                    lensDeviceClient.Reset();
                    database.Delete("TenantId");
                    database.Delete("AssignedHub");
                    onboardingMethodSelected.Reset();
                    mtrDeviceOnboarded.Reset();
                    initResponseReceived.Reset();
                    mtrOnboarding = new();
                    cleanDeviceListReceived.Reset();
                    ChangeOnboardingStatus(MtrOnboarding.Unknown, false);

                    if (isRoomSystem)
                    {
                        RoomSystemLensRegisterAndConnect();
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Onboarding reset failed");
                    }

                    PublishErrorOccurred("Onboarding reset failed: " + ex.Message, ErrorCode.LensMessagingReset);
                }
            }));
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so an unavailable device counts as online when all
        /// devices are included even in DFU mode, while a connected one counts only outside DFU
        /// mode.
        /// </summary>
        private bool DeviceStateIsOnline(Utilities.DeviceData deviceProperties)
        {
            return !deviceProperties.DfuMode && deviceProperties.State == DeviceState.Connected ||
                    (clientContextProvider.IncludeAllDevices && deviceProperties.State == DeviceState.NotAvailable);
        }

        /// <summary>
        /// Resetting before publishing ensures a completion left over from an earlier cleanup
        /// cannot release this wait.
        /// </summary>
        private void CleanUpDeviceList()
        {
            cleanDeviceListReceived.Reset();
            subscription.Publish(new DeviceListCleanupRequested());
            cleanDeviceListReceived.Wait();
        }

        private void HandleDeviceListCleaned(DeviceListCleaned incomingEvent)
        {
            cleanDeviceListReceived.Set();
        }

        /// <summary>
        /// Verification is answered by the cloud's next INIT reply, handled in
        /// HandleInitMessageAsync.
        /// </summary>
        private void HandleOnboardingVerification(MtrOnboardingVerificationRequested incomingEvent) => SendInitRequest();

        /// <summary>
        /// Cancels the shared source, waits for the tracked tasks, optionally skipping
        /// registration, then disposes it and creates a fresh source linked to the host token.
        /// Waiting before disposal keeps the old token valid while tasks still observe it.
        /// </summary>
        private void CancelLensCommunicationTasks(bool withoutRegistration = false)
        {
            lensCommunicationTasksCancellation.Cancel();

            if (!withoutRegistration)
            {
                WaitTaskSafely(lensRegistrationTask, "Lens registration task");
            }

            WaitTaskSafely(lensMessagesSendingTask, "Lens device messages task");
            WaitTaskSafely(lensMessagesReceivingTask, "Lens incoming messages task");
            lensCommunicationTasksCancellation.Dispose();
            lensCommunicationTasksCancellation = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;
            lensMessageTaskRunning = false;
        }

        /// <summary>
        /// Task.Wait wraps failures, cancellation included, in AggregateException; all are
        /// swallowed and logged at Trace, because cancelled tasks are the normal outcome here.
        /// </summary>
        private void WaitTaskSafely(Task task, string taskDescription)
        {
            try
            {
                task.Wait();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace(ex, "Exception when waiting for {TaskDescription}", taskDescription);
                }
            }
        }

        /// <summary>
        /// Sends the whole current state as one message, unlike the per-device updates of the
        /// sending loop.
        /// </summary>
        private void SendDeviceInfoStateMessage()
        {
            lensMessageSender.SendDeviceInfoStateMessage(new DeviceInfoStateData { Entities = this.devicesData.DeviceInfoStateData });
        }

        private void SendNetworkInfoMessage()
        {
            // Select is lazy, so the interfaces are converted each time Interfaces is enumerated.
            var networkInterfaces = networkInformationData.Select(d => new NetworkInfoInterfaceData
            {
                ConnectionMode = d.ConnectionMode,
                ConnectionSpeed = d.ConnectionSpeed,
                ConnectionType = d.ConnectionType,
                DnsPrimaryAddress = d.DnsPrimaryAddress,
                DnsAlternativeAddress = d.DnsAlternativeAddress,
                DnsDomain = d.DnsDomain,
                Ipv4AddressSource = d.Ipv4AddressSource,
                Ipv4Address = d.Ipv4Address,
                Ipv4Gateway = d.Ipv4Gateway,
                Ipv4Subnet = d.Ipv4Subnet,
                Ipv4Vlan = d.Ipv4Vlan,
                Ipv6AddressSource = d.Ipv6AddressSource,
                Ipv6GlobalAddress = d.Ipv6GlobalAddress,
                Ipv6LinkLocalAddress = d.Ipv6LinkLocalAddress,
                Ipv6ULA = d.Ipv6ULA,
                Status802 = d.Status802,
                EapMethod = d.EapMethod,
                NtpServer = d.NtpServer
            });

            lensMessageSender.SendNetworkInfoMessage(new() { Interfaces = networkInterfaces });
        }

        /// <summary>
        /// A stored Unknown is promoted to Known, and any resulting status other than Unknown
        /// releases the method-selection gate. If reading fails, Unknown is stored; if even that
        /// fails, DBMtrOnboardingStatus is published. Example: a stored Pending stays Pending and
        /// sets the gate; a read error leaves Unknown and the gate unset.
        /// </summary>
        private void ReadMtrOnboardingStatusFromDatabase()
        {
            try
            {
                MtrOnboarding onboardingStatus = database.Read<MtrOnboarding>("OnboardingStatus");
                mtrOnboarding = mtrOnboarding with
                {
                    Status = onboardingStatus == MtrOnboarding.Unknown ? MtrOnboarding.Known : onboardingStatus,
                    TenantId = database.Read("TenantId")
                };
            }
            catch
            {
                try
                {
                    mtrOnboarding = mtrOnboarding with { Status = MtrOnboarding.Unknown };
                    database.Save("OnboardingStatus", MtrOnboarding.Unknown);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "Change Onboarding Status failed");
                    }

                    PublishErrorOccurred(ex.Message, ErrorCode.DBMtrOnboardingStatus);
                }
            }

            // Notify LCS connectivity test service that there is no action required to select onboarding method if not unknown
            if (mtrOnboarding.Status != MtrOnboarding.Unknown)
            {
                onboardingMethodSelected.Set();
            }
        }

        /// <summary>
        /// Updates, persists and publishes the status. With publishErrorOccurredOnError false a
        /// failure is rethrown instead of published, which lets the PIN and reset paths abort.
        /// </summary>
        private void ChangeOnboardingStatus(MtrOnboarding newStatus, bool publishErrorOccurredOnError = true)
        {
            try
            {
                mtrOnboarding = mtrOnboarding with { Status = newStatus };
                database.Save("OnboardingStatus", newStatus);
                subscription.Publish<IEvent>(mtrOnboarding);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Change Onboarding Status failed");
                }

                if (publishErrorOccurredOnError)
                {
                    PublishErrorOccurred(ex.Message, ErrorCode.MtrOnboardingStatusChange);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Connection state travels only inside the onboarding status event; failures are logged
        /// and not thrown.
        /// </summary>
        private void ChangeIotConnectionStatus(IotConnectionState connectionStatus)
        {
            try
            {
                mtrOnboarding = mtrOnboarding with { IotConnectionState = connectionStatus };
                subscription.Publish(mtrOnboarding);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Change Iot Connection Status failed, connected {Connected}", connectionStatus);
                }
            }
        }

        private void PublishErrorOccurred(string message, ErrorCode code)
        {
            subscription.Publish(new ErrorOccurred
            {
                Source = ErrorSource.LensMessagingBackgroundService,
                Message = message,
                Code = code
            });
        }

        private MtrOnboarding MapOnboardedStatus(MtrOnboarding lastStatus) => lastStatus switch
        {
            MtrOnboarding.Known => MtrOnboarding.Onboarded,
            MtrOnboarding.Pending => MtrOnboarding.Onboarded,
            MtrOnboarding.Onboarded => MtrOnboarding.Onboarded,
            _ => MtrOnboarding.Unknown,
        };

        /// <summary>
        /// Caches a full settings list for the sending loop, replacing anything pending for that
        /// device; an empty list or a missing cloud-side id is dropped.
        /// </summary>
        private void HandleDeviceSettingsRead(DeviceSettingsRead settingList)
        {
            // The settings read right now are all or nothing - if any failed to read entire read failed
            if (!settingList.Settings.Any() || string.IsNullOrEmpty(settingList.LensDeviceId))
            {
                return;
            }

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Settings list received for device with lens device ID: {LensDeviceId}", settingList.LensDeviceId);
            }

            cachedDeviceSettings[settingList.LensDeviceId] = new()
            {
                DeviceId = settingList.DeviceId,
                Settings = settingList.Settings,
                IsFullSettings = true,
            };
        }

        /// <summary>
        /// Caches a single changed setting. If an entry is already pending, the new setting goes
        /// first, followed by pending settings with other names, and the entry becomes partial.
        /// Example: pending full list A, B, C plus a new B gives new B, A, C with IsFullSettings
        /// false, so that device's initial batch waits for a later full read.
        /// </summary>
        private void HandleSettingValueUpdated(DeviceSettingValueRead settingRead)
        {
            string lensDeviceId = MapDeviceIdToLensDeviceId(settingRead.DeviceId);

            if (string.IsNullOrWhiteSpace(lensDeviceId) || settingRead.Setting.Meta == null)
            {
                return;
            }

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Setting {SettingName} updated for device with lens device ID: {LensDeviceId}. Sending Zoo Entity Update", settingRead.Setting.Name, lensDeviceId);
            }

            // This will replace any existing cached setting list for a device with a cached setting read for only that setting
            cachedDeviceSettings.AddOrUpdate(lensDeviceId, new CachedSetting
            {
                DeviceId = settingRead.DeviceId,
                Settings = new List<Setting>() { settingRead.Setting }.ToImmutableList(),
                IsFullSettings = false,
            },
                (oldDeviceId, oldValue) =>
                {
                    var newValue = new CachedSetting
                    {
                        DeviceId = settingRead.DeviceId,
                    };

                    var settings = new List<Setting> { settingRead.Setting };
                    settings.AddRange(oldValue.Settings.Where(s => s.Name != settingRead.Setting.Name));
                    newValue = newValue with { Settings = settings.ToImmutableList() };
                    newValue = newValue with { IsFullSettings = false };
                    return newValue;
                });
        }

        /// <summary>
        /// Lower-cases the key so cloud-side lookups ignore case; a later attach with the same id
        /// overwrites the local id.
        /// </summary>
        private void SaveMappingOfLensDeviceIdToDeviceId(string lensDeviceId, string deviceId)
        {
            lensDeviceIdToDeviceId[lensDeviceId.ToLower()] = deviceId;
        }

        private void SaveMappingOfParentToOrphanedDeviceId(string parentDeviceId, string childDeviceId)
        {
            orphanedChildToParentDeviceId[parentDeviceId] = childDeviceId;
        }

        private bool RemoveMappingOfLensDeviceIdToDeviceId(string lensDeviceId)
        {
            return lensDeviceIdToDeviceId.TryRemove(lensDeviceId.ToLower(), out _);
        }

        /// <summary>
        /// Returns empty when unmapped; lensDeviceId must not be null because it is lower-cased
        /// first.
        /// </summary>
        private string MapLensDeviceIdToDeviceId(string lensDeviceId)
        {
            if (!lensDeviceIdToDeviceId.TryGetValue(lensDeviceId.ToLower(), out var deviceId))
            {
                return string.Empty;
            }

            return deviceId;
        }

        /// <summary>
        /// Scans values with exact comparison and returns the first match's key, or empty when
        /// none; with two keys mapped to the same local id, which one is returned depends on
        /// enumeration order.
        /// </summary>
        private string MapDeviceIdToLensDeviceId(string deviceId)
        {
            return lensDeviceIdToDeviceId.FirstOrDefault(mapping => mapping.Value == deviceId, new KeyValuePair<string, string>(string.Empty, string.Empty)).Key;
        }

        /// <summary>
        /// Consumes the entry, so each cached orphan is handed out once.
        /// </summary>
        private string MapParentToOrphanedDeviceId(string parentDeviceId)
        {
            if (orphanedChildToParentDeviceId.TryRemove(parentDeviceId, out var childDeviceId))
            {
                return childDeviceId;
            }

            return string.Empty;
        }

        /// <summary>
        /// Only logs the reply; the reset flow that sent the request does not wait for it.
        /// </summary>
        private async Task HandleUnregisterDeviceResponseAsync(UniversalLensMessage message, CancellationToken cancellation)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("HandleUnregisterDeviceResponseAsync: frameId: {FrameId}", message.FrameId);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Applies telemetry settings from the policy, republishes it on the bus, then acknowledges
        /// the frame. Errors are logged and no acknowledgement is sent.
        /// </summary>
        private async Task HandleC10CommandAsync(LensDeviceC10PolicyMessage policyMessage, CancellationToken cancellation)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Processing C10 policy command: {Policy}", policyMessage.Payload);
                }

                // Process C10 policy data using the dedicated service
                var devicePolicyUpdateReceivedEvent = new DevicePolicyUpdateReceived { Policy = policyMessage.Payload };
                deviceSettingsProcessor.ProcessTelemetrySettings(devicePolicyUpdateReceivedEvent);
                subscription.Publish(devicePolicyUpdateReceivedEvent);

                lensMessageSender.SendC10MessageResponse(policyMessage);

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("C10 policy command response sent for frame: {FrameId}", policyMessage.FrameId);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Failed to process C10 policy message");
                }
            }

            await Task.CompletedTask;
        }

        private async Task HandlePushDevicePolicyCapabilitiesResponseAsync(IncomingLensMessage pushDevicePolicyResponse, CancellationToken cancellation)
        {
            // Guid.Parse throws for a frame id that is not a GUID, and that exception reaches the
            // router.
            var frameId = Guid.Parse(pushDevicePolicyResponse.FrameId);
            var code = pushDevicePolicyResponse.Status.Code;
            devicePolicyRegistrationCoordinator.HandleLensCloudResponse(frameId, code);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Marks a device as having newer firmware when the warnings show a newer file available,
        /// or show both that a file already exists and that the same file is on the device.
        /// Example: only the file-exists warning leaves device data unchanged.
        /// </summary>
        private void HandleAvailableNewerDfuResponse(DeviceDFUStatusResponse deviceDfuStatusResponse)
        {
            const DFUWarning fileExistsError = DFUWarning.DFUTransferNotAllowedNewerFilesAvailable;
            const DFUWarning fileAlreadyExists = DFUWarning.DFUTransferNotAllowedFileAlreadyExistsOnDevice;
            const DFUWarning alreadyOnDevice = DFUWarning.DFUTransferNotAllowedSameFileAlreadyOnDevice;

            bool hasNewerDfuAvailable = deviceDfuStatusResponse.Statuses.Contains(fileExistsError) ||
                                        (deviceDfuStatusResponse.Statuses.Contains(fileAlreadyExists) && deviceDfuStatusResponse.Statuses.Contains(alreadyOnDevice));
            if (!hasNewerDfuAvailable)
                return;

            var lensDeviceId = MapDeviceIdToLensDeviceId(deviceDfuStatusResponse.DeviceId);
            devicesData.TryUpdateConnectedDeviceDfuInformation(lensDeviceId, hasNewerDfuAvailable, deviceDfuStatusResponse.Version);
        }

        /// <summary>
        /// Forwards progress only for device-started updates with a cloud-side id; the failure
        /// reason is the start failure if present, else the in-process failure, else null.
        /// </summary>
        private void HandleDfuStatusReceivedEvent(DfuStatusChanged incomingDfuMsg)
        {
            if (incomingDfuMsg.ScheduleStatus != DfuStatus.Started_By_Device || string.IsNullOrEmpty(incomingDfuMsg.LensDeviceId))
                return;

            string failureReason = incomingDfuMsg.FailedToStartStatus?.ToString() ??
                                   incomingDfuMsg.DfuFailedInProcessStatus?.ToString();

            var dfuStatusMessage = new DfuStatusUpdateMessage()
            {
                Pid = incomingDfuMsg.LensProductId,
                DeviceId = incomingDfuMsg.LensDeviceId,
                ArchiveFile = incomingDfuMsg.ArchiveFile,
                SubFile = string.Empty,
                FailureReason = failureReason,
                PercentageComplete = incomingDfuMsg.Progress
            };

            lensMessageSender.SendDfuStatusUpdateMessage(dfuStatusMessage);
        }

        /// <summary>
        /// Publishes a response for the requested tenant token carrying either the JWT or the error
        /// text, so the requester gets an answer either way; the call uses the current
        /// communication token.
        /// </summary>
        private async void HandleGetJWTForTenantToken(GetJWTForTenantTokenRequested request)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("HandleGetJWTForTenantToken {Request}", request);
            }

            try
            {
                var jwtToken = await lensAuthLoginless.GetJWTForTenantTokenAsync(request.TenantToken, lensCommunicationTasksCancellationToken);
                subscription.Publish(new GetJWTForTenantTokenResponse { TenantToken = request.TenantToken, JWT = jwtToken });
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error while handling GetJWTForTenantToken {Request}", request);
                }

                subscription.Publish(new GetJWTForTenantTokenResponse { TenantToken = request.TenantToken, ErrorMessage = ex.Message });
            }
        }

        /// <summary>
        /// End-user registration always forces a fresh registration and carries no tenant token, so
        /// RegisterWithLensAsync takes the JWT route.
        /// </summary>
        private void HandleRegisterEndUserApplicationRequested(RegisterEndUserApplicationRequested request)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("HandleRegisterEndUserApplicationRequested {Request}", request);
            }

            var args = new LensRegisterAndConnectArgs
            {
                UserJWT = request.JWT,
                ClientVersion = request.ProxyAgentVersion,
                UserSubject = request.UserSubject,
                ForceLensRegister = true,
                ApplicationId = request.ApplicationId
            };

            LensRegisterAndConnect(args);
        }

        /// <summary>
        /// Tenant-token registration carries no JWT; the subject is filled from the loginless user
        /// info during registration.
        /// </summary>
        private void HandleRegisterEndUserApplicationWithTenantTokenRequested(RegisterEndUserApplicationWithTenantTokenRequested request)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("HandleRegisterEndUserApplicationWithTenantTokenRequested {Request}", request);
            }

            var args = new LensRegisterAndConnectArgs
            {
                UserJWT = null,
                TenantToken = request.TenantToken,
                ClientVersion = request.ProxyAgentVersion,
                UserSubject = null, // Will be retrieved via lico-lins/graphql with the tenant token
                Mail = request.Mail,
                UserName = request.UserName,
                FullName = request.FullName,
                ForceLensRegister = true,
                ApplicationId = request.ApplicationId
            };

            LensRegisterAndConnect(args);
        }

        /// <summary>
        /// A logged-in user is announced only with a tenant id and at least one of the two tokens;
        /// a plain room registration has neither token and announces nothing.
        /// </summary>
        private void PublishingLoggedInUser(string tenantId, string jwtToken, string tenantToken)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                return;
            }

            if (string.IsNullOrEmpty(jwtToken) && string.IsNullOrEmpty(tenantToken))
            {
                return;
            }

            subscription.Publish(new UserLoggedIn() { TenantId = tenantId, JwtToken = jwtToken, TenantToken = tenantToken });
        }

        /// <summary>
        /// Drops entries with no cloud-side id, maps those currently attached and hands the
        /// filtered list to device data; detached entries are passed on but not mapped.
        /// </summary>
        private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(HandleDevicesEnumerated), LogLevel.Trace);

            var filteredDevicesEnumerated = devicesEnumerated with
            {
                DevicesProperties = [.. devicesEnumerated.DevicesProperties.Where(x => !string.IsNullOrEmpty(x.LensDeviceId))]
            };

            foreach (var deviceProperties in filteredDevicesEnumerated.DevicesProperties)
            {
                if (deviceProperties.Attached)
                {
                    lensDeviceIdToDeviceId[deviceProperties.LensDeviceId.ToLower()] = deviceProperties.DeviceId;
                }
            }

            this.devicesData.AddEnumeratedDevices(filteredDevicesEnumerated);
        }

        private bool PinCodeOnboardingPath()
        {
            return MtrOnboardingUtilities.IsPinCodeOnboardingPath(mtrOnboarding.Status);
        }

        private bool Onboarded()
        {
            return mtrOnboarding.Status == MtrOnboarding.Onboarded;
        }

        /// <summary>
        /// Called by the policy coordinator when a device has no policy; an unmapped device is
        /// skipped, otherwise an immediate DFU check with a daily recheck is requested.
        /// </summary>
        public void PublishDfuScheduleWhenNoPolicyInPlace(string lensDeviceId)
        {
            lensDeviceIdToDeviceId.TryGetValue(lensDeviceId.ToLower(), out var deviceId);

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Device with lensDeviceId {LensDeviceId} is removed or not online at this moment. Failed to handle 204 policy response. Aborting.", lensDeviceId);
                }

                return;
            }

            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.CheckNow,
                DeviceId = deviceId,
                PolicyRequested = true,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = false
            });
        }

        /// <summary>
        /// Resume only marks the tracked devices as connected again; no registration is started
        /// here.
        /// </summary>
        private void HandleSystemResumed(MachineHasResumedFromSleep resumed)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System resumed from sleep");
            }

            devicesData.ChangeConnectionState(true);
        }

        /// <summary>
        /// Sleep only marks the tracked devices as disconnected.
        /// </summary>
        private void HandleSystemSleeper(MachineIsAboutToGoToSleep sleeper)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System is going to sleep {ServiceName}", ServiceName);
            }

            devicesData.ChangeConnectionState(false);
        }

        /// <summary>
        /// Schedules policy checks five minutes before the update start time, repeating every four
        /// hours from there. Example: start 02:00 gives 01:55; at 10:30 the candidates run 01:55,
        /// 05:55, 09:55, 13:55, so the first check waits 3h25m. An unparsable start time falls back
        /// to 01:00.
        /// </summary>
        private void HandleDfuAutomaticUpdateSettingsChanged(DfuAutomaticUpdateSettingsChanged incomingEvent)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("{Method}: {Event}", nameof(HandleDfuAutomaticUpdateSettingsChanged), incomingEvent);
            }

            TimeSpan startTime;
            try { startTime = TimeSpan.Parse(incomingEvent.StartTime); }
            catch (Exception) { logger.LogError("Invalid start time format. Defaulting to 1 AM."); startTime = TimeSpan.FromHours(1); }

            var offset = startTime - TimeSpan.FromMinutes(5);

            TimeSpan currentTime = DateTime.Now.TimeOfDay;
            var interval = TimeSpan.FromHours(4);
            var nextExecutionTime = offset;
            while (nextExecutionTime < currentTime) nextExecutionTime += interval;
            var initialWaitTime = nextExecutionTime - currentTime;

            // The previous timer is disposed before the new one is created, so only one schedule
            // is active.
            policyCheckTimer?.Dispose();

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("{Method}: Scheduling device policy check at: {CheckTimeInUTC}", nameof(HandleDfuAutomaticUpdateSettingsChanged), (DateTime.Today.Add(nextExecutionTime)).ToUniversalTime().ToString("O"));
            }

            policyCheckTimer = new Timer(AskForPoliciesWhenUpdateWindowIsClose, null, initialWaitTime, interval);
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. Builds a device-to-product map of connected
        /// devices plus this application; a duplicate id, or a device id equal to mtrDeviceId,
        /// throws ArgumentException, which the catch logs, skipping that round. Nothing is
        /// requested while unregistered.
        /// </summary>
        private void AskForPoliciesWhenUpdateWindowIsClose(object state)
        {
            try
            {
                Dictionary<string, string> futurePids = devicesData.GetConnectedDevices().ToDictionary(d => d.DeviceId, d => d.ProductId);
                futurePids.Add(mtrDeviceId, clientContextProvider.Pid);

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("{Method} registered: {IsRegistered} devices: {Devices}", nameof(AskForPoliciesWhenUpdateWindowIsClose), lensMessager.IsLensRegistered, string.Join(",", futurePids.Keys));
                }

                if (!lensMessager.IsLensRegistered)
                {
                    return;
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Update window is close. Asking for policies for connected devices.");
                }

                devicePolicyRegistrationCoordinator.AskForPoliciesForConnectedDevices(futurePids);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error while asking for policies");
                }
            }
        }

        /// <summary>
        /// This and the following handlers forward processed call and analytics events to the
        /// sender unchanged.
        /// </summary>
        private void HandleCallConnectionProcessed(CallConnectionProcessed callConnectionProcessed)
        {
            lensMessageSender.SendCallConnectionMessage(callConnectionProcessed);
        }

        private void HandleCallCdrInfoProcessed(CallCdrInfoProcessed callCdrInfoProcessed)
        {
            lensMessageSender.SendCallCdrInfoMessage(callCdrInfoProcessed);
        }

        private void HandleAcousticIncidentEventBatch(AcousticIncidentEventBatch acousticIncidentEventBatch)
        {
            lensMessageSender.SendAcousticIncidentBatchMessage(acousticIncidentEventBatch);
        }

        private void HandleConversationAnalyticsEventBatch(ConversationAnalyticsEventBatch conversationAnalyticsEventBatch)
        {
            lensMessageSender.SendConversationAnalyticsBatchMessage(conversationAnalyticsEventBatch);
        }

        private void HandleLinkQualityEventBatch(LinkQualityEventBatch linkQualityEventBatch)
        {
            lensMessageSender.SendLinkQualityBatchMessage(linkQualityEventBatch);
        }

        private void HandleTwaEventBatch(TwaEventBatch twaEventBatch)
        {
            lensMessageSender.SendTwaBatchMessage(twaEventBatch);
        }

        /// <summary>
        /// Merges the update into the cache by property name via reflection: null values and empty
        /// strings keep the cached value, anything else overwrites it. Value-type properties are
        /// never null, so a false bool always overwrites a cached true. The merged set is processed
        /// only once mtrDeviceId is known; otherwise registration replays it.
        /// </summary>
        private void HandleApplicationSettingsUpdated(ApplicationSettingsUpdated updated)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Handling application settings updated for {MtrDeviceId}: {Updated}", mtrDeviceId, updated);
            }

            var cachedProps = cachedApplicationSettings.GetType().GetProperties();
            var updatedProps = updated.GetType().GetProperties();
            for (var i = 0; i < cachedProps.Length; i++)
            {
                var cachedProp = cachedProps[i];
                var updatedProp = updatedProps.FirstOrDefault(p => p.Name == cachedProp.Name);
                if (updatedProp != null)
                {
                    var updatedValue = updatedProp.GetValue(updated);
                    var cachedValue = cachedProp.GetValue(cachedApplicationSettings);

                    if (updatedValue != null)
                    {
                        if (!(updatedValue is string s) || !string.IsNullOrEmpty(s))
                        {
                            cachedProp.SetValue(cachedApplicationSettings, updatedValue);
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(mtrDeviceId))
            {
                deviceSettingsProcessor.ProcessAppSettings(mtrDeviceId, cachedApplicationSettings);
            }
        }

        /// <summary>
        /// Passes software settings with the current mtrDeviceId, which is empty before
        /// registration completes.
        /// </summary>
        private void HandleDeviceSoftwareSettingsUpdated(DeviceSoftwareSettingsUpdated updated)
        {
            deviceSettingsProcessor.ProcessDeviceSoftwareSettings(mtrDeviceId, updated);
        }

        private void HandleDeviceFaceTrackingUpdated(DeviceFaceTrackingUpdated updated)
        {
            lensMessageSender.SendFaceTrackingInfoMessage(updated);
        }

        /// <summary>
        /// Any MTRUserDisplayName reading releases WaitForMtrDisplayName, a null value being stored
        /// as empty.
        /// </summary>
        private void HandleMtrUserDisplayNameSetting(Setting setting)
        {
            if (setting?.Name == "MTRUserDisplayName")
            {
                mtrUserDisplayName = setting.ValueString ?? string.Empty;
                mtrUserDisplayReceived.Set();
            }
        }

        /// <summary>
        /// The display-name check runs before the device-id check, so a registration waiting on the
        /// name is released even before mtrDeviceId is known; the setting itself is processed only
        /// once it is.
        /// </summary>
        private void HandleMtrSettingValueRead(MtrSettingValueRead mtrSettingValueRead)
        {
            HandleMtrUserDisplayNameSetting(mtrSettingValueRead.Setting);

            if (string.IsNullOrWhiteSpace(mtrDeviceId))
            {
                return;
            }

            deviceSettingsProcessor.ProcessMtrSettings(mtrDeviceId, new MtrSettingsRead { Settings = ImmutableList.Create(mtrSettingValueRead.Setting) });
        }

        private void HandleMtrSettingsRead(MtrSettingsRead mtrSettingsRead)
        {
            foreach (var setting in mtrSettingsRead.Settings)
            {
                HandleMtrUserDisplayNameSetting(setting);
            }

            if (string.IsNullOrWhiteSpace(mtrDeviceId))
            {
                return;
            }

            deviceSettingsProcessor.ProcessMtrSettings(mtrDeviceId, mtrSettingsRead);
        }

        /// <summary>
        /// Only stored; the value reaches the cloud through the twin update in the startup
        /// messages.
        /// </summary>
        private void HandlePublicIpAddressCollected(PublicIpAddressCollected collected)
        {
            devicePublicIp = collected.PublicIp;
        }

        /// <summary>
        /// Each new peripheral is upserted; old peripherals whose MAC address is absent from the
        /// new list are marked removed. Example: old M1, M2 and new M2, M3 update M2 and M3 and
        /// remove M1.
        /// </summary>
        private void HandleDeviceAttachedPeripheralsChanged(DeviceAttachedPeripheralsChanged devicePeripherals)
        {
            foreach (var newDevice in devicePeripherals.NewDevices)
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace("[{DeviceId:l}] Updating peripheral device {peripheralDeviceId} with status: {status}", devicePeripherals.DeviceId, newDevice.DeviceInfo.MacAddress, newDevice.Status);
                }

                devicesData.UpdatePeripheral(newDevice, devicePeripherals.DeviceId, false);
            }

            var removedDevices = devicePeripherals.OldDevices.FindAll(oldDevice => !devicePeripherals.NewDevices.Any(newDevice => oldDevice.DeviceInfo.MacAddress == newDevice.DeviceInfo.MacAddress));
            foreach (var removedPeripheral in removedDevices)
            {
                devicesData.UpdatePeripheral(removedPeripheral, devicePeripherals.DeviceId, true);
            }
        }

        /// <summary>
        /// Retries the last registration on any availability change, as long as arguments are
        /// stored.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, EventArgs e)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Reconnecting to IoT Hub after network availability change with args: {Args}",
                    JsonSerializer.Serialize(lensRegisterAndConnectArgs, DefaultJsonOptions.SerializeForLogs));
            }

            if (lensRegisterAndConnectArgs != null)
            {
                RetryLensRegisterAndConnect(lensRegisterAndConnectArgs);
            }
        }

        // Private record to hold device settings with all required information
        private record CachedSetting
        {
            public string DeviceId { get; init; } = string.Empty;
            public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
            /// <summary>
            /// True only for complete lists from DeviceSettingsRead; merged single-setting entries
            /// are false.
            /// </summary>
            public bool IsFullSettings { get; init; } = false;
        }

        /// <summary>
        /// Sealed, so further cleanup goes through Dispose(bool).
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The isDisposed flag makes repeated calls release each resource once, while base.Dispose
        /// runs on every call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;

                if (disposing)
                {
                    // Dispose managed objects
                    lensMessageSender?.Dispose();
                    devicePolicyRegistrationCoordinator?.Dispose();
                    systemInformationReady?.Dispose();
                    networkInformationReady?.Dispose();
                    callConnectionUpdateReady?.Dispose();
                    onboardingMethodSelected?.Dispose();
                    mtrDeviceOnboarded?.Dispose();
                    initResponseReceived?.Dispose();
                    cleanDeviceListReceived?.Dispose();
                    mtrUserDisplayReceived?.Dispose();
                    subscription?.Dispose();
                    lensCommunicationTasksCancellation?.Dispose();
                    policyCheckTimer?.Dispose();
                }

                // No unmanaged resources to dispose
            }

            base.Dispose();
        }
    }
}
