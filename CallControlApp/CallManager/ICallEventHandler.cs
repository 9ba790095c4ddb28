using System;

namespace CallControl.CallManager
{
    /// <summary>
    /// The plugins' call events (accept, end, hold, resume and mute) for the call manager.
    /// </summary>
    public interface ICallEventHandler
    {
        void OnCallAccepted(Guid pluginId, Guid callId);
        void OnCallEnded(Guid pluginId, Guid callId);
        void OnCallHeld(Guid pluginId, Guid callId);
        void OnCallUnHeld(Guid pluginId, Guid callId);
        /// <summary>
        /// isMute true means muted, false means unmuted.
        /// </summary>
        void OnCallMuted(Guid pluginId, Guid callId, bool isMute);
    }
}
