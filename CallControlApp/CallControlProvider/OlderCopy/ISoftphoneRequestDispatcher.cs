using System;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// Requests sent toward the softphone, each naming a call by Guid except mute. VoipCall
    /// forwards system answer, end, hold, resume and reject through it.
    /// </summary>
    public interface ISoftphoneRequestDispatcher
    {
        void SendSetMuteRequest(bool isMuted);
        void SendAnswerCallRequest(Guid callId);
        void SendEndCallRequest(Guid callId);
        void SendHoldCallRequest(Guid callId);
        void SendFlashRequest(Guid callId);
        void SendResumeCallRequest(Guid callId);
        void SendRejectCallRequest(Guid callId);
    }
}
