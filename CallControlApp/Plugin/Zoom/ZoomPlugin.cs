/*
 * Connects an audio-call SDK, reached through the IZoomSdkDll wrapper, to host call-control code.
 * Host requests such as answer, end, hold and mute become SetAudioCmd commands, and SDK events
 * flow back to registered IPluginListener objects. Each incoming event takes a fixed path: the SDK
 * callback puts the AudioResponseData into a blocking queue, and one background loop takes events
 * in order. The loop drops most events while no device is active and dispatches the rest to
 * handlers, which update the shared call-state flags and notify listeners. Initialize must run
 * first: it starts the loop, waits until the loop is running and only then registers the callback.
 * Dispose tears the SDK channel down and clears the active device; the active device, the listener
 * list and the call flags each have their own lock.
 */
using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// Several threads touch one instance: host threads calling the Send methods and
    /// SetActiveDevice, the SDK callback thread (which only enqueues), the single event-loop thread
    /// that runs most handlers, and thread-pool tasks that handle mute and unmute events.
    /// </summary>
    public class ZoomPlugin : IPlugin, IDisposable, IActiveDeviceListener
    {

        private readonly string pluginName;
        /// <summary>
        /// Numeric identifier supplied by the host; it is separate from the fixed GUID in id, which
        /// is the value passed to every listener notification.
        /// </summary>
        private readonly int pluginId;
        private readonly Guid id = PluginGuid.ZOOM;

        /// <summary>
        /// Every SDK call goes through this wrapper; the constructor creates a ZoomSdkDll when none
        /// is passed, so a caller can inject a substitute.
        /// </summary>
        private readonly IZoomSdkDll zoomDll;
        /// <summary>
        /// Guarded by listenerListLock. Notifications never enumerate it directly; they loop over
        /// the copy from GetListeners, so a listener may register or unregister from inside a
        /// callback.
        /// </summary>
        private readonly ICollection<IPluginListener> listenerList = new List<IPluginListener>();
        private readonly object listenerListLock = new();
        /// <summary>
        /// Guards activeDevice and activeDeviceName together, so a device and its name are set and
        /// cleared as a pair.
        /// </summary>
        private readonly object activeDeviceLock = new();
        /// <summary>
        /// Held while the SDK channel is enabled or disabled and while a callback enqueues an
        /// event, so no event can be added during setup or while teardown swaps the queue.
        /// </summary>
        private readonly object sdkChannelLock = new();
        private string activeDeviceName = string.Empty;
        private IDevice activeDevice;
        /// <summary>
        /// Set to true only after the callback is registered successfully, which makes repeated
        /// SetSdkEnable and SetSdkDisable calls return early.
        /// </summary>
        private bool isSDKChannelEnabled = false;


        /// <summary>
        /// Kept in a field so the delegate stays reachable for as long as the SDK may invoke it; a
        /// local would become collectable once SetSdkEnable returns.
        /// </summary>
        private AudioCallBack zoomAudioCallback;
        /// <summary>
        /// OnZoomAudioCallback adds to this queue and ZoomEventsProcessingLoop takes from it.
        /// Teardown replaces it with an empty instance to drop pending events.
        /// </summary>
        private BlockingCollection<AudioResponseData> audioResponseQueue = new BlockingCollection<AudioResponseData>();
        private readonly ILogger<ZoomPlugin> logger;
        private readonly ZoomCallState zoomCallState = new();

        /// <summary>
        /// Milliseconds that SetSdkEnable waits for the loop to signal readiness before it gives up
        /// and tears the channel down.
        /// </summary>
        private const int WaitAudioResponseQueueToBecomeReady = 5000;
        private System.Threading.Tasks.Task audioResponseQueueProcessing;
        private System.Threading.CancellationTokenSource audioResponseProcessingCts;
        /// <summary>
        /// The loop sets this once when it starts and resets it in the finally block of every
        /// iteration, so it only marks the startup point; SetSdkEnable waits on it once, right
        /// after starting the task.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim audioResponseQueueReadyForProcessing = new(initialState: false);

        /// <summary>
        /// Makes no SDK call apart from creating the default wrapper; the channel is opened later
        /// by Initialize.
        /// </summary>
        public ZoomPlugin(ILogger<ZoomPlugin> logger, string pluginName, int pluginId, IZoomSdkDll zoomDll = null)
        {
            this.logger = logger;
            this.zoomDll = zoomDll ?? new ZoomSdkDll();
            this.pluginName = pluginName;

            this.pluginId = pluginId;
        }

        public Guid GetId()
        {
            return id;
        }

        public int GetPluginId()
        {
            return pluginId;
        }

        public string GetName()
        {
            return pluginName;
        }

        public string GetVersion()
        {
            try
            {
                // Zero-filled before the call and passed by ref so the SDK can fill in the four
                // fields.
                ZoomClientVersion clientVerion = new ZoomClientVersion() { dwVerMajor = 0, dwVerMinor = 0, dwPatchLevel = 0, dwVerBuild = 0 };
                var result = zoomDll.GetZoomClientVersion(ref clientVerion);

                if (result == ZoomSdkErrorCode.ZoomSdkErrorCode_Success)
                {
                    var version = clientVerion.dwVerMajor + "." + clientVerion.dwVerMinor + "." + clientVerion.dwPatchLevel + "." + clientVerion.dwVerBuild;
                    return version;
                }
            }
            catch (Exception ex)
            {
                logger?.LogError("GetVersion failed: {@ex}", ex);
            }

            return "";
        }

        public bool Initialize()
        {
            try
            {
                var isInitialized = false;
                var clientVersion = GetVersion();

                // If a callback arrives on another thread as soon as SetAudioCallBack returns, it
                // blocks in OnZoomAudioCallback until the whole enable sequence has finished,
                // including the device-name query.
                lock (sdkChannelLock)
                {

                    isInitialized = SetSdkEnable();
                }

                // True when the channel was enabled now or was already enabled; false on failure
                // or exception.
                return isInitialized;
            }
            catch (Exception ex)
            {
                logger?.LogError("Initialize failed: {@ex}", ex);
            }

            return false;
        }

        public void RegisterListener(IPluginListener listener)
        {
            try
            {
                lock (listenerListLock)
                {
                    // Duplicates are not checked. A listener added twice is notified twice, and
                    // each UnregisterListener call removes only one occurrence.
                    listenerList.Add(listener);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "RegisterListener() Exception on Zoom plugin listener addition");
            }
        }

        public void UnregisterListener(IPluginListener listener)
        {
            try
            {
                lock (listenerListLock)
                {
                    listenerList.Remove(listener);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "UnregisterListener() Exception on Zoom plugin listener removal");
            }
        }

        /// <summary>
        /// Returns false only for an empty friendly name or a failed SetAudioDeviceV2 call. Any
        /// exception, including one from a null device, is logged and the method falls through to
        /// return true.
        /// </summary>
        public bool SetActiveDevice(IDevice device)
        {
            try
            {
                string deviceFriendlyName = device.GetDeviceInterfaceFriendlyName();

                // The same device id, compared case-insensitively, returns true at once: no SDK
                // call and no listener notification.
                if (activeDevice != null && string.Equals(activeDevice.GetId(), device.GetId(), StringComparison.OrdinalIgnoreCase))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("SetActiveDevice(): device {@deviceName} is already selected.", deviceFriendlyName);
                    }

                    return true;
                }

                // Checked before ResetActiveDevice, so a device without a name leaves the current
                // active device in place.
                if (string.IsNullOrEmpty(deviceFriendlyName))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("SetActiveDevice(): device name is empty.");
                    }

                    return false;
                }

                // Listeners are told about the reset and the call flags are cleared before the SDK
                // switch. If SetAudioDeviceV2 then fails, the plugin is left with no active
                // device.
                ResetActiveDevice();

                // Only the friendly name identifies the device to the SDK. Serial, line and model
                // are sent as empty strings, in the order name, serial, line, model.
                string lineID = "";
                string headsetModel = "";
                string headsetSN = "";

                if (!zoomDll.SetAudioDeviceV2(deviceFriendlyName, headsetSN, lineID, headsetModel))
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("--> SetAudioDeviceV2({@deviceName}) FAILED", deviceFriendlyName);
                    }

                    return false;
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Zoom command: --> SetAudioDeviceV2({@deviceName}) called successfully.", deviceFriendlyName);
                    }
                }

                lock (activeDeviceLock)
                {
                    // Normally null after ResetActiveDevice; if another thread set a device in
                    // between, that device is deactivated before it is replaced.
                    activeDevice?.SetDeactivated();
                    // Passes this plugin, which implements IActiveDeviceListener, so the device is
                    // given this instance.
                    device.SetActivated(this);

                    activeDevice = device;
                    this.activeDeviceName = deviceFriendlyName;
                }

                // Notify plugin listeners after device is successfully selected and activated
                foreach (var listener in GetListeners())
                {
                    listener.OnPluginDeviceActivated(PluginGuid.ZOOM, device);
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "SetActiveDevice(): exception");
                }
            }

            return true;
        }

        public void ResetActiveDevice()
        {
            // With no active device, the method only logs a warning: listeners get no reset
            // notification and the call flags stay as they are.
            lock (activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("ResetActiveDevice() Zoom plugin has no active device set!");
                    }

                    return;
                }
            }

            // Listeners are notified between the two lock sections, so activeDeviceLock is not
            // held while listener code runs; the event loop takes that lock for each event.
            if (logger?.IsEnabled(LogLevel.Information) ?? false)
            {
                logger?.LogInformation("ResetActiveDevice() Resetting active audio device");
            }

            // Notify plugin listeners to end all active and on hold calls BEFORE setting the device
            // to null for the plugin. Then if listener try to interact with plugin it should be
            // aware that there is no any active device set.
            OnPluginDeviceReset();

            lock (activeDeviceLock)
            {
                // Mark device as deactivated
                activeDevice?.SetDeactivated();
                activeDevice = null;
                this.activeDeviceName = string.Empty;
            }
        }

        private void OnPluginDeviceReset()
        {
            // Flags are cleared before listeners run, so the next SDK event is handled from an
            // idle state; for example, a later HOOK_OFF counts as a new outgoing call.
            zoomCallState.Ringing = false;
            zoomCallState.OnHold = false;
            zoomCallState.InCall = false;
            zoomCallState.Muted = false;

            // Notify plugin listeners to end all active and on hold calls
            // before device is reset on the plugin.
            foreach (var listener in GetListeners())
            {
                // activeDevice has not been cleared yet, so listeners receive the device being
                // reset.
                listener.OnPluginDeviceReset(id, activeDevice);
            }
        }

        private IEnumerable<IPluginListener> GetListeners()
        {
            // On exception the empty list is returned, and callers simply notify no one.
            List<IPluginListener> pluginListenerList = new List<IPluginListener>();

            try
            {
                lock (listenerListLock)
                {
                    pluginListenerList = listenerList.ToList();
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "GetListeners() Failed to obtain listeners");
            }

            return pluginListenerList;
        }

        public string GetActiveDeviceName()
        {
            // Empty string while no device is active.
            return activeDeviceName;
        }

        public void SendSetMuteRequest(bool isMute)
        {
            try
            {
                // The returned code is discarded and no flag changes here. The call state changes
                // only when a matching event comes back through the callback queue.
                if (isMute)
                {
                    logger?.LogInformation("Zoom command: --> MUTE");
                    ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_MUTE);
                }
                else
                {
                    logger?.LogInformation("Zoom command: --> UNMUTE");
                    ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_UNMUTE);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError("SendSetMuteRequest() exception {@ex}", ex);
            }
        }

        public void SendAnswerCallRequest(Guid callId)
        {
            try
            {
                // Answering is an off-hook command. When the HOOK_OFF event arrives,
                // OnZoomEventHookOFF reports acceptance if Ringing is set.
                logger?.LogInformation("Zoom command: --> HOOK_OFF");
                ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
            }
            catch (Exception ex)
            {
                logger?.LogError("SendAnswerCallRequest() exception {@ex}", ex);
            }
        }

        public void SendEndCallRequest(Guid callId)
        {
            try
            {
                // Ending and rejecting send the same HOOK_ON command. The resulting HOOK_ON event
                // makes OnZoomEventHookON end all calls for the listeners.
                logger?.LogInformation("SendEndCallRequest({@callId}): Zoom command: --> HOOK_ON", callId);
                ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            }
            catch (Exception ex)
            {
                logger?.LogError("SendEndCallRequest() exception {@ex}", ex);
            }
        }

        public void SendHoldCallRequest(Guid callId)
        {
            try
            {
                logger?.LogInformation("Zoom command: --> HOLD");
                ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOLD);
            }
            catch (Exception ex)
            {
                logger?.LogError("SendHoldCallRequest() exception {@ex}", ex);
            }
        }

        public void SendFlashRequest(Guid callId)
        {
            try
            {
                // Toggles on the local flag: not on hold sends HOLD, on hold sends UNHOLD. The
                // flag changes only when the HOLD or UNHOLD event is processed, so two flashes
                // before that event arrives both send HOLD.
                if (!zoomCallState.OnHold)
                {
                    SendHoldCallRequest(callId);
                }
                else
                {
                    SendResumeCallRequest(callId);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError("SendFlashRequest() exception {@ex}", ex);
            }
        }

        public void SendRejectCallRequest(Guid callId)
        {
            try
            {
                logger?.LogInformation("SendRejectCallRequest({@callId}): Zoom command: --> HOOK_ON", callId);
                ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            }
            catch (Exception ex)
            {
                logger?.LogError("SendRejectCallRequest() exception {@ex}", ex);
            }
        }

        public void SendResumeCallRequest(Guid callId)
        {
            try
            {
                // The OnHold flag is cleared later by OnZoomEventUNHOLD, not here.
                logger?.LogInformation("Zoom command: --> UNHOLD");
                ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_UNHOLD);
            }
            catch (Exception ex)
            {
                logger?.LogError("SendRejectCallRequest() exception {@ex}", ex);
            }
        }

        // IActiveDeviceListener
        public void OnDeviceMuteChanged(string devFriendlyName, bool isMute)
        {
            // Carries a mute change from the device to the SDK. It is forwarded only during a
            // call, with a non-empty name that equals the active device name exactly
            // (case-sensitive); a change from headset "B" while "A" is active is dropped.
            try
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                logger.LogInformation("Device:OnDeviceMuteChanged({@isMute}). Thread Id {@threadId}", isMute, threadId);
                if (!zoomCallState.InCall)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Mute state change ignored: no active Zoom call.");
                    }

                    return;
                }

                if (string.IsNullOrEmpty(devFriendlyName))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Mute state change ignored: device name is empty.");
                    }

                    return;
                }

                if (this.activeDeviceName != devFriendlyName)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Mute state change ignored: device name {@devFriendlyName} does not match active device name {@activeDeviceName}.", devFriendlyName, this.activeDeviceName);
                    }

                    return;
                }

                SendSetMuteRequest(isMute);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("OnDeviceMuteChanged() exception {ex}", ex);
                }
            }
        }

        private void SendGetDeviceName()
        {
            try
            {
                logger?.LogInformation("Zoom command: --> ZoomAudio_GETDEVNAME");
                // The reply comes back through the callback as a GETDEVNAME event. The loop
                // processes that event even with no active device, and OnZoomEventGetDEVNAME
                // passes the name to listeners.
                ZoomSdkErrorCode result = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_GETDEVNAME);
            }
            catch (Exception ex)
            {
                logger?.LogError("SendGetDeviceName() exception {@ex}", ex);
            }
        }

        private string RemoveDeviceNameBrackets(string devName)
        {
            try
            {
                string removerDevName = devName;
                var pairs = devName.Split('(');
                if (pairs != null && pairs.Length == 2)
                {
                    var trimmed = pairs[1];
                    int endBracketIndex = trimmed.IndexOf(")");
                    if (endBracketIndex > 0)
                    {
                        removerDevName = trimmed.Substring(0, endBracketIndex);
                    }
                }

                return removerDevName;
            }
            catch (Exception ex)
            {
                logger?.LogError("RemoveDeviceNameBrackets() exception {@ex}", ex);
            }

            return devName;
        }

        private void OnZoomAudioCallback(ref AudioResponseData audioData)
        {
            // Runs on the SDK's callback thread and only logs and enqueues, so the callback
            // returns without running any handler.
            lock (sdkChannelLock)
            {
                if (logger?.IsEnabled(LogLevel.Information) ?? false)
                {
                    logger.LogInformation("Queuing Zoom event: {zoomEventStatus}", audioData.audioStatus);
                }

                audioResponseQueue.Add(audioData);
            }
        }

        private void ZoomEventsProcessingLoop(CancellationToken cancellationToken)
        {
            // Releases the wait in SetSdkEnable, which registers the SDK callback only after this
            // point.
            audioResponseQueueReadyForProcessing.Set();
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Started ZoomEvents processing loop.");
            }

            // The loop only ends on cancellation; a handler exception is logged and processing
            // moves on to the next event, while cancellation exits quietly.
            do
            {
                try
                {
                    // Blocks until an event arrives or the token is cancelled. The field is read
                    // on each pass, so after teardown swaps the queue, the next Take uses the new
                    // instance.
                    AudioResponseData audioData = audioResponseQueue.Take(cancellationToken);

                    ZoomAudioCmdData zoomAudioStatus = audioData.audioStatus;

                    if (logger?.IsEnabled(LogLevel.Information) ?? false)
                    {
                        logger.LogInformation("Processing Zoom event: {zoomEventStatus}", audioData.audioStatus);
                    }

                    // Held only for the check; the active device can change between the check and
                    // the handler.
                    lock (activeDeviceLock)
                    {
                        // With no active device, only SelectDevice, GETDEVNAME and SETDEVNAME get
                        // through; every other event is dropped, because `continue` goes to the
                        // loop condition after the finally block runs.
                        if (activeDevice == null &&
                            zoomAudioStatus != ZoomAudioCmdData.ZoomAudio_SelectDevice &&
                            zoomAudioStatus != ZoomAudioCmdData.ZoomAudio_GETDEVNAME &&
                            zoomAudioStatus != ZoomAudioCmdData.ZoomAudio_SETDEVNAME)
                        {
                            if (logger?.IsEnabled(LogLevel.Warning) ?? false)
                            {
                                logger?.LogWarning("Ignore Zoom event {@zoomAudioStatus} since there is no active device to handle it", zoomAudioStatus);
                            }

                            continue;
                        }
                    }

                    // Handlers run one at a time on this thread in queue order. The mute and
                    // unmute handlers hand their work to the thread pool and return at once.
                    switch (zoomAudioStatus)
                    {
                        case ZoomAudioCmdData.ZoomAudio_Unknown:
                            logger?.LogInformation("Zoom event: <-- ??? ZoomAudio_Unknown");
                            OnZoomEventUNKNOWN(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_HOOK_ON:
                            logger?.LogInformation("Zoom event: <-- HOOK_ON");
                            OnZoomEventHookON(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_HOOK_OFF:
                            logger?.LogInformation("Zoom event: <-- HOOK_OFF");
                            OnZoomEventHookOFF(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_MUTE:
                            logger?.LogInformation("Zoom event: <-- MUTE");
                            OnZoomEventMute(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_UNMUTE:
                            logger?.LogInformation("Zoom event: <-- UNMUTE");
                            OnZoomEventUnMute(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_RING_ON:
                            logger?.LogInformation("Zoom event: <-- RING_ON");
                            OnZoomEventRingON(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_RING_OFF:
                            logger?.LogInformation("Zoom event: <-- RING_OFF");
                            OnZoomEventRingOFF(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_HOLD:
                            logger?.LogInformation("Zoom event: <-- HOLD");
                            OnZoomEventHOLD(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_UNHOLD:
                            logger?.LogInformation("Zoom event: <-- UNHOLD");
                            OnZoomEventUNHOLD(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_HOOK_ON_FAILED:
                            logger?.LogInformation("Zoom event: <-- HOOK_ON_FAILED");
                            OnZoomEventHookOnFAILED(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_Flash:
                            logger?.LogInformation("Zoom event: <-- FLASH");
                            OnZoomEventFLASH(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_SETDEVNAME:
                            logger?.LogInformation("Zoom event: <-- SETDEVNAME");
                            OnZoomEventSetDEVNAME(audioData);
                            break;

                        case ZoomAudioCmdData.ZoomAudio_GETDEVNAME:
                            logger?.LogInformation("Zoom event: <-- GETDEVNAME");
                            OnZoomEventGetDEVNAME(audioData);
                            break;

                        // Logged only; no flag or listener is touched.
                        case ZoomAudioCmdData.ZoomAudio_SDK_UNINIT:
                            logger?.LogInformation("Zoom event: <-- SDK_UNINIT");
                            break;

                        case ZoomAudioCmdData.ZoomAudio_SelectDevice:
                            logger?.LogInformation("Zoom event: <-- SelectDevice");
                            OnZoomEventSelectDevice(audioData);
                            break;

                        // Any value not listed, such as a status added in a newer SDK, is logged
                        // and passed to the unknown-event handler.
                        default:
                            logger?.LogInformation("Zoom event: unexpected event (API version error?)");
                            OnZoomEventUNKNOWN(audioData);
                            break;
                    }
                }
                catch (OperationCanceledException canceledEx)
                {
                    // A cancelled Take ends up here; the loop condition then sees the cancellation
                    // and the loop exits.
                    if (logger?.IsEnabled(LogLevel.Information) ?? false)
                    {
                        logger.LogInformation("ZoomEvents processing stop requested - {msg}.", canceledEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogError("ZoomEventsProcessingLoop(): event handler for Zoom event failed: {@ex}. Continuing with next event.", ex);
                    continue;
                }
                finally
                {
                    // Runs after every iteration, whether it handled an event, dropped one or
                    // failed.
                    audioResponseQueueReadyForProcessing.Reset();
                }
            }
            while (!cancellationToken.IsCancellationRequested);

            if (logger?.IsEnabled(LogLevel.Information) ?? false)
            {
                logger.LogInformation("ZoomEvents processing loop stopped.");
            }
        }

        private void OnZoomEventUNKNOWN(AudioResponseData audioData)
        {
            ZoomAudioCmdData audioStatus = audioData.audioStatus;

            if (logger?.IsEnabled(LogLevel.Information) ?? false)
            {
                logger.LogInformation("SDK:OnZoomEventUnknown - unknown command: {@zoonStatus}.", audioStatus);
            }
        }

        private void OnZoomEventHookON(AudioResponseData audioData)
        {
            // On-hook ends every call: ringing, hold and in-call flags are cleared. Muted is left
            // unchanged.
            zoomCallState.Ringing = false;
            zoomCallState.OnHold = false;
            zoomCallState.InCall = false;

            foreach (var listener in GetListeners())
            {
                listener.OnPluginEndAllCalls(id);
            }
        }

        private void OnZoomEventHookOFF(AudioResponseData audioData)
        {
            // A second HOOK_OFF during a call is ignored, so it does not start another outgoing
            // call.
            if (zoomCallState.InCall)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("OnZoomEventHookOFF ignored: already in call.");
                }

                return;
            }

            // RING_ON then HOOK_OFF: Ringing is true, so listeners get OnPluginAcceptCall, then
            // Ringing becomes false and InCall true. HOOK_OFF with nothing ringing falls through
            // to an outgoing call.
            if (zoomCallState.Ringing)
            {
                foreach (var listener in GetListeners())
                {
                    listener.OnPluginAcceptCall(id);
                }

                zoomCallState.Ringing = false;
                zoomCallState.InCall = true;

                return;
            }

            // Listeners are notified before InCall is set to true.
            foreach (var listener in GetListeners())
            {
                listener.OnPluginOutgoingCall(id);
            }
            zoomCallState.InCall = true;
        }

        // As per Zoom QA mute/unmute notification usually received in Zoom audio callback thread.
        // Launch new task to proceed to avoid audio callback queque overflow.
        private void ZoomMuteEventHandler(bool isMuted)
        {
            // Runs on a thread-pool thread, concurrently with the loop, so a HOOK_ON taken from
            // the queue right after MUTE may clear InCall first and the mute is then ignored here.
            int threadId = Thread.CurrentThread.ManagedThreadId;
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("SDK:ZoomMuteEventHandler. Thread Id {@threadId}", threadId);
            }

            // Mute/unmute events are only for active call.
            if (!zoomCallState.InCall)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("ZoomMuteEventHandler ignored: no active Zoom call.");
                }

                return;
            }

            lock (activeDeviceLock)
            {
                // The device's mute state is updated before listeners hear about it.
                activeDevice?.SetMuted(isMuted);
            }

            foreach (var listener in GetListeners())
            {
                if (isMuted)
                {
                    listener.OnPluginMute(id);
                }
                else
                {
                    listener.OnPluginUnmute(id);
                }
            }
        }

        /// <summary>
        /// Returns to the loop at the await, so the loop does not wait for the mute handler.
        /// Because the task is awaited, an exception from the handler is caught and logged here.
        /// </summary>
        private async void OnZoomEventMute(AudioResponseData audioData)
        {
            try
            {
                await System.Threading.Tasks.Task.Run(() => ZoomMuteEventHandler(true));
            }
            catch (Exception ex)
            {
                logger?.LogError("OnZoomEventMute() exception {@ex}", ex);
            }
        }

        private async void OnZoomEventUnMute(AudioResponseData audioData)
        {
            try
            {
                await System.Threading.Tasks.Task.Run(() => ZoomMuteEventHandler(false));
            }
            catch (Exception ex)
            {
                logger?.LogError("OnZoomEventUnMute() exception {@ex}", ex);
            }
        }

        private void OnZoomEventRingON(AudioResponseData audioData)
        {
            // Ringing stays set until HOOK_ON, an accepting HOOK_OFF, HOOK_ON_FAILED or a device
            // reset; RING_OFF does not clear it.
            zoomCallState.Ringing = true;

            foreach (var listener in GetListeners())
            {
                listener.OnPluginIncomingCall(id);
            }
        }

        private void OnZoomEventRingOFF(AudioResponseData audioData)
        {
            // Nothing to do
        }

        private void OnZoomEventSelectDevice(AudioResponseData audioData)
        {
            // One of the events processed with no active device. Listeners get the name and GUID;
            // an empty name notifies no one.
            var deviceName = audioData.deviceName;
            var deviceGUID = audioData.deviceGUID;

            if (!string.IsNullOrEmpty(deviceName))
            {
                foreach (var listener in GetListeners())
                {
                    listener.OnPluginDeviceSelected(id, deviceName, deviceGUID);
                }
            }
        }

        public void Dispose()
        {
            // If the disable succeeds, the device is already cleared, so ResetActiveDevice only
            // logs a warning and listeners get no reset notification. If the disable fails,
            // ResetActiveDevice still notifies listeners and clears the device.
            lock (sdkChannelLock)
            {
                SetSdkDisable();
            }

            ResetActiveDevice();
        }

        private void OnZoomEventHookOnFAILED(AudioResponseData audioData)
        {
            // Listeners are notified before Ringing is cleared; InCall and OnHold are left
            // unchanged.
            foreach (var listener in GetListeners())
            {
                listener.OnPluginEndCallWithAcceptPopup(id);
            }

            zoomCallState.Ringing = false;
        }

        private void OnZoomEventHOLD(AudioResponseData audioData)
        {
            // Set before listeners run; SendFlashRequest reads this flag to choose between HOLD
            // and UNHOLD.
            zoomCallState.OnHold = true;

            foreach (var listener in GetListeners())
            {
                listener.OnPluginHoldCall(id);
            }
        }

        private void OnZoomEventUNHOLD(AudioResponseData audioData)
        {
            // Cleared before listeners run, so the next flash request sends HOLD.
            zoomCallState.OnHold = false;

            foreach (var listener in GetListeners())
            {
                listener.OnPluginResumeCall(id);
            }
        }

        private void OnZoomEventFLASH(AudioResponseData audioData)
        {
            string devName = audioData.deviceName;
        }

        private void OnZoomEventSetDEVNAME(AudioResponseData audioData)
        {
            var devName = audioData.deviceName;
            var devGUID = audioData.deviceGUID;
        }

        private void OnZoomEventGetDEVNAME(AudioResponseData audioData)
        {
            // Handles the SDK's reply to SendGetDeviceName and reports it to listeners in the same
            // way as a SelectDevice event.
            var deviceName = audioData.deviceName;
            var deviceGUID = audioData.deviceGUID;

            if (!string.IsNullOrEmpty(deviceName))
            {
                foreach (var listener in GetListeners())
                {
                    listener.OnPluginDeviceSelected(id, deviceName, deviceGUID);
                }
            }
        }

        /// <summary>
        /// Order matters: check support, register for audio messages, start the loop, wait until it
        /// runs, then register the callback, so the first event is never queued before a consumer
        /// exists. On success it also queries the current device name.
        /// </summary>
        private bool SetSdkEnable()
        {
            try
            {
                if (isSDKChannelEnabled)
                {
                    if (logger?.IsEnabled(LogLevel.Information) ?? false)
                    {
                        logger.LogInformation("SetSdkEnable(): ignored, Zoom SDK channel is already enabled.");
                    }

                    return true;
                }

                bool result = false;

                Int64 Features = zoomDll.GetSDKAvailableFeatures();

                // Every bit of ZoomFeature_AudioFunc must be set in Features; any other bits are
                // ignored.
                bool Supported = (ZoomFeature.ZoomFeature_AudioFunc == (Features & ZoomFeature.ZoomFeature_AudioFunc));

                if (Supported)
                {
                    var notification = zoomDll.RegisterMsg(ZoomFeature.ZoomFeature_AudioFunc);
                    if (notification)
                    {
                        audioResponseProcessingCts = new CancellationTokenSource();
                        // A new token source is created on each attempt. The loop gets its token,
                        // which is cancelled on failure or teardown.
                        audioResponseQueueProcessing = System.Threading.Tasks.Task.Run(() => ZoomEventsProcessingLoop(audioResponseProcessingCts.Token));
                        // A timeout cancels the loop and throws, which sends control to the
                        // OperationCanceledException handler below, where the channel is
                        // destroyed.
                        if (!audioResponseQueueReadyForProcessing.Wait(WaitAudioResponseQueueToBecomeReady, audioResponseProcessingCts.Token))
                        {
                            audioResponseProcessingCts.Cancel();
                            throw new OperationCanceledException("Timeout while waiting for audio response queue to become ready for processing.");
                        }

                        zoomAudioCallback = new AudioCallBack(OnZoomAudioCallback);
                        var setCallback = zoomDll.SetAudioCallBack(zoomAudioCallback);
                        // Stays false when the feature is missing or RegisterMsg fails, and
                        // becomes true only when the callback is registered successfully.
                        result = setCallback == ZoomSdkErrorCode.ZoomSdkErrorCode_Success;
                        if (result)
                        {
                            isSDKChannelEnabled = result;
                            if (logger?.IsEnabled(LogLevel.Information) ?? false)
                            {
                                logger.LogInformation("SetSdkEnable(): Zoom SDK channel was enabled successfully.");
                            }

                            // Sent only after the flag is set, so the channel counts as enabled
                            // when the reply arrives.
                            SendGetDeviceName();
                        }
                    }
                }

                if (!result)
                {
                    if (logger?.IsEnabled(LogLevel.Error) ?? false)
                    {
                        logger.LogError("SetSdkEnable(): Failed to enable Zoom SDK channel.");
                    }

                    // The token source is null on a first attempt that never started the loop;
                    // otherwise cancelling it stops any loop that was started.
                    if (audioResponseProcessingCts != null)
                    {
                        audioResponseProcessingCts.Cancel();
                    }
                }

                return result;
            }
            catch (OperationCanceledException canceledEx)
            {
                // Reached on the startup timeout. RegisterMsg had already succeeded, so the
                // channel is destroyed and queued events are discarded; the method then returns
                // false.
                var tearDownStatus = zoomDll.DestroySdkChannel();
                audioResponseQueue = new BlockingCollection<AudioResponseData>(); // Drop all queued events, they are not going to be processed.
                if (logger?.IsEnabled(LogLevel.Information) ?? false)
                {
                    logger.LogInformation("SetSdkEnable(): Audio response processing loop canceled or failed to start. Handling Zoom events will not be possible. Tearing down Zoom SDK communication with status: {opStatus}. - {msg}", tearDownStatus, canceledEx.Message);
                }
            }
            catch (Exception ex)
            {
                if (logger?.IsEnabled(LogLevel.Error) ?? false)
                {
                    logger.LogError("SetSdkEnable(): exception: {@ex}", ex);
                }
            }

            return false;
        }

        private bool SetSdkDisable()
        {
            try
            {
                bool result = false;

                // An already disabled channel counts as success, so repeated Dispose calls are
                // harmless here.
                if (!isSDKChannelEnabled)
                {
                    if (logger?.IsEnabled(LogLevel.Information) ?? false)
                    {
                        logger.LogInformation("SetSdkDisable(): ignored, Zoom SDK channel is already disabled.");
                    }

                    return true;
                }

                var destroyStatus = zoomDll.DestroySdkChannel();
                var destroyed = destroyStatus == ZoomSdkErrorCode.ZoomSdkErrorCode_Success;
                // On failure nothing is changed: the loop keeps running, the device stays active
                // and the channel stays flagged as enabled.
                if (destroyed)
                {
                    // Stop response event queue processing.
                    if (audioResponseProcessingCts != null)
                    {
                        // Cancelling ends the blocked Take in the loop, which then exits.
                        audioResponseProcessingCts.Cancel();
                    }

                    audioResponseQueue = new BlockingCollection<AudioResponseData>(); // Drop all queued events after SDK channel teardown, they are not going to be processed.

                    // Clears the device directly, without the listener notification that
                    // ResetActiveDevice sends.
                    lock (activeDeviceLock)
                    {
                        activeDevice?.SetDeactivated();
                        activeDevice = null;
                        this.activeDeviceName = string.Empty;
                    }

                    zoomCallState.Ringing = false;
                    zoomCallState.OnHold = false;
                    zoomCallState.InCall = false;
                    zoomCallState.Muted = false;

                    // destroyed is true on this path, so the flag becomes false and a later
                    // SetSdkEnable can open the channel again.
                    isSDKChannelEnabled = !destroyed;
                    if (logger?.IsEnabled(LogLevel.Information) ?? false)
                    {
                        logger.LogInformation("Zoom SDK channel was disabled successfully.");
                    }
                }
                else
                {
                    if (logger?.IsEnabled(LogLevel.Error) ?? false)
                    {
                        logger.LogError("SetSdkDisable(): Failed to disable Zoom SDK channel.");
                    }
                }

                return destroyed;
            }
            catch (Exception ex)
            {
                if (logger?.IsEnabled(LogLevel.Error) ?? false)
                {
                    logger.LogError("SetSdkDisable failed: {@ex}", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Each property get and set is atomic on its own, but handlers that read one flag and then
        /// set others do not hold the lock across those steps. They rely on running one at a time
        /// on the loop thread, except the mute handler, which reads InCall from a thread-pool
        /// thread.
        /// </summary>
        private class ZoomCallState
        {
            public bool Ringing
            {
                get
                {
                    lock (stateLock)
                    {
                        return ringing;
                    }
                }
                set
                {
                    lock (stateLock)
                    {
                        ringing = value;
                    }
                }
            }

            public bool InCall
            {
                get
                {
                    lock (stateLock)
                    {
                        return inCall;
                    }
                }
                set
                {
                    lock (stateLock)
                    {
                        inCall = value;
                    }
                }
            }

            public bool OnHold
            {
                get
                {
                    lock (stateLock)
                    {
                        return onHold;
                    }
                }
                set
                {
                    lock (stateLock)
                    {
                        onHold = value;
                    }
                }
            }

            public bool Muted
            {
                get
                {
                    lock (stateLock)
                    {
                        return muted;
                    }
                }
                set
                {
                    lock (stateLock)
                    {
                        muted = value;
                    }
                }
            }

            /// <summary>
            /// One lock per instance guards all four flags.
            /// </summary>
            private readonly object stateLock = new();
            private bool ringing;
            private bool inCall;
            private bool onHold;
            private bool muted;
        }
    }
}
