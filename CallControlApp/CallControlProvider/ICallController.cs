using System;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// The headset side of a call: button presses come in as events, the call's state goes out
    /// through the methods.
    /// </summary>
    public interface ICallController
    {
        event Action Answer;
        event Action Terminate;
        event Action Reject;
        event Action Hold;
        event Action Resume;
        event Action Redial;
        event Action Flash;
        event Action Mute;
        event Action Unmute;

        void Active();
        void ActiveAndHeld();
        void ActiveAndIncoming();
        void Held();
        void Idle();
        void Incoming();
        void Outgoing();
        void Muted();
        void Unmuted();
    }
}
