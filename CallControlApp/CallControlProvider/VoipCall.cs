/*
 * Models one VoIP call as a small state machine that keeps a softphone application and a device
 * controller in step. Softphone-side calls (SetCallIncoming, SetCallAccepted, SetCallActive,
 * SetCallHeld, SetCallUnHeld, SetCallEnded) push the matching state to the ICallController and
 * then update State, whose setter reports the change to the registered ICallStateListener. Device
 * requests arrive as controller events subscribed in the constructor. The handlers record
 * VoipSubsystem as the event source and mostly forward a request to the
 * ISoftphoneRequestDispatcher rather than change State themselves. Both directions share
 * eventSource, State, the listeners and the buddy state, and most paths take lockObject.
 */
using CallControl;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace CallControl.CallControlProvider
{
    public class VoipCall : ICall
    {
        /// <summary>
        /// This is a plain Monitor lock, which is reentrant on the same thread. That is what lets
        /// the hold handler call SetCallHeld while it already holds the lock.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// When CcSdkCallControlProvider creates the call, this is that provider's single
        /// controller, so every live call hears the same device events.
        /// </summary>
        private readonly ICallController controller;

        /// <summary>
        /// Receives requests raised by the device. Until one is registered the handlers'
        /// null-conditional calls drop those requests silently.
        /// </summary>
        private ISoftphoneRequestDispatcher softphoneListener;

        /// <summary>
        /// Receives every State change. It is null until RegisterCallListener, so changes made in
        /// the constructor reach no one.
        /// </summary>
        private ICallStateListener callListener;

        private readonly ILogger<VoipCall> logger;

        private CallState callState;

        /// <summary>
        /// State of another call, reported through OnBuddyCallStateChanged and read only by the
        /// hold handler in MULTI_CALL_AND_ACCEPT mode.
        /// </summary>
        private CallState buddyCallState;

        /// <summary>
        /// Records who caused the latest action. Device handlers set VoipSubsystem, and every State
        /// change resets it to SoftphoneApp. SetCallAccepted reads it to choose its branch, and
        /// GetCallInfo reads it to pick UserAction.
        /// </summary>
        private EventSource eventSource;

        private CallMode callMode;

        public Guid Id { get; }

        public string ContactName { get; }

        /// <summary>
        /// Set to UtcNow in the constructor and used by GetCallInfo to compute the duration.
        /// </summary>
        public DateTime StartTime { get; set; }
        
        public CallType Type { get; }

        public Guid PluginId { get; }

        /// <summary>
        /// The setter logs and notifies only on an actual change, so assigning the current value is
        /// silent. It takes no lock itself: callers other than the constructor already hold
        /// lockObject.
        /// </summary>
        public CallState State
        {
            get
            {
                return callState;
            }

            private set
            { 
                if (value != this.callState)
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation(DecorateLog($"VoipCall(): Call state changed: {this.callState} --> {value}."));
                    }

                    this.callState = value;

                    this.OnStateChanged();
                }
            }
        }

        /// <summary>
        /// Resetting the source here means a device request affects only the next transition. For
        /// example, Answer from the device sets VoipSubsystem, SetCallAccepted then takes the
        /// device branch, and State = ACTIVE returns the source to SoftphoneApp.
        /// </summary>
        private void OnStateChanged()
        {
            this.eventSource = EventSource.SoftphoneApp;
            // The listener gets PluginId, Id and the new state, and is skipped while none is
            // registered.
            callListener?.OnCallStateChanged(PluginId, Id, this.callState);

        }

        /// <summary>
        /// Only stores the value for the hold handler and takes no lock.
        /// </summary>
        public void OnBuddyCallStateChanged(Guid callId, CallState callState)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("OnBuddyCallStateChanged {@callId}: CallState: {@callState}", callId, callState);
            }

            this.buddyCallState = callState;
        }

        /// <summary>
        /// Setting the mode already in force is logged as a warning and changes nothing; it does
        /// not throw.
        /// </summary>
        public void SetCallMode(CallMode callMode)
        {
            if (this.callMode != callMode)
            { 
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("VoipCall(): Call mode changed: {@thisCallMode} ---> {@callMode}", this.callMode, callMode);
                }

                this.callMode = callMode;
            }
            else
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning("SetCallMode() : bad mode --> {@callMode}", callMode);
                }
            }
        }

        /// <summary>
        /// Subscribes all eight controller events before setting the initial state. Any CallType
        /// other than INCOMING or OUTGOING throws.
        /// </summary>
        public VoipCall(
            ICallController controller, 
            Guid PluginId,
            Guid callId, 
            string contactName,
            CallType callType,
            ILogger<VoipCall> logger)
        {
            this.controller = controller;
            this.PluginId = PluginId;
            this.Id = callId;
            this.ContactName = contactName;
            this.StartTime = DateTime.UtcNow;
            this.Type = callType;
            this.eventSource = EventSource.SoftphoneApp;
            this.logger = logger;

            this.controller.Answer += this.OnVoipAnswerRequestedEvent;
            this.controller.Terminate += this.OnVoipEndRequestedEvent;
            this.controller.Hold += this.OnVoipHoldRequestedEvent;
            this.controller.Reject += this.OnVoipRejectRequestedEvent;
            this.controller.Resume += this.OnVoipResumeRequestedEvent;
            this.controller.Flash += this.OnVoipFlashRequestedEvent;
            this.controller.Mute += this.OnVoipMuteRequestedEvent;
            this.controller.Unmute += this.OnVoipUnmuteRequestedEvent;

            // State is assigned through the setter, but callListener is still null here;
            // RegisterCallListener later pushes this initial state.
            switch (this.Type) 
            { 
                case CallType.INCOMING: 
                this.State = CallState.INCOMING; 
                if (this.logger.IsEnabled(LogLevel.Information)) 
                {
                        this.logger.LogInformation(DecorateLog("Incoming call created.")); 
                    }
                break;

                case CallType.OUTGOING: 
                    this.State = CallState.OUTGOING; 
                        if (this.logger.IsEnabled(LogLevel.Information)) 
                        {
                            this.logger.LogInformation(DecorateLog("Outgoing call created.")); 
                        } 
                      break;

                    default:
                            if (this.logger.IsEnabled(LogLevel.Error)) 
                            {
                                this.logger.LogError("VoipCall() : bad CallType"); 
                            }
                          throw new Exception(); 
                }
            }

        /// <summary>
        /// Appends the call id and the managed thread id, for example "Incoming call created. Call
        /// id: [...]. Thread id: 7".
        /// </summary>
        private string DecorateLog(string message)
        {
            return message + $" Call id: [{this.Id}]. Thread id: {Thread.CurrentThread.ManagedThreadId}";
        }

        public void SetMute()
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(DecorateLog("SetMute(): NotImplementedException"));
            }

            throw new NotImplementedException();
        }

        public void SetUnmuted()
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError(DecorateLog("SetUnmuted(): NotImplementedException"));
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws if the call is already ACTIVE. Both branches end in controller.Active, and
        /// NotifyCallActive is reached only when a device request set the source. If the controller
        /// throws, the exception propagates and State stays unchanged.
        /// </summary>
        public void SetCallAccepted()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"SetCallAccepted(): CallState: {this.State}. EventSource: {this.eventSource}"));
                }

                if (this.State == CallState.ACTIVE)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError("SetCallAccepted() called for already active call.");
                    }

                    throw new Exception();
                }

                // SoftphoneApp here means no device request arrived since the last state change,
                // so the softphone itself accepted.
                if (this.eventSource == EventSource.SoftphoneApp)
                {
                    try
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation("SetCallAccepted(), called by Zoom GUI.");
                        }
                        controller.Active();
                    }
                    catch (Exception e)
                    {
                        if (this.logger.IsEnabled(LogLevel.Error))
                        {
                            this.logger.LogError(DecorateLog("SetCallAccepted(): exception in phoneCall.NotifyCallAccepted(): " + e.Message));
                        }

                        throw;
                    }
                }
                else // eventSource == VOIP_SUBSYSTEM
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("SetCallAccepted(), called by device.");
                    }

                    this.NotifyCallActive();
                }

                // This assignment fires the listener and resets eventSource to SoftphoneApp.
                this.State = CallState.ACTIVE;
            }
        }

        /// <summary>
        /// Same guard as SetCallAccepted, but it always calls controller.Active regardless of the
        /// event source.
        /// </summary>
        public void SetCallActive()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"SetCallActive(): CallState: {this.State}. EventSource: {this.eventSource}."));
                }

                if (this.State == CallState.ACTIVE)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError("SetCallActive() called for already active call.");
                    }

                    throw new Exception();
                }

                try
                {
                    controller.Active();
                }
                catch (Exception e)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(DecorateLog("SetCallActive(): exception in phoneCall.NotifyCallActive(): " + e.Message));
                    }

                    throw;
                }

                this.State = CallState.ACTIVE;
            }
        }

        /// <summary>
        /// Throws on an already IDLE call. It tells the device Idle, detaches from the controller
        /// and then moves to IDLE. If Idle throws, the handlers stay subscribed and State is
        /// unchanged.
        /// </summary>
        public void SetCallEnded()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"VoipCall::SetCallEnded(): CallId: {this.Id}, CallState: {this.State}. EventSource: {this.eventSource}."));
                }

                if (this.State == CallState.IDLE)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError("SetCallEnded() called for already ended call.");
                    }

                    throw new Exception();
                }

                // Ending from INCOMING is only logged as a rejection; the controller still
                // receives Idle.
                if (this.State == CallState.INCOMING)
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation(DecorateLog("SetCallEnded(): Call rejected."));
                    }
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation(DecorateLog("SetCallEnded(): Call ended."));
                    }
                }

                try
                {
                    controller.Idle();
                }
                catch (Exception e)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(DecorateLog("SetCallEnded(): exception in phoneCall.NotifyCallEnded(): " + e.Message));
                    }

                    throw;
                }

                // Detaching stops this ended call from reacting to the shared controller's later
                // button events.
                this.controller.Answer -= this.OnVoipAnswerRequestedEvent;
                this.controller.Terminate -= this.OnVoipEndRequestedEvent;
                this.controller.Hold -= this.OnVoipHoldRequestedEvent;
                this.controller.Reject -= this.OnVoipRejectRequestedEvent;
                this.controller.Resume -= this.OnVoipResumeRequestedEvent;
                this.controller.Flash -= this.OnVoipFlashRequestedEvent;
                this.controller.Mute -= this.OnVoipMuteRequestedEvent;
                this.controller.Unmute -= this.OnVoipUnmuteRequestedEvent;

                this.State = CallState.IDLE;
            }
        }

        /// <summary>
        /// Throws if the call is already CALLHELD. The hold handler also calls this in multi-call
        /// mode, under the same reentrant lock.
        /// </summary>
        public void SetCallHeld()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"SetCallHeld(): CallState: {this.State}. EventSource: {this.eventSource}."));
                }

                if (this.State == CallState.CALLHELD)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError("SetCallHeld() called for already held call.");
                    }

                    throw new Exception();
                }

                try
                {
                    controller.Held();
                }
                catch (Exception e)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(DecorateLog("SetCallHeld(): exception in phoneCall.NotifyCallHeld(): " + e.Message + "."));
                    }

                    throw;
                }

                this.State = CallState.CALLHELD;
            }
        }
        
        /// <summary>
        /// Unlike the other setters, this returns quietly instead of throwing when the call is not
        /// held.
        /// </summary>
        public void SetCallUnHeld()
        {
            lock (this.lockObject)
            {
                if (this.State != CallState.CALLHELD)
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation(DecorateLog($"SetCallUnHeld(): Ignored. CallState: {this.State}. EventSource: {this.eventSource}."));
                    }

                    return;
                }

                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"SetCallUnHeld(): CallState: {this.State}. EventSource: {this.eventSource}."));
                }

                try
                {
                    controller.Active();
                }
                catch (Exception e)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(DecorateLog("SetCallUnHeld(): exception in phoneCall.NotifyCallActive(): " + e.Message));
                    }

                    throw;
                }

                this.State = CallState.ACTIVE;
            }
        }

        /// <summary>
        /// Only one dispatcher is kept; registering another replaces the previous one.
        /// </summary>
        public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            lock (this.lockObject)
            {
                this.softphoneListener = listener;
            }
        }

        /// <summary>
        /// Clears the current dispatcher whichever one is passed in.
        /// </summary>
        public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            lock (this.lockObject)
            {
                this.softphoneListener = null;
            }
        }

        /// <summary>
        /// The listener must not be null: it is called at once with the current state, so it learns
        /// the INCOMING or OUTGOING state set in the constructor.
        /// </summary>
        public void RegisterCallListener(ICallStateListener listener)
        {
            lock (this.lockObject)
            {
                this.callListener = listener;
                this.callListener.OnCallStateChanged(this.PluginId, this.Id, this.callState);

            }
        }

        public void UnregisterCallListener(ICallStateListener listener)
        {
            lock (this.lockObject)
            {
                this.callListener = null;
            }
        }

        /// <summary>
        /// Answer on an active call only resends Active to the device. Any state other than
        /// incoming or active is logged and ignored.
        /// </summary>
        private void OnVoipAnswerRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipAnswerRequestedEvent(): CallState: {this.State}."));
                }

                if (this.State == CallState.INCOMING)
                {
                    // Set only when answering an incoming call, so the following SetCallAccepted
                    // takes its device branch.
                    this.eventSource = EventSource.VoipSubsystem;

                    this.softphoneListener?.SendAnswerCallRequest(this.PluginId, this.Id);
                }
                else if (this.State == CallState.ACTIVE)
                {
                    this.NotifyCallActive();
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(DecorateLog($"OnVoipAnswerRequestedEvent(): invalid state: {this.State}"));
                    }
                }
            }
        }

        /// <summary>
        /// Only forwards the request. State changes when the softphone later calls SetCallEnded.
        /// </summary>
        private void OnVoipEndRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipEndRequestedEvent(): CallState: {this.State}."));
                }

                this.eventSource = EventSource.VoipSubsystem;

                this.softphoneListener?.SendEndCallRequest(this.PluginId, this.Id);
            }
        }

        private void OnVoipRejectRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipRejectRequestedEvent(): CallState: {this.State}."));
                }

                this.eventSource = EventSource.VoipSubsystem;

                this.softphoneListener?.SendRejectCallRequest(this.PluginId, this.Id);
            }
        }

        /// <summary>
        /// In multi-call mode the buddy's state decides the outcome. INCOMING or ACTIVE holds this
        /// call locally through SetCallHeld without asking the softphone, CALLHELD forwards a hold
        /// request, and anything else holds locally and then throws to the controller. SetCallHeld
        /// changes State, which resets the source set below back to SoftphoneApp.
        /// </summary>
        private void OnVoipHoldRequestedEvent()
        {
            lock (this.lockObject)
            {
                this.eventSource = EventSource.VoipSubsystem;

                if (this.callMode == CallMode.MULTI_CALL_AND_ACCEPT)
                {
                    if (buddyCallState == CallState.INCOMING)
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent(): multi-call: Hold & Accept by headset. CallState: {this.State}."));
                        }

                        this.SetCallHeld();
                    }
                    else if (buddyCallState == CallState.ACTIVE)
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent():  multi-call: Hold & Accept by GUI, CallState: {this.State}."));
                        }

                        this.SetCallHeld();
                    }
                    else if (buddyCallState == CallState.CALLHELD)
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent(): multi-call: HOLD request, CallState: {this.State}."));
                        }

                        this.softphoneListener?.SendHoldCallRequest(this.PluginId, this.Id);
                    }
                    else
                    {
                        if (this.logger.IsEnabled(LogLevel.Error))
                        {
                            this.logger.LogError(DecorateLog($"OnVoipHoldRequestedEvent():  multi-call: bad buddy state: {this.buddyCallState}."));
                        }

                        this.SetCallHeld();
                        
                        throw new Exception();
                    }
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent(): CallState: {this.State}."));
                    }

                    // Outside multi-call mode, holding is always left to the softphone.
                    this.softphoneListener?.SendHoldCallRequest(this.PluginId, this.Id);
                }
            }
        }

        private void OnVoipResumeRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipResumeRequestedEvent(): CallState: {this.State}."));
                }

                this.eventSource = EventSource.VoipSubsystem;

                // Forwarded regardless of the current state; SetCallUnHeld on the softphone side
                // ignores calls that are not held.
                this.softphoneListener?.SendResumeCallRequest(this.PluginId, this.Id);
            }
        }

        private void OnVoipFlashRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipFlashRequestedEvent(): CallState: {this.State}."));
                }

                this.eventSource = EventSource.VoipSubsystem;

                this.softphoneListener?.SendFlashRequest(this.PluginId, this.Id);
            }
        }

        private void OnVoipMuteRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipMuteRequestedEvent(): CallState: {this.State}."));
                }

                this.eventSource = EventSource.VoipSubsystem;

                // Mute requests carry the plugin id only, not the call id. The unmute handler
                // below does the same with false.
                this.softphoneListener?.SendSetMuteRequest(this.PluginId, true);
            }
        }

        private void OnVoipUnmuteRequestedEvent()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"OnVoipUnmuteRequestedEvent(): CallState: {this.State}."));
                }

                this.eventSource = EventSource.VoipSubsystem;

                this.softphoneListener?.SendSetMuteRequest(this.PluginId, false);
            }
        }

        /// <summary>
        /// Takes no lock and does not change State. Its callers, SetCallAccepted and the answer
        /// handler, already hold lockObject.
        /// </summary>
        public void NotifyCallActive()
        {
            try
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"phoneCall.NotifyCallActive() called. CallState: {this.State}."));
                }

                controller.Active();
            }
            catch (Exception e)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(DecorateLog("NotifyCallActive(): exception in phoneCall.NotifyCallActive(): " + e.Message));
                }

                throw;
            }
        }

        public CallInfo GetCallInfo()
        {
            // The duration is truncated to whole milliseconds; a call started 2.5 s ago gives
            // 2500. UserAction is PRIMARY only while a device request is the latest source.
            CallInfo callInfo = new CallInfo
            {
                PluginGuid = PluginId,
                Id = this.Id.ToString(),
                Direction = Type == CallType.INCOMING ? CallDirection.INCOMING : CallDirection.OUTGOING,
                DurationMilliseconds = (int)(DateTime.UtcNow - this.StartTime).TotalMilliseconds,
                LineType = CallLineType.TALK,
                Type = "Call",
                UserAction = this.eventSource == EventSource.VoipSubsystem ? CallUserAction.PRIMARY : CallUserAction.SECONDARY
            };

            return callInfo;
        }

        /// <summary>
        /// Has no state guard. It tells the device Incoming and then sets INCOMING, which is a
        /// no-op notification when the call is already incoming.
        /// </summary>
        public void SetCallIncoming()
        {
            lock (this.lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation(DecorateLog($"SetCallActive(): CallState: {this.State}. EventSource: {this.eventSource}."));
                }

                try
                {
                    controller.Incoming();
                }
                catch (Exception e)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(DecorateLog("SetCallActive(): exception in phoneCall.NotifyCallActive(): " + e.Message));
                    }

                    throw;
                }

                this.State = CallState.INCOMING;
            }
        }

        /// <summary>
        /// Identifies the side that caused the latest action: the softphone application or the
        /// device's VoIP subsystem.
        /// </summary>
        private enum EventSource
        {
            SoftphoneApp,
            VoipSubsystem
        }
    }
}
