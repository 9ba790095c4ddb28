/*
 * Turns device, call and audio-analytics events from the event bus into per-device cloud events,
 * and pushes acoustic-event reporting settings to devices. Attach and update events fill a table
 * of device data keyed by connection path, and every other handler uses it to resolve the lens
 * device id, preferring a device that is connected through a connector. Call state changes are
 * published at once, while acoustic, conversation, link quality and TWA events are grouped per
 * lens device id and flushed by a loop that InitializeAsync starts. A matching policy stores the
 * report-acoustic-events flag, sends it to every tracked device and is replayed to each device
 * that attaches later; room systems get no device settings.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Events.CallControl;
using LensControlService.Interfaces.ClientContext;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService
{
    public class CallEventsHandlerBackgroundService : EventHandlingBackgroundService
    {
        /// <summary>
        /// Application ids (compared ignoring case) mapped to the component that registered them;
        /// only the first registration of each id leads to a default-settings publish.
        /// </summary>
        public ConcurrentDictionary<string, string> ApplicationRegisteredLensCloudIds { get; private set; }
            = new(StringComparer.OrdinalIgnoreCase);

        private readonly IGraphQlQuery graphQlQuery;

        private readonly bool isRoom;
        private readonly bool defaultReportAcousticEventsForApplication;

        /// <summary>
        /// Overwritten by the constructor with the configured value; the initializer applies only
        /// if the constructor is bypassed.
        /// </summary>
        private readonly TimeSpan aersReportingSettingCheckInterval = TimeSpan.FromHours(4);

        /// <summary>
        /// How often are collected batches of AA events pushed out. 
        /// </summary>
        private readonly TimeSpan eventBatchSendingInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Keyed by connection path, either the primary bus device id or the USB bus device id, so
        /// one device can appear under two keys with the same DeviceData.
        /// </summary>
        private readonly Dictionary<string, DeviceData> pathToDeviceDataDictionary = new();
        /// <summary>
        /// The four batch dictionaries are keyed by lens device id and are used as their own lock
        /// objects, because the flushing loop runs on a separate task from the bus handlers that
        /// fill them.
        /// </summary>
        private readonly Dictionary<string, List<AcousticIncidentProcessed>> acousticIncidentBatch = new();
        private readonly Dictionary<string, List<ConversationAnalyticsEventProcessed>> conversationAnalyticsBatch = new();
        private readonly Dictionary<string, List<LinkQualityEventProcessed>> linkQualityBatch = new();
        private readonly Dictionary<string, List<TwaEventProcessed>> twaEventBatch = new();
        /// <summary>
        /// Set from system information; until it arrives, no policy can match this application.
        /// </summary>
        private string? applicationId;
        /// <summary>
        /// Null until a policy for this application carries a report-acoustic-events value; while
        /// null, newly attached devices get no AERS settings.
        /// </summary>
        private bool? currentAERSSettingValue;

        public CallEventsHandlerBackgroundService(ILogger<CallEventsHandlerBackgroundService> logger,
                                                  IBus eventBus,
                                                  IGraphQlQuery graphQlQuery,
                                                  IConfiguration configuration,
                                                  IClientContextProvider clientContextProvider)
            : base(logger, nameof(CallEventsHandlerBackgroundService), eventBus)
        {
            this.graphQlQuery = graphQlQuery;

            // Every handler is registered as blocking; the flag that the policy handler stores is
            // later read by the attach handler.
            subscription
                .RegisterBlocking<CallStateUpdated>(HandleCallStateUpdated)
                .RegisterBlocking<AcousticIncidentOccurred>(HandleAcousticIncidentOccurred)
                .RegisterBlocking<ConversationAnalyticsEventOccurred>(HandleConversationAnalyticsEventOccurred)
                .RegisterBlocking<LinkQualityEventOccurred>(HandleLinkQualityEventOccurred)
                .RegisterBlocking<TwaEventOccurred>(HandleTwaEvent)
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<SystemInformationCollected>(HandleSystemInformation)
                .RegisterBlocking<ApplicationDeviceRegistered>(HandleSendingDefaultAERSValueForApplication)
                .RegisterBlocking<DevicePolicyUpdateReceived>(HandleApplicationPolicyUpdateReceived)
                ;

            isRoom = clientContextProvider.IsRoom;
            defaultReportAcousticEventsForApplication = false;

            // TimeSpan.Parse takes the "hh:mm:ss" form, so "00:00:15" gives 15 seconds; a missing
            // key throws ArgumentNullException and a badly formatted one fails parsing, so the
            // service cannot be built without both settings.
            aersReportingSettingCheckInterval = TimeSpan.Parse(configuration["CallEvents:AersReportingSettingCheckInterval"]
                ?? throw new ArgumentNullException("CallEvents:AersReportingSettingCheckInterval"));

            eventBatchSendingInterval = TimeSpan.Parse(configuration["CallEvents:AcousticEventsBatchSendingInterval"]
                ?? throw new ArgumentNullException("CallEvents:AcousticEventsBatchSendingInterval"));
        }

        /// <summary>
        /// Returns at once so startup is not held up; the flushing loop keeps running on the thread
        /// pool and is handed to tasksTracker so its lifetime can be followed. It ends when
        /// gracefulShutdownToken is cancelled.
        /// </summary>
        protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
        {
            Task task = Task.Run(async () =>
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Starting periodic batched acoustic event sending");
                }

                await StartPeriodicBatchedEventSendingAsync(gracefulShutdownToken);

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Stopped periodic batched acoustic event sending");
                }
            });

            tasksTracker.Add(task);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Update device settings with new sets of values
        /// </summary>
        private void PublishAersSettingsForTheDevice(string devicePath, bool aersSettingValue, string deviceId)
        {
            // Gives the lowercase text "true" or "false", which is sent both in the AERS settings
            // event and in the device setting requests.
            var aersValueString = aersSettingValue
                ? true.ToString().ToLower()
                : false.ToString().ToLower();

            // Both AERS settings (TWA and acoustic incident reporting) always get the same value,
            // addressed by connection path.
            subscription.Publish(new AERSSettingsReceived()
            {
                DevicePath = devicePath,
                Settings = new AERSEventSetting[] {
                    new()
                    {
                        Name = "TWAReporting",
                        Value = aersValueString
                    },
                    new()
                    {
                        Name = "AcousticIncidentReporting",
                        Value = aersValueString
                    }
                }
            });

            // The same value is also requested as two named device settings, this time addressed
            // by device id rather than by path.
            subscription.Publish(new DeviceSettingUpdateRequested() { DeviceId = deviceId, SettingName = "AAL Acoustic Incident Reporting Mode", SettingValue = aersValueString });
            subscription.Publish(new DeviceSettingUpdateRequested() { DeviceId = deviceId, SettingName = "AAL TWA Reporting Mode", SettingValue = aersValueString });
        }

        /// <summary>
        /// Runs once per application id: later registrations of an id already in the dictionary
        /// change nothing. On a non-room system the default, false, is announced until a policy
        /// says otherwise.
        /// </summary>
        private void HandleSendingDefaultAERSValueForApplication(ApplicationDeviceRegistered registered)
        {
            // The check and the add are separate steps, but TryAdd does not overwrite an entry, so
            // the first component stays recorded.
            if (!ApplicationRegisteredLensCloudIds.ContainsKey(registered.ApplicationId))
            {
                ApplicationRegisteredLensCloudIds.TryAdd(registered.ApplicationId, registered.Component);

                if (!isRoom)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Sending Default Values For Report Acoustic Events for Application.");
                    }

                    subscription.Publish(new ApplicationSettingsUpdated()
                    {
                        ReportAcousticEvents = defaultReportAcousticEventsForApplication
                    });
                }
            }
        }

        /// <summary>
        /// Brings a newly attached device in line with the last policy value.
        /// </summary>
        private void TryCheckAndPublishAersSettingsForTheAttachedDevice(DeviceAttached deviceAttached)
        {
            if (isRoom)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("AERS not supported for room systems.");
                }
                return;
            }

            // The primary bus id is preferred; the USB bus id is used only when the primary one is
            // null or empty, and a device with neither gets no settings.
            string? devicePath = null;
            if (!string.IsNullOrEmpty(deviceAttached.Properties?.PrimaryConnectionBusDeviceId)) {
                devicePath = deviceAttached.Properties.PrimaryConnectionBusDeviceId;
            
            } else if (!string.IsNullOrEmpty(deviceAttached.Properties?.UsbConnectionBusDeviceId)) {
                devicePath = deviceAttached.Properties.UsbConnectionBusDeviceId;
            
            } else{
                return;
            }

            // With no policy value yet received, nothing is sent; the device picks up the value
            // later when a policy arrives and is sent to every tracked path.
            if (currentAERSSettingValue.HasValue)
            {
                PublishAersSettingsForTheDevice(devicePath, currentAERSSettingValue.Value, deviceAttached.Properties!.DeviceId);
            }
        }

        /// <summary>
        /// Flushes first and waits afterwards, so the first batches go out as soon as the loop
        /// starts; with a 15 second interval the later flushes run about every 15 seconds plus the
        /// flush time.
        /// </summary>
        private async Task StartPeriodicBatchedEventSendingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                SendBatchedEventsAndClear<AcousticIncidentEventBatch, AcousticIncidentProcessed>(acousticIncidentBatch);
                SendBatchedEventsAndClear<ConversationAnalyticsEventBatch, ConversationAnalyticsEventProcessed>(conversationAnalyticsBatch);
                SendBatchedEventsAndClear<LinkQualityEventBatch, LinkQualityEventProcessed>(linkQualityBatch);
                SendBatchedEventsAndClear<TwaEventBatch, TwaEventProcessed>(twaEventBatch);

                try
                {
                    // Cancelling the token while waiting throws TaskCanceledException, which ends
                    // the loop at once instead of waiting out the interval.
                    await Task.Delay(eventBatchSendingInterval, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    break; // Cancellation is requested, exit the loop
                }
            }
        }

        /// <summary>
        /// Publishes one batch event of type T for each lens device id, carrying that device's list
        /// of collected items, and then empties the dictionary. An empty dictionary publishes
        /// nothing.
        /// </summary>
        private void SendBatchedEventsAndClear<T, T2>(Dictionary<string, List<T2>> batchedData) where T : IBatchedAcousticEvent<T2>, IEvent, new()
        {
            // Holding the same lock the handlers take means no item can be added between
            // publishing and clearing, so none is lost or sent twice.
            lock (batchedData)
            {
                foreach (KeyValuePair<string, List<T2>> pair in batchedData)
                {
                    subscription.Publish(new T()
                    {
                        LensDeviceId = pair.Key,
                        BatchedData = pair.Value
                    });
                }
                // The published events keep the list objects; clearing drops only the dictionary
                // entries, so the next event for a device starts a new list.
                batchedData.Clear();
            }
        }

        /// <summary>
        /// Stores the device under each connection path it has, replacing earlier data for the same
        /// path, and then applies any stored AERS value.
        /// </summary>
        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            if (!string.IsNullOrEmpty(deviceAttached.Properties?.PrimaryConnectionBusDeviceId)) {
                pathToDeviceDataDictionary[deviceAttached.Properties.PrimaryConnectionBusDeviceId] = deviceAttached.Properties;
            }
            if (!string.IsNullOrEmpty(deviceAttached.Properties?.UsbConnectionBusDeviceId)) {
                pathToDeviceDataDictionary[deviceAttached.Properties.UsbConnectionBusDeviceId] = deviceAttached.Properties;
            }

            TryCheckAndPublishAersSettingsForTheAttachedDevice(deviceAttached);
        }

        /// <summary>
        /// Uses the first entry whose DeviceId matches and removes both of its path keys; if no
        /// tracked device matches, nothing is removed.
        /// </summary>
        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            // Find device to remove by deviceId
            DeviceData? deviceToRemove = pathToDeviceDataDictionary.FirstOrDefault(x => x.Value.DeviceId == deviceDetached.Properties.DeviceId).Value;
            if (!string.IsNullOrEmpty(deviceToRemove?.PrimaryConnectionBusDeviceId))
            {
                pathToDeviceDataDictionary.Remove(deviceToRemove.PrimaryConnectionBusDeviceId);
            }
            if (!string.IsNullOrEmpty(deviceToRemove?.UsbConnectionBusDeviceId))
            {
                pathToDeviceDataDictionary.Remove(deviceToRemove.UsbConnectionBusDeviceId);
            }
        }

        /// <summary>
        /// Same path-keyed upsert as attach, but it does not resend AERS settings.
        /// </summary>
        private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
        {
            if (!string.IsNullOrEmpty(deviceUpdated.Properties?.PrimaryConnectionBusDeviceId)) {
                pathToDeviceDataDictionary[deviceUpdated.Properties.PrimaryConnectionBusDeviceId] = deviceUpdated.Properties;
            }
            if (!string.IsNullOrEmpty(deviceUpdated.Properties?.UsbConnectionBusDeviceId)) {
                pathToDeviceDataDictionary[deviceUpdated.Properties.UsbConnectionBusDeviceId] = deviceUpdated.Properties;
            }
        }

        private void HandleSystemInformation(SystemInformationCollected systemInformationCollected)
        {
            applicationId = systemInformationCollected.SystemInformation.ApplicationId;
        }

        /// <summary>
        /// Events from untracked paths are dropped (the lookup logs an error). A Disconnected state
        /// produces both a call record with end time and duration and the connection event; every
        /// other state produces only the connection event.
        /// </summary>
        private void HandleCallStateUpdated(CallStateUpdated callStateUpdated)
        {
            if (TryGetLensDeviceIdFromDictionaryByPath(callStateUpdated.DeviceId, nameof(CallStateUpdated), out string? lensDeviceId))
            {
                if (callStateUpdated.Name == CallStateName.Disconnected)
                {
                    subscription.Publish(new CallCdrInfoProcessed()
                    {
                        LensDeviceId = lensDeviceId,

                        CallId = callStateUpdated.CallId,
                        CallDirection = callStateUpdated.Direction,
                        EndTime = callStateUpdated.EventTime,
                        LineType = callStateUpdated.LineType,
                        Source = callStateUpdated.Source,
                        Name = MapCallsStatusName(callStateUpdated.Name),
                        PluginId = callStateUpdated.PluginId,
                        SoftphoneVersion = callStateUpdated.SoftphoneVersion,
                        CallDurationMs = callStateUpdated.Duration,
                        UserAction = callStateUpdated.UserAction,
                        RelatedDeviceEvent = callStateUpdated.RelatedDeviceEvent
                    });
                }

                subscription.Publish(new CallConnectionProcessed()
                {
                    LensDeviceId = lensDeviceId,
                    CallId = callStateUpdated.CallId,
                    CallDirection = callStateUpdated.Direction,
                    EventTime = callStateUpdated.EventTime,
                    LineType = callStateUpdated.LineType,
                    Source = callStateUpdated.Source,
                    CallStatus = MapCallsStatusName(callStateUpdated.Name)
                });
            }
        }

        /// <summary>
        /// Limiter names come from the bitmask, and the raw mask is kept beside them. The first
        /// incident for a lens device id creates its list; later ones append until the next flush.
        /// </summary>
        private void HandleAcousticIncidentOccurred(AcousticIncidentOccurred acousticIncidentOccurred)
        {
            if (TryGetLensDeviceIdFromDictionaryByPath(acousticIncidentOccurred.DevicePath, nameof(AcousticIncidentOccurred), out string? lensDeviceId))
            {
                lock (acousticIncidentBatch)
                {
                    // The four batching handlers follow this pattern: create the list on first
                    // sight of a lens device id inside the lock, then append.
                    if (!acousticIncidentBatch.TryGetValue(lensDeviceId, out _))
                    {
                        acousticIncidentBatch[lensDeviceId] = new();
                    }
                    acousticIncidentBatch[lensDeviceId].Add(new()
                    {
                        LimiterBitMask = acousticIncidentOccurred.ActiveLimiters,
                        ActiveLimiters = GetActiveLimiters(acousticIncidentOccurred.ActiveLimiters),
                        IncidentDuration = acousticIncidentOccurred.Duration,
                        GainThreshold = acousticIncidentOccurred.GainThreshold,
                        DurationThreshold = acousticIncidentOccurred.DurationThreshold,
                        AudioLevelBeforeLimiting = acousticIncidentOccurred.PreLimiterSplEstimate,
                        AudioLevelAfterLimiting = acousticIncidentOccurred.PostLimiterSplEstimate,
                        IncidentTime = acousticIncidentOccurred.EventTime,
                        CallId = acousticIncidentOccurred.CallId,
                    });
                }
            }
        }

        /// <summary>
        /// Copies the talk, level, noise, peak and volume readings into the batch for the resolved
        /// lens device id; the flushing loop sends them later.
        /// </summary>
        private void HandleConversationAnalyticsEventOccurred(ConversationAnalyticsEventOccurred conversationAnalyticsEventOccurred)
        {
            if (TryGetLensDeviceIdFromDictionaryByPath(conversationAnalyticsEventOccurred.DevicePath, nameof(ConversationAnalyticsEventOccurred), out string? lensDeviceId))
            {
                lock (conversationAnalyticsBatch)
                {
                    if (!conversationAnalyticsBatch.TryGetValue(lensDeviceId, out _))
                    {
                        conversationAnalyticsBatch[lensDeviceId] = new();
                    }
                    conversationAnalyticsBatch[lensDeviceId].Add(new()
                    {
                        IncidentTime = conversationAnalyticsEventOccurred.EventTime,
                        Periodicity = conversationAnalyticsEventOccurred.Periodicity,
                        FarTalk = conversationAnalyticsEventOccurred.FarTalk,
                        NearTalk = conversationAnalyticsEventOccurred.NearTalk,
                        OverTalk = conversationAnalyticsEventOccurred.OverTalk,
                        TxLevelIn = conversationAnalyticsEventOccurred.TxLevelIn,
                        TxLevelOut = conversationAnalyticsEventOccurred.TxLevelOut,
                        RxLevelIn = conversationAnalyticsEventOccurred.RxLevelIn,
                        RxLevelOut = conversationAnalyticsEventOccurred.RxLevelOut,
                        TxNoiseIn = conversationAnalyticsEventOccurred.TxNoiseIn,
                        TxNoiseOut = conversationAnalyticsEventOccurred.TxNoiseOut,
                        RxNoiseIn = conversationAnalyticsEventOccurred.RxNoiseIn,
                        RxNoiseOut = conversationAnalyticsEventOccurred.RxNoiseOut,
                        TxPeakIn = conversationAnalyticsEventOccurred.TxPeakIn,
                        TxPeakOut = conversationAnalyticsEventOccurred.TxPeakOut,
                        RxPeakIn = conversationAnalyticsEventOccurred.RxPeakIn,
                        RxPeakOut = conversationAnalyticsEventOccurred.RxPeakOut,
                        TxVolume = conversationAnalyticsEventOccurred.TxVolume,
                        RxVolume = conversationAnalyticsEventOccurred.RxVolume,
                        SideToneVolume = conversationAnalyticsEventOccurred.SideToneVolume,
                        CallId = conversationAnalyticsEventOccurred.CallId,
                        LineType = conversationAnalyticsEventOccurred.LineType,
                        Type = conversationAnalyticsEventOccurred.Type
                    });
                }
            }
        }

        /// <summary>
        /// Link quality readings are batched per lens device id in the same way; events from
        /// untracked paths are dropped.
        /// </summary>
        private void HandleLinkQualityEventOccurred(LinkQualityEventOccurred linkQualityEventOccurred)
        {
            if (TryGetLensDeviceIdFromDictionaryByPath(linkQualityEventOccurred.DevicePath, nameof(LinkQualityEventOccurred), out string? lensDeviceId))
            {
                lock (linkQualityBatch)
                {
                    if (!linkQualityBatch.TryGetValue(lensDeviceId, out _))
                    {
                        linkQualityBatch[lensDeviceId] = new();
                    }
                    linkQualityBatch[lensDeviceId].Add(new()
                    {
                        Periodicity = linkQualityEventOccurred.Periodicity,
                        RSSI = linkQualityEventOccurred.RSSI,
                        LFOM = linkQualityEventOccurred.LFOM,
                        RawLinkQuality = linkQualityEventOccurred.RawLinkQuality,
                        IncidentTime = linkQualityEventOccurred.EventTime,
                        LinkQualityVersion = linkQualityEventOccurred.LinkQualityVersion,
                        CallId = linkQualityEventOccurred.CallId,
                        Type = linkQualityEventOccurred.Type,
                    });
                }
            }
        }

        /// <summary>
        /// TWA events are batched like acoustic incidents, mapping the limiter estimates and the
        /// TWA duration and threshold to the processed fields.
        /// </summary>
        private void HandleTwaEvent(TwaEventOccurred twaEvent)
        {
            if (TryGetLensDeviceIdFromDictionaryByPath(twaEvent.DevicePath, nameof(TwaEventOccurred), out string? lensDeviceId))
            {
                lock (twaEventBatch)
                {
                    if (!twaEventBatch.TryGetValue(lensDeviceId, out _))
                    {
                        twaEventBatch[lensDeviceId] = new();
                    }
                    twaEventBatch[lensDeviceId].Add(new()
                    {
                        Periodicity = twaEvent.Periodicity,
                        AudioLevelBeforeLimiting = twaEvent.PreLimiterSplEstimate,
                        AudioLevelAfterLimiting = twaEvent.PostLimiterSplEstimate,
                        Duration = twaEvent.TwaDuration,
                        DurationThreshold = twaEvent.TwaThreshold,
                        IncidentTime = twaEvent.EventTime,
                        CallId = twaEvent.CallId,
                        LineType = twaEvent.LineType
                    });
                }
            }
        }

        /// <summary>
        /// Acts only on a policy that lists this application's id among its DeviceIds. When it
        /// carries the report-acoustic-events value, the value is stored, sent to every tracked
        /// path and announced as application settings.
        /// </summary>
        private void HandleApplicationPolicyUpdateReceived(DevicePolicyUpdateReceived received)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Received application policy data {PolicyData}", received.Policy);
            }

            // A payload that deserializes to null is logged and ignored.
            C10Policy? receivedPolicy = JsonSerializer.Deserialize<C10Policy>(received.Policy, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);

            if (receivedPolicy == null)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Received policy data not valid json {PolicyData}", received.Policy);
                }
                return;
            }

            // Comparison ignores case through ToLower; a missing DeviceIds list, or a null
            // applicationId, means no match.
            bool isForCurrentApplication = receivedPolicy.DeviceIds?.Find(id => id.ToLower() == applicationId?.ToLower()) != null;

            if (!isForCurrentApplication)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Received policy data {ReceivedPolicy} is not for the current application {ApplicationId}", received.Policy, applicationId);
                }
                return;
            }

            // Assigned even when the nested value is missing, which sets the stored value back to
            // null, so later attachments get nothing until a policy carries it again.
            currentAERSSettingValue = receivedPolicy.Input
                                                    ?.Com?.Valnenex?.AudioPolicyUpdates?.ReportAcousticEvents;
            
            if(currentAERSSettingValue.HasValue)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Handling new policy settings, report acoustic events [{CurrentAERSSettingValue}]", currentAERSSettingValue);
                }

                bool aersSettingValue = currentAERSSettingValue.Value;

                // A device tracked under both a primary and a USB path receives the settings
                // twice, once for each path key.
                foreach (var pair in pathToDeviceDataDictionary)
                {
                    PublishAersSettingsForTheDevice(pair.Key, aersSettingValue, pair.Value.DeviceId);
                }

                subscription.Publish(new ApplicationSettingsUpdated()
                {
                    ReportAcousticEvents = aersSettingValue
                });
            }
        }

        /// <summary>
        /// Resolves the device that owns an event. If another tracked device lists the device at
        /// this path as its parent and has a primary bus id, that child's lens device id is
        /// returned; otherwise the device at the path is used. Example: a dongle at path P with
        /// DeviceId D, plus a headset whose ParentDeviceId is D and whose primary bus id is set,
        /// resolves P to the headset's lens device id.
        /// </summary>
        private bool TryGetLensDeviceIdFromDictionaryByPath(string path, string eventName, [MaybeNullWhen(false)] out string lensDeviceId)
        {
            if (pathToDeviceDataDictionary.TryGetValue(path, out var parentDeviceData))
            {
                // Takes the first matching entry; a child tracked under two paths is the same data
                // either way.
                DeviceData? child = pathToDeviceDataDictionary.FirstOrDefault(x => 
                                        x.Value.ParentDeviceId == parentDeviceData.DeviceId).Value;

                // A child without a primary bus id does not count, so the device at the path is
                // reported instead.
                if (string.IsNullOrEmpty(child?.PrimaryConnectionBusDeviceId))
                {
                    lensDeviceId = parentDeviceData.LensDeviceId;
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("The device for which event was raised is already a main device (or dongle but cloud not find the device that is connected to it) (deviceId: {LensDeviceId})", parentDeviceData.LensDeviceId);
                    }
                }
                else
                {
                    lensDeviceId = child.LensDeviceId;
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("The device for which event was raised is just a connector (e.g. dongle). Returning main device lensDeviceId instead. (connectorId: {ParentLensDeviceId} mainDeviceId: {ChildLensDeviceId})", parentDeviceData.LensDeviceId, child?.LensDeviceId);
                    }
                }
                return true;
            }


            // An unknown path is logged as an error and returns false, so callers drop the event.
            lensDeviceId = null;
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Error while handling {EventName}. The device (path: {Path}) for which the event occurred is not attached.", eventName, path);
            }
            return false;
        }

        /// <summary>
        /// Several states share a cloud name: Connecting and Muted map to "connected", Held to
        /// "started", and Disconnected, Voicemail and Error to "stopped". Any state not listed
        /// falls back to its enum name in lowercase.
        /// </summary>
        private string MapCallsStatusName(CallStateName statusName) => statusName switch
        {
            CallStateName.None => "unknown",
            CallStateName.Started => "started",
            CallStateName.Stopped => "stopped",
            CallStateName.Connecting => "connected",
            CallStateName.Connected => "connected",
            CallStateName.Disconnected => "stopped",
            CallStateName.Held => "started",
            CallStateName.Muted => "connected",
            CallStateName.Voicemail => "stopped",
            CallStateName.Error => "stopped",
            _ => statusName.ToString().ToLower(),
        };

        /// <summary>
        /// Each key is a single bit, bits 0 to 4; mask bits above these match no entry and are
        /// ignored.
        /// </summary>
        private static readonly ImmutableDictionary<byte, string> activeLimitersBitmaskFlagsDictionary = ImmutableDictionary.CreateRange(new KeyValuePair<byte, string>[]
        {
            KeyValuePair.Create((byte)(1 << 0), "G616"),                  // 00000001
            KeyValuePair.Create((byte)(1 << 1), "Anti-Startle Level"),    // 00000010
            KeyValuePair.Create((byte)(1 << 2), "Anti-Startle Duration"), // 00000100
            KeyValuePair.Create((byte)(1 << 3), "Anti-Startle Delta"),    // 00001000
            KeyValuePair.Create((byte)(1 << 4), "Output Level Limiter")   // 00010000
        });

        /// <summary>
        /// Yields the name of each flag whose bit is set in the mask; a zero or negative mask
        /// yields nothing. The order of names follows the dictionary's enumeration.
        /// </summary>
        private IEnumerable<string> GetActiveLimiters(int bitMask)
        {
            if (bitMask > 0)
            {
                foreach (var flag in activeLimitersBitmaskFlagsDictionary)
                {
                    // Zero means every bit of the flag is also set in the mask. For a mask of 5
                    // (00000101), the flags 1 and 4 pass, giving "G616" and "Anti-Startle
                    // Duration", while flag 2 leaves bit 1 set in the result and is skipped.
                    if ((~bitMask & flag.Key) == 0)
                    {
                        yield return flag.Value;
                    }
                }
            }
        }
    }
}
