/*
 * Adapts a Teams call-control API (ITeamsApi) to the generic IPlugin interface. It turns Teams
 * events into listener callbacks and listener requests into Teams commands. Initialize starts a
 * background loop that waits for a registered listener and then asks listeners for an active
 * device. SetActiveDevice attaches OnTeamsEvent and starts teamsApi, and ResetActiveDevice undoes
 * both. Incoming events update a private TeamsCallState of four flags (ringing, in call, on hold,
 * muted), and those flags also decide which outgoing commands may be sent. Three locks guard the
 * shared state: one for the device, one for the listener list and one inside the call state.
 */
using CallControl.Plugins;
using CallControl.Softphones;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Plugin.Teams
{
    public class TeamsPlugin : IPlugin, IDisposable
    {
        readonly ILogger<TeamsPlugin> logger;
        readonly Guid pluginGuid;
        readonly int pluginId;
        readonly string pluginName;

        /// <summary>
        /// Device chosen for Teams audio; null until SetActiveDevice succeeds and null again after
        /// ResetActiveDevice. It is written under activeDeviceLock.
        /// </summary>
        IDevice? activeDevice;
        readonly object activeDeviceLock = new();

        readonly ITeamsApi teamsApi;
        /// <summary>
        /// Registered listeners; each access is made under listenerListLock, and notifications
        /// iterate a copy from GetListeners so callbacks never run while that lock is held.
        /// </summary>
        readonly ICollection<IPluginListener> listenerList = new List<IPluginListener>();
        readonly object listenerListLock = new();

        /// <summary>
        /// Cancels the FetchTeamsActiveDevice retry loop; Dispose cancels it and then disposes it.
        /// </summary>
        readonly CancellationTokenSource cts = new();

        /// <summary>
        /// State of the single call this plugin tracks; because only one call is tracked, every
        /// listener callback receives Guid.Empty as the call id.
        /// </summary>
        readonly TeamsCallState teamsCallState = new();

        public TeamsPlugin(ILogger<TeamsPlugin> logger, Guid pluginGuid, int pluginId, string pluginName, ITeamsApi teamsApi) 
        {
            this.logger = logger;
            this.teamsApi = teamsApi;
            this.pluginGuid = pluginGuid;
            this.pluginId = pluginId;
            this.pluginName = pluginName;
        }

        /// <summary>
        /// Cancels the device-fetch loop first so it cannot schedule another retry, then tears down
        /// the Teams connection through ResetActiveDevice. With no active device, that step only
        /// logs a warning and teamsApi.Shutdown is not called.
        /// </summary>
        public void Dispose()
        {
            cts.Cancel();
            cts.Dispose();
            ResetActiveDevice();
        }

        /// <summary>
        /// Returns an empty string when no device is set.
        /// </summary>
        public string GetActiveDeviceName()
        {
            return activeDevice?.GetDeviceInterfaceFriendlyName() ?? string.Empty;
        }

        public Guid GetId()
        {
            return pluginGuid;
        }

        public string GetName()
        {
            return pluginName;
        }

        public int GetPluginId()
        {
            return pluginId;
        }

        /// <summary>
        /// No version is reported; callers get an empty string.
        /// </summary>
        public string GetVersion()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns true as soon as the fetch loop is queued on the thread pool, so the device
        /// request happens later and asynchronously. False is returned only if queuing itself
        /// throws.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                _ = Task.Run(() => FetchTeamsActiveDevice(cts.Token), cts.Token);
                return true;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Initialize() Exception in Teams plugin initialization");
                }
            }

            return false;
        }

        /// <summary>
        /// Register the plugin listener in order to receive events
        /// </summary>
        /// <param name="listener">Teams plugin listener object</param>
        public void RegisterListener(IPluginListener listener)
        {
            try
            {
                lock (listenerListLock)
                {
                    // List allows duplicates, so a listener registered twice is notified twice for
                    // each event.
                    listenerList.Add(listener);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {

                    logger.LogError(ex, "RegisterListener() Exception on Teams plugin listener addition");
                }
            }
        }

        /// <summary>
        /// Detaches the event handler, shuts down teamsApi, tells listeners which device is going
        /// away, clears the call flags and finally clears activeDevice. When no device is set, it
        /// does nothing beyond a warning.
        /// </summary>
        public void ResetActiveDevice()
        {
            try
            {
                lock (activeDeviceLock)
                {
                    if (null == activeDevice)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("ResetActiveDevice() Microsoft Teams plugin has no active device set!");
                        }
                        return;
                    }
                }
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("ResetActiveDevice() Microsoft Teams plugin reset active device");
                }

                // Unsubscribing before Shutdown keeps events raised during shutdown from reaching
                // OnTeamsEvent and changing call state.
                teamsApi.teamsEvent -= OnTeamsEvent;
                teamsApi.Shutdown();

                NotifyListeners((listener) =>
                {
                    // activeDevice still holds the old device here, so listeners learn which
                    // device was reset; clearing it earlier would hand them null.
                    listener.OnPluginDeviceReset(pluginGuid, activeDevice);
                });

                // Ringing, call, hold and mute flags belong to the old device's session and are
                // dropped, so the next device starts idle.
                ResetCallState();

                lock (activeDeviceLock)
                {
                    activeDevice = null;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "ResetActiveDevice() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Answer is sent only while Teams reports ringing; otherwise the request is dropped
        /// silently. The check and the send both happen under stateLock, so an event cannot change
        /// the state between them.
        /// </summary>
        public void SendAnswerCallRequest(Guid callId)
        {
            try
            {
                lock (teamsCallState.stateLock)
                {
                    if (teamsCallState.Ringing)
                    {
                        SendTeamsCommand(TeamsCommand.ANSWER_CALL);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendAnswerCallRequest() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Ending is refused while the call is on hold, matching OnTeamsHookOn, which only ends a
        /// call that is not held.
        /// </summary>
        public void SendEndCallRequest(Guid callId)
        {
            try
            {
                lock (teamsCallState.stateLock)
                {
                    if (teamsCallState.InCall && !teamsCallState.OnHold)
                    {
                        SendTeamsCommand(TeamsCommand.END_CALL);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendEndCallRequest() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Flash needs only an active call, whether it is held or not.
        /// </summary>
        public void SendFlashRequest(Guid callId)
        {
            try
            {
                lock (teamsCallState.stateLock)
                {
                    if (teamsCallState.InCall)
                    {
                        SendTeamsCommand(TeamsCommand.FLASH);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendFlashRequest() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Hold and resume both send FLASH. The OnHold guard decides which request may trigger it:
        /// hold is sent only for a call that is not held, and resume only for one that is.
        /// </summary>
        public void SendHoldCallRequest(Guid callId)
        {
            try
            {
                lock (teamsCallState.stateLock)
                {
                    if (teamsCallState.InCall && !teamsCallState.OnHold)
                    {
                        SendTeamsCommand(TeamsCommand.FLASH);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendHoldCallRequest() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Like answer, reject is sent only while ringing.
        /// </summary>
        public void SendRejectCallRequest(Guid callId)
        {
            try
            {
                lock (teamsCallState.stateLock)
                {
                    if (teamsCallState.Ringing)
                    {
                        SendTeamsCommand(TeamsCommand.REJECT_CALL);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendRejectCallRequest() Exception thrown!");
                }
            }
        }

        public void SendResumeCallRequest(Guid callId)
        {
            try
            {
                lock (teamsCallState.stateLock)
                {
                    if (teamsCallState.InCall && teamsCallState.OnHold)
                    {
                        SendTeamsCommand(TeamsCommand.FLASH);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendResumeCallRequest() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Mute goes straight to the device rather than through teamsApi, and it is skipped when no
        /// device is set. teamsCallState.Muted is not changed here; it changes only when Teams
        /// reports MUTE_ON or MUTE_OFF.
        /// </summary>
        public void SendSetMuteRequest(bool isMute)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Microsoft Teams plugin set mute to {MuteState}.", isMute);
                }
                activeDevice?.SetMuted(isMute);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendSetMuteRequest() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Switching devices goes through ResetActiveDevice, so the old Teams session is shut down
        /// and listeners see a reset before they see the new device activated.
        /// </summary>
        public bool SetActiveDevice(IDevice dev)
        {
            try
            {
                lock (activeDeviceLock)
                {
                    // Device ids are compared case-insensitively. Re-selecting the current device
                    // returns true without restarting teamsApi or notifying listeners.
                    if (null != activeDevice &&
                            string.Equals(activeDevice.GetId(), dev.GetId(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("SetActiveDevice() Microsoft Teams plugin already has set the same device!");
                        }
                        return true;
                    }
                }

                ResetActiveDevice();

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("SetActiveDevice() Microsoft Teams plugin set new active device " + dev.GetDeviceInterfaceFriendlyName());
                }

                lock (activeDeviceLock)
                {
                    activeDevice = dev;
                }

                NotifyListeners((listener) =>
                {
                    listener.OnPluginDeviceActivated(pluginGuid, activeDevice);
                });

                // The handler is attached before Initialize, so any event raised once teamsApi
                // starts already reaches OnTeamsEvent.
                teamsApi.teamsEvent += OnTeamsEvent;
                teamsApi.Initialize();

                return true;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SetActiveDevice() Exception thrown!");
                }
            }

            // Reached only when a step above threw; the exception has already been logged.
            return false;
        }

        public void UnregisterListener(IPluginListener listener)
        {
            try
            {
                lock (listenerListLock)
                {
                    // Remove drops a single occurrence, so a listener registered twice stays
                    // registered once.
                    listenerList.Remove(listener);
                }

            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "UnregisterListener() Exception on Teams plugin listener removal");
                }
            }
        }

        /// <summary>
        /// Returns a snapshot so callers iterate without holding listenerListLock. A listener added
        /// or removed during a notification affects only later notifications. If copying fails, an
        /// empty list is returned.
        /// </summary>
        IEnumerable<IPluginListener> GetListeners()
        {
            List<IPluginListener> list = new();

            try
            {
                lock (listenerListLock)
                {
                    list = listenerList.ToList();
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "GetListeners() Failed to obtain Teams plugin listeners");
                }
            }

            return list;
        }

        /// <summary>
        /// Errors from teamsApi are logged and swallowed here, so the catch blocks of the request
        /// methods do not see them.
        /// </summary>
        void SendTeamsCommand(TeamsCommand command)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"App -> Teams command: {command}");
                }

                teamsApi.SendCommand(command);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "SendTeamsCommand() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// Dispatches each Teams event to its handler; values not listed in the switch are logged
        /// and otherwise ignored.
        /// </summary>
        void OnTeamsEvent(TeamsEvent teamsEvent)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"Teams -> App event: {teamsEvent}");
                }

                switch (teamsEvent)
                {
                    case TeamsEvent.HOOK_ON:
                        OnTeamsHookOn();
                        break;
                    case TeamsEvent.HOOK_OFF:
                        OnTeamsHookOff();
                        break;
                    case TeamsEvent.RING_ON:
                        OnTeamsRingOn();
                        break;
                    case TeamsEvent.RING_OFF:
                        OnTeamsRingOff();
                        break;
                    case TeamsEvent.HOLD_ON:
                        OnTeamsHoldOn();
                        break;
                    case TeamsEvent.HOLD_OFF:
                        OnTeamsHoldOff();
                        break;
                    case TeamsEvent.MUTE_ON:
                        OnTeamsMuteOn();
                        break;
                    case TeamsEvent.MUTE_OFF:
                        OnTeamsMuteOff();
                        break;
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "OnTeamsEvent() Exception thrown!");
                }
            }
        }

        /// <summary>
        /// While ringing, going off hook answers the incoming call; with no call active, it starts
        /// an outgoing one. If a call is already active, the event changes nothing.
        /// </summary>
        void OnTeamsHookOff()
        {
            lock (teamsCallState.stateLock)
            {
                // Example: RING_ON followed by HOOK_OFF leaves Ringing=false and InCall=true, and
                // listeners get one OnPluginAcceptCall.
                if (teamsCallState.Ringing)
                {
                    teamsCallState.Ringing = false;
                    teamsCallState.OnHold = false;
                    teamsCallState.InCall = true;

                    NotifyListeners((listener) =>
                    {
                        listener.OnPluginAcceptCall(pluginGuid, Guid.Empty);
                    });
                }
                else if (!teamsCallState.InCall)
                {
                    teamsCallState.Ringing = false;
                    teamsCallState.OnHold = false;
                    teamsCallState.InCall = true;

                    NotifyListeners((listener) =>
                    {
                        listener.OnPluginOutgoingCall(pluginGuid, Guid.Empty);
                    });
                }
            }
        }

        /// <summary>
        /// HOOK_ON ends the call only when it is active and not held, so a hook-on reported during
        /// hold leaves the held call in place. Ending the call clears all four flags, Muted
        /// included.
        /// </summary>
        void OnTeamsHookOn()
        {
            lock (teamsCallState.stateLock)
            {
                if (teamsCallState.InCall && !teamsCallState.OnHold)
                {
                    teamsCallState.Ringing = false;
                    teamsCallState.OnHold = false;
                    teamsCallState.InCall = false;
                    teamsCallState.Muted = false;

                    NotifyListeners((listener) =>
                    {
                        listener.OnPluginEndAllCalls(pluginGuid);
                    });
                }
            }
        }

        /// <summary>
        /// Ringing is set and listeners hear of an incoming call even when a call is already
        /// active, and each repeated RING_ON notifies them again.
        /// </summary>
        void OnTeamsRingOn()
        {
            lock (teamsCallState.stateLock)
            {
                teamsCallState.Ringing = true;

                NotifyListeners((listener) =>
                {
                    listener.OnPluginIncomingCall(pluginGuid, Guid.Empty);
                });
            }
        }

        /// <summary>
        /// If ringing stops before any call started, it is treated as a rejected or missed call and
        /// everything ends. Example: RING_ON then RING_OFF with no HOOK_OFF resets every flag and
        /// sends OnPluginEndAllCalls. After RING_ON then HOOK_OFF, a later RING_OFF only clears
        /// Ringing, which is already false.
        /// </summary>
        void OnTeamsRingOff()
        {
            lock (teamsCallState.stateLock)
            {
                if (teamsCallState.Ringing && !teamsCallState.InCall && !teamsCallState.OnHold)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Call is rejected - end all calls!");
                    }

                    teamsCallState.Ringing = false;
                    teamsCallState.OnHold = false;
                    teamsCallState.InCall = false;
                    teamsCallState.Muted = false;

                    NotifyListeners((listener) =>
                    {
                        listener.OnPluginEndAllCalls(pluginGuid);
                    });
                }
                else
                {
                    teamsCallState.Ringing = false;
                }
            }
        }

        /// <summary>
        /// Hold is recorded only during a call, and a second HOLD_ON while already held notifies
        /// listeners again.
        /// </summary>
        void OnTeamsHoldOn()
        {
            lock (teamsCallState.stateLock)
            {
                if (teamsCallState.InCall)
                {
                    teamsCallState.OnHold = true;

                    NotifyListeners((listener) =>
                    {
                        listener.OnPluginHoldCall(pluginGuid, Guid.Empty);
                    });
                }
            }
        }

        /// <summary>
        /// Resume is reported only when a held call exists; an unmatched HOLD_OFF is ignored.
        /// </summary>
        void OnTeamsHoldOff()
        {
            lock (teamsCallState.stateLock)
            {
                if (teamsCallState.InCall && teamsCallState.OnHold)
                {
                    teamsCallState.Ringing = false;
                    teamsCallState.OnHold = false;
                    teamsCallState.InCall = true;

                    NotifyListeners((listener) =>
                    {
                        listener.OnPluginResumeCall(pluginGuid, Guid.Empty);
                    });
                }
            }
        }

        /// <summary>
        /// Unlike the other handlers, the mute notification runs on a thread-pool task after
        /// stateLock is released. Listeners hear OnPluginMute even if Muted was already true.
        /// </summary>
        async void OnTeamsMuteOn()
        {
            lock (teamsCallState.stateLock)
            {
                if (!teamsCallState.Muted)
                {
                    teamsCallState.Muted = true;
                }
            }

            await Task.Run(() => TeamsMuteEventHandler(isMuted: true));
        }

        async void OnTeamsMuteOff()
        {
            lock (teamsCallState.stateLock)
            {
                if (teamsCallState.Muted)
                {
                    teamsCallState.Muted = false;
                }
            }

            await Task.Run(() => TeamsMuteEventHandler(isMuted: false));
        }

        /// <summary>
        /// Maps the mute flag to OnPluginMute or OnPluginUnmute for every listener.
        /// </summary>
        void TeamsMuteEventHandler(bool isMuted)
        {
            if (isMuted)
            {
                NotifyListeners((listener) =>
                {
                    listener.OnPluginMute(pluginGuid, Guid.Empty);
                });
            }
            else
            {
                NotifyListeners((listener) =>
                {
                    listener.OnPluginUnmute(pluginGuid, Guid.Empty);
                });
            }
        }

        /// <summary>
        /// Asks listeners to supply the active device, identifying this plugin by its guid. With no
        /// listener yet, it reschedules itself after 500 ms and keeps retrying until one registers
        /// or the token is cancelled. Cancellation also cancels the pending delay and its
        /// continuation.
        /// </summary>
        void FetchTeamsActiveDevice(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var listeners = GetListeners();

                if (!listeners.Any())
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Postpone fetching teams active device");
                    }

                    _ = Task.Delay(500, token).ContinueWith((_) => FetchTeamsActiveDevice(token), token);
                    return;
                }

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Requesting active audio device for Teams plugin");
                }

                // Each listener gets the request once, and the loop ends after this pass.
                foreach (var listener in listeners)
                {
                    listener.OnPluginActiveDeviceRequested(GetId());
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "FetchTeamsActiveDevice() Exception while fetching Teams active device");
                }
            }
        }

        /// <summary>
        /// Clears all four flags together under stateLock, so no handler sees a partly reset state.
        /// </summary>
        void ResetCallState()
        {
            lock (teamsCallState.stateLock)
            {
                teamsCallState.Ringing = false;
                teamsCallState.InCall = false;
                teamsCallState.OnHold = false;
                teamsCallState.Muted = false;
            }
        }

        /// <summary>
        /// Calls each listener in turn; an exception from one is logged without stopping the rest.
        /// Most event handlers call this while holding stateLock, so listener callbacks run inside
        /// that lock.
        /// </summary>
        void NotifyListeners(Action<IPluginListener> notify)
        {
            var pluginListeners = GetListeners();

            foreach (var listener in pluginListeners)
            {
                try
                {
                    notify.Invoke(listener);
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError(ex, "NotifyListeners() Exception thrown!");
                    }
                }
            }
        }

        /// <summary>
        /// Flags for the one tracked call. Only the handlers above set them, and OnHold becomes
        /// true only while InCall is true.
        /// </summary>
        class TeamsCallState
        {
            public bool Ringing { get; set; }
            public bool InCall { get; set; }
            public bool OnHold { get; set; }
            public bool Muted { get; set; }

            /// <summary>
            /// Every read or change of the flags in this plugin happens under this lock.
            /// </summary>
            public readonly object stateLock = new();
        }
    }
}
