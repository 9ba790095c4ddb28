using System;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// ICallEventHandler provides the plugin call event interface 
    /// to notify plugin call event (Accept, End, Hold, Resume and Mute).
    /// </summary>
    public interface ICallEventHandler
    {
        /// <summary>
        /// Each method keys on the call id alone, without the originating plugin.
        /// </summary>
        public void OnCallAccepted(Guid callId);
        public void OnCallEnded(Guid callId);
        public void OnCallHeld(Guid callId);
        public void OnCallUnHeld(Guid callId);
        /// <summary>
        /// isMute true means muted, false means unmuted.
        /// </summary>
        public void OnCallMuted(Guid callId, bool isMute);
    }
}
