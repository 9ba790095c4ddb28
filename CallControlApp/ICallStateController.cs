using System;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// The abstract interface of the CallControlApp module...
    /// </summary>
    public interface ICallStateController
    {
        #region Public methods
        /// <summary>
        /// This is called by a PluginApp to inform CallMgmt that a call has been accepted
        /// </summary>
        /// <param name="callId"></param>
        void SetCallAccepted(Guid callId);

        /// <summary>
        /// These mirror SetCallAccepted and record state changes for the given call id.
        /// </summary>
        void SetCallEnded(Guid callId);
        void SetCallHeld(Guid callId);
        void SetCallUnHeld(Guid callId);

        #endregion Public methods
    }
}
