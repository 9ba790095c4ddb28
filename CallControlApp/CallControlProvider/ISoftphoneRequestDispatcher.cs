using System;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// Carries requests from the OS or headsets to the softphone plugin named by pluginId; the
    /// softphone answers through the call manager.
    /// </summary>
    public interface ISoftphoneRequestDispatcher
    {
        void SendSetMuteRequest(Guid pluginId, bool isMuted);
        void SendAnswerCallRequest(Guid pluginId, Guid callId);
        void SendEndCallRequest(Guid pluginId, Guid callId);
        void SendHoldCallRequest(Guid pluginId, Guid callId);
        void SendFlashRequest(Guid pluginId, Guid callId);
        void SendResumeCallRequest(Guid pluginId, Guid callId);
        void SendRejectCallRequest(Guid pluginId, Guid callId);
    }
}
