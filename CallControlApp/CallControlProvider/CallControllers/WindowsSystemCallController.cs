/*
 * Adapts one Windows VoipPhoneCall to the call controller interface. The constructor subscribes to
 * the call's answer, end, hold, reject and resume requests and re-raises each one as the matching
 * event. The call-state methods report changes back to the system call. A private state value
 * tracks the call's progress, so Active can tell the first accept of a ringing call apart from a
 * return to active.
 */
using System;
using CallControl.CallControlProvider;
using Windows.ApplicationModel.Calls;

namespace CallControlProvider.CallControllers;

internal class WindowsSystemCallController : ICallController, IDisposable
{
    private readonly VoipPhoneCall voipPhoneCall;
    private CallState state;
    public event Action Answer;
    public event Action Terminate;
    public event Action Reject;
    public event Action Hold;
    public event Action Resume;
    public event Action Redial;
    public event Action Flash;
    public event Action Mute;
    public event Action Unmute;

    public WindowsSystemCallController(VoipPhoneCall voipPhoneCall, CallType type)
    {
        this.voipPhoneCall = voipPhoneCall;
        // Incoming calls start as Ringing, so the first Active reports acceptance; outgoing calls
        // start as Outgoing.
        if (type == CallType.Incoming)
        {
            this.state = CallState.Ringing;
        }
        else
        {
            this.state = CallState.Outgoing;
        }

        // Setting Answered moves the state off Ringing, so a later Active calls NotifyCallActive
        // instead of NotifyCallAccepted.
        voipPhoneCall.AnswerRequested += (VoipPhoneCall _, CallAnswerEventArgs _) =>
        {
            state = CallState.Answered;
            Answer?.Invoke();
        };
        voipPhoneCall.EndRequested += (VoipPhoneCall _, CallStateChangeEventArgs _) => Terminate?.Invoke();
        voipPhoneCall.HoldRequested += (VoipPhoneCall _, CallStateChangeEventArgs _) => Hold?.Invoke();
        voipPhoneCall.RejectRequested += (VoipPhoneCall _, CallRejectEventArgs _) => Reject?.Invoke();
        voipPhoneCall.ResumeRequested += (VoipPhoneCall _, CallStateChangeEventArgs _) => Resume?.Invoke();
    }

    public void Dispose()
    {

    }

    public void Active()
    {
        // Example: for an incoming call where Active runs before any answer request, the state is
        // still Ringing, so the call is accepted with its own media. After an answer request the
        // state is Answered, so NotifyCallActive is used.
        if (state == CallState.Ringing)
        {
            voipPhoneCall.NotifyCallAccepted(voipPhoneCall.CallMedia);
        }
        else
        {
            voipPhoneCall.NotifyCallActive();
        }
        state = CallState.Active;
    }

    public void ActiveAndHeld()
    {
        state = CallState.Held;
        voipPhoneCall.NotifyCallHeld();
    }

    public void ActiveAndIncoming()
    {
    }

    public void Held()
    {
        state = CallState.Held;
        voipPhoneCall.NotifyCallHeld();
    }

    public void Idle()
    {
        state = CallState.Idle;
        voipPhoneCall.NotifyCallEnded();
    }

    public void Incoming()
    {
    }

    public void Muted()
    {
    }

    public void Outgoing()
    {
    }

    public void Unmuted()
    {
    }

    private enum CallState
    {
        Idle,
        Outgoing,
        Ringing,
        Answered,
        Active,
        Held
    }
}
