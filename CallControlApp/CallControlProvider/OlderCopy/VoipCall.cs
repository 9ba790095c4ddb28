/*
 * Wraps one Windows VoipPhoneCall and keeps a local CallState in step with it in two directions.
 * System-side requests (answer, end, hold, resume, reject) arrive as VoipPhoneCall events, set
 * eventSource to VoipSubsystem and are forwarded to the registered ISoftphoneRequestDispatcher.
 * The softphone side reports outcomes through the Set* methods, which first notify the
 * VoipPhoneCall and only then update State. Each State change calls the ICallStateListener and
 * resets eventSource to SoftphoneApp. eventSource therefore records whether a system event came in
 * since the last transition. Public transitions and event handlers serialize on lockObject.
 */
using System;
using Microsoft.Extensions.Logging;
using Windows.ApplicationModel.Calls;
using LensControlService.Utilities;
using CallInfo = CallControl.CallControlProvider.CallInfo;

namespace CallControl.CallControlProvider
{
    public class VoipCall : ICall
    {
        private readonly VoipPhoneCall phoneCall;
        /// <summary>
        /// Holds a single dispatcher; registering another replaces it, and system events that
        /// arrive while it is null are dropped by the ?. calls.
        /// </summary>
        private ISoftphoneRequestDispatcher softphoneListener;
        /// <summary>
        /// Holds a single state listener; it is null until RegisterCallListener, so the
        /// constructor's initial state change reaches no one.
        /// </summary>
        private ICallStateListener callListener;
        private readonly Microsoft.Extensions.Logging.ILogger<VoipCall> logger;

        private enum EventSource
        {
            SoftphoneApp,
            VoipSubsystem,
        }

        /// <summary>
        /// Starts at Unknown, so the constructor's first assignment of Incoming or Outgoing always
        /// counts as a change.
        /// </summary>
        private CallState callState;

        /// <summary>
        /// Last state reported for the other call through OnBuddyCallStateChanged; only the
        /// MultiCall branch of the hold handler reads it.
        /// </summary>
        private CallState buddyCallState;

        public Guid Id { get; }
        public string ContactName { get; }
        public DateTime StartTime { get; set; }
        public CallType Type { get; }

        /// <summary>
        /// Set to VoipSubsystem by every system event handler and back to SoftphoneApp on every
        /// State change; SetCallAccepted and GetCallInfo branch on it.
        /// </summary>
        private EventSource eventSource;


        public CallState State
        {
            get => callState;

            private set
            {
                // Assigning the current value does nothing: there is no log, no listener callback,
                // and eventSource keeps its value.
                if (value != callState)
                {
                    logger.LogInformation(DecorateLog($"VoipCall(): Call state changed: {callState} --> {value}."));
                    callState = value;
                    OnStateChanged();
                }
            }
        }

        private void OnStateChanged()
        {
            // The system flag lasts only until the next transition. For example, an incoming call
            // answered from the system becomes Active, and GetCallInfo then reports ActionGui
            // unless another system event arrives.
            eventSource = EventSource.SoftphoneApp;
            // When reached from a Set* method this runs inside lockObject, so listener code
            // executes while the lock is held.
            callListener?.OnCallStateChanged(Id, callState);
        }


        /// <summary>
        /// Only records the value; it matters only when a later hold request arrives in MultiCall
        /// mode.
        /// </summary>
        public void OnBuddyCallStateChanged(Guid callId, CallState callState)
        {
            logger.LogInformation($"OnBuddyCallStateChanged {callId}: CallState: {callState}");
            buddyCallState = callState;
        }

        /// <summary>
        /// Mode starts as SingleCall, the enum's zero value; requesting the mode already set
        /// changes nothing and logs a critical entry.
        /// </summary>
        public void SetCallMode(CallMode callMode)
        {
            if (this.callMode != callMode)
            {
               logger.LogInformation($"VoipCall(): Call mode changed: {this.callMode} ---> {callMode}");
               this.callMode = callMode;
            }
            else
            {
               logger.LogCritical("SetCallMode() : bad mode");
            }
        }

        private CallMode callMode;

        /// <summary>
        /// Guards callState, eventSource and both listener fields. C# lock is reentrant, and the
        /// hold handler relies on this when it calls SetCallHeld while already holding the lock.
        /// </summary>
        private readonly object lockObject = new object();


        public VoipCall(VoipPhoneCall call, Guid callId, CallType callType, Microsoft.Extensions.Logging.ILogger<VoipCall> logger)
        {
            phoneCall = call;
            Id = callId;
            ContactName = call.ContactName;
            StartTime = DateTime.UtcNow;
            Type = callType;
            eventSource = EventSource.SoftphoneApp;
            // Must precede the State assignment below, because the setter and DecorateLog log
            // through this field and read Id.
            this.logger = logger;

            // From here on, system requests on phoneCall reach this object's handlers.
            phoneCall.AnswerRequested += OnVoipAnswerRequestedEvent;
            phoneCall.EndRequested += OnVoipEndRequestedEvent;
            phoneCall.HoldRequested += OnVoipHoldRequestedEvent;
            phoneCall.RejectRequested += OnVoipRejectRequestedEvent;
            phoneCall.ResumeRequested += OnVoipResumeRequestedEvent;

            // The starting state follows the direction. Since no listener is registered yet,
            // RegisterCallListener reports this state later.
            switch (Type)
            {
                case CallType.IncomingCall:
                    State = CallState.Incoming;
                    logger.LogInformation(DecorateLog("Incoming call created."));
                    break;
                case CallType.OutgoingCall:
                    State = CallState.Outgoing;
                    logger.LogInformation(DecorateLog("Outgoing call created."));
                    break;
                default:
                    logger.LogCritical("VoipCall() : bad CallType");
                    throw new Exception();
            }
        }

        /// <summary>
        /// Appends the call id and managed thread id, e.g. "Incoming call created. Call id:
        /// [&lt;guid&gt;]. Thread id: 7".
        /// </summary>
        private string DecorateLog(string message)
        {
            return message +
                   $" Call id: [{Id}]. Thread id: {System.Threading.Thread.CurrentThread.ManagedThreadId}";
        }


        public void SetMute()
        {
            logger.LogCritical(DecorateLog("SetMute(): NotImplementedException"));
            throw new NotImplementedException();
        }

        public void SetUnmuted()
        {
            logger.LogCritical(DecorateLog("SetUnmuted(): NotImplementedException"));
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws if the call is already Active. With eventSource SoftphoneApp, the system is told
        /// the call was accepted, using the call's existing media. When a system answer event has
        /// set VoipSubsystem, only NotifyCallActive is sent instead.
        /// </summary>
        public void SetCallAccepted()
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"SetCallAccepted(): CallState: {State}. EventSource: {eventSource}"));

                if (State == CallState.Active)
                {
                    logger.LogCritical("SetCallAccepted() called for already active call.");
                    throw new Exception();
                }

                if (eventSource == EventSource.SoftphoneApp)
                {
                    try
                    {
                        logger.LogInformation("SetCallAccepted(), called by Zoom GUI.");
                        phoneCall.NotifyCallAccepted(phoneCall.CallMedia);
                    }
                    catch (Exception exception)
                    {
                        logger.LogCritical(DecorateLog("SetCallAccepted(): exception in phoneCall.NotifyCallAccepted(): " + exception.Message));
                        throw;
                    }
                }
                else
                {
                    logger.LogInformation("SetCallAccepted(), called by device.");
                    NotifyCallActive();
                }

                // Reached only if the platform notification did not throw, so a failed
                // notification leaves State unchanged; this assignment also resets eventSource and
                // informs the listener.
                State = CallState.Active;
            }
        }

        /// <summary>
        /// Throws only if the call is already Active; any other prior state, including OnHold and
        /// Ended, moves to Active after the system is notified. Unlike SetCallAccepted, this method
        /// ignores eventSource.
        /// </summary>
        public void SetCallActive()
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"SetCallActive(): CallState: {State}. EventSource: {eventSource}."));

                if (State == CallState.Active)
                {
                    logger.LogCritical("SetCallActive() called for already active call.");
                    throw new Exception();
                }

                try
                {
                    phoneCall.NotifyCallActive();
                }
                catch (Exception exception)
                {
                    logger.LogCritical(DecorateLog("SetCallActive(): exception in phoneCall.NotifyCallActive(): " + exception.Message));
                    throw;
                }

                State = CallState.Active;
            }
        }

        /// <summary>
        /// Throws if the call is already Ended. Ending from Incoming is logged as a rejection, but
        /// the system receives the same NotifyCallEnded either way, and State becomes Ended only
        /// after that succeeds.
        /// </summary>
        public void SetCallEnded()
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"VoipCall::SetCallEnded(): CallId: {Id}, CallState: {State}. EventSource: {eventSource}."));

                if (State == CallState.Ended)
                {
                    logger.LogCritical("SetCallEnded() called for already ended call.");
                    throw new Exception();
                }

                if (State == CallState.Incoming)
                {
                    logger.LogInformation(DecorateLog("SetCallEnded(): Call rejected."));
                }
                else
                {
                    logger.LogInformation(DecorateLog("SetCallEnded(): Call ended."));
                }

                try
                {
                    phoneCall.NotifyCallEnded();
                }
                catch (Exception exception)
                {
                    logger.LogCritical(DecorateLog("SetCallEnded(): exception in phoneCall.NotifyCallEnded(): " + exception.Message));
                    throw;
                }
                State = CallState.Ended;
            }
        }

        /// <summary>
        /// Throws if the call is already OnHold. The multi-call hold handler also calls this method
        /// while it already holds lockObject.
        /// </summary>
        public void SetCallHeld()
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"SetCallHeld(): CallState: {State}. EventSource: {eventSource}."));

                if (State == CallState.OnHold)
                {
                    logger.LogCritical("SetCallHeld() called for already held call.");
                    throw new Exception();
                }

                try
                {
                    phoneCall.NotifyCallHeld();
                }
                catch (Exception exception)
                {
                    logger.LogCritical(DecorateLog("SetCallHeld(): exception in phoneCall.NotifyCallHeld(): " + exception.Message + "."));
                    throw;
                }

                State = CallState.OnHold;
            }
        }

        /// <summary>
        /// Unlike the other transitions, an unexpected prior state is logged and ignored rather
        /// than thrown. Only OnHold moves to Active, via NotifyCallActive.
        /// </summary>
        public void SetCallUnHeld()
        {
            lock (lockObject)
            {
                if (State != CallState.OnHold)
                {
                    logger.LogInformation(DecorateLog($"SetCallUnHeld(): Ignored. CallState: {State}. EventSource: {eventSource}."));
                    return;
                }

                logger.LogInformation(DecorateLog($"SetCallUnHeld(): CallState: {State}. EventSource: {eventSource}."));

                try
                {
                    phoneCall.NotifyCallActive();
                }
                catch (Exception exception)
                {
                    logger.LogCritical(DecorateLog("SetCallUnHeld(): exception in phoneCall.NotifyCallActive(): " + exception.Message));
                    throw;
                }

                State = CallState.Active;
            }
        }

        /// <summary>
        /// Replaces any previous dispatcher.
        /// </summary>
        public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            lock (lockObject)
            {
                softphoneListener = listener;
            }
        }

        public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            lock (lockObject)
            {
                softphoneListener = null;
            }
        }

        /// <summary>
        /// Immediately reports the current state, so the new listener learns of a state set before
        /// registration, such as the initial Incoming; the callback runs under the lock.
        /// </summary>
        public void RegisterCallListener(ICallStateListener listener)
        {
            lock (lockObject)
            {
                callListener = listener;
                callListener.OnCallStateChanged(Id, callState);
            }
        }
    
        public void UnregisterCallListener(ICallStateListener listener)
        {
            lock (lockObject)
            {
                callListener = null;
            }
        }

        /// <summary>
        /// A system answer on an Incoming call is flagged VoipSubsystem and forwarded, so a
        /// following SetCallAccepted takes the NotifyCallActive branch. On an already Active call
        /// the active status is sent again. Any other state throws from inside the event handler.
        /// </summary>
        private void OnVoipAnswerRequestedEvent(VoipPhoneCall voipCall, CallAnswerEventArgs callAnswer)
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"OnVoipAnswerRequestedEvent(): CallState: {State}."));
                if (State == CallState.Incoming)
                {
                    eventSource = EventSource.VoipSubsystem;
                    softphoneListener?.SendAnswerCallRequest(Id);
                }
                else
                {
                    if (State == CallState.Active)
                    {
                        this.NotifyCallActive();
                    }
                    else
                    {
                        logger.LogCritical(DecorateLog($"OnVoipAnswerRequestedEvent(): invalid state: {State}"));
                        throw new Exception();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the end request without checking or changing State; only SetCallEnded moves the
        /// call to Ended.
        /// </summary>
        private void OnVoipEndRequestedEvent(VoipPhoneCall voipCall, CallStateChangeEventArgs callStateEvent)
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"OnVoipEndRequestedEvent(): CallState: {State}."));

                eventSource = EventSource.VoipSubsystem;

                softphoneListener?.SendEndCallRequest(Id);
            }
        }

        /// <summary>
        /// Same pattern for reject: the request is flagged and forwarded, and State is not changed.
        /// </summary>
        private void OnVoipRejectRequestedEvent(VoipPhoneCall voipCall, CallRejectEventArgs callRejectEvent)
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"OnVoipRejectRequestedEvent(): CallState: {State}."));

                eventSource = EventSource.VoipSubsystem;

                softphoneListener?.SendRejectCallRequest(Id);
            }
        }

        /// <summary>
        /// In SingleCall mode the request is only forwarded. In MultiCall mode the buddy's last
        /// state decides. Incoming or Active holds this call at once through SetCallHeld,
        /// re-entering the lock, and no request is sent. OnHold forwards the request. Any other
        /// buddy state still holds this call and then throws. Example: with the buddy Active,
        /// NotifyCallHeld is sent, State becomes OnHold and eventSource returns to SoftphoneApp.
        /// </summary>
        private void OnVoipHoldRequestedEvent(VoipPhoneCall voipCall, CallStateChangeEventArgs callStateEvent)
        {
            lock (lockObject)
            {
                // Set before branching; where SetCallHeld runs, its State change resets this to
                // SoftphoneApp.
                eventSource = EventSource.VoipSubsystem;

                if (callMode == CallMode.MultiCall)
                {
                    if (buddyCallState == CallState.Incoming)
                    {
                        logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent(): multi-call: Hold & Accept by headset. CallState: {State}."));
                        SetCallHeld();
                    }
                    else
                    {
                        if (buddyCallState == CallState.Active)
                        {
                            // The user answered the 2nd call in the middle of an active call.
                            logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent():  multi-call: Hold & Accept by GUI, CallState: {State}."));
                            SetCallHeld();
                        }
                        else
                        {
                            if (buddyCallState == CallState.OnHold)
                            {
                                logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent(): multi-call: HOLD request, CallState: {State}."));
                                softphoneListener?.SendHoldCallRequest(Id);
                            }
                            else
                            {
                                logger.LogCritical(DecorateLog($"OnVoipHoldRequestedEvent():  multi-call: bad buddy state: {buddyCallState}."));
                                SetCallHeld();
                                throw new Exception();
                            }
                        }
                    }
                }
                else
                {
                    logger.LogInformation(DecorateLog($"OnVoipHoldRequestedEvent(): CallState: {State}."));

                    softphoneListener?.SendHoldCallRequest(Id);
                }
            }
        }

        /// <summary>
        /// Forwards the request like end and reject; State returns to Active only through
        /// SetCallUnHeld.
        /// </summary>
        private void OnVoipResumeRequestedEvent(VoipPhoneCall voipCall, CallStateChangeEventArgs callStateEvent)
        {
            lock (lockObject)
            {
                logger.LogInformation(DecorateLog($"OnVoipResumeRequestedEvent(): CallState: {State}."));

                eventSource = EventSource.VoipSubsystem;

                softphoneListener?.SendResumeCallRequest(Id);
            }
        }

        /// <summary>
        /// Takes no lock itself and leaves State unchanged; SetCallAccepted and the answer handler
        /// call it while holding lockObject.
        /// </summary>
        public void NotifyCallActive()
        {
            try
            {
                logger.LogInformation(DecorateLog($"phoneCall.NotifyCallActive() called. CallState: {State}."));
                phoneCall.NotifyCallActive();
            }
            catch (Exception exception)
            {
                logger.LogCritical(DecorateLog("NotifyCallActive(): exception in phoneCall.NotifyCallActive(): " + exception.Message));
                throw;
            }
        }

        /// <summary>
        /// Builds a new snapshot each time. Example: an incoming call started 90 s ago, whose last
        /// action came from a system event, gives Direction InboundCall, DurationMilliseconds 90000
        /// and UserAction ActionApp. DurationMilliseconds fits an int only up to about 24.8 days.
        /// </summary>
        public CallInfo GetCallInfo()
        {
            CallInfo callDetails = new ()
            {
                Id = Id.ToString(),
                Direction = (Type == CallType.IncomingCall)
                    ? CallDirection.InboundCall
                    : CallDirection.OutboundCall,
                DurationMilliseconds = (int)(DateTime.UtcNow - StartTime).TotalMilliseconds,
                LineType = CallLineType.Line1,
                Type = "Call",
                UserAction = eventSource == EventSource.VoipSubsystem ? CallUserAction.ActionApp : CallUserAction.ActionGui
            };
            return callDetails;
        }
    }
}
