using CallControl.CallControlProvider;
using System;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// CallManager class( with ICallManager interface exposure ) gathers the plugin call event and 
    /// informs softphone application.
    /// </summary>
    public interface ICallManager: CallControlProvider.ICallStateListener, ICallEventHandler, ICallStateController
    {
        #region implementation

        /// <summary>
        /// Raised with call details for consumers tracking call changes.
        /// </summary>
        event Action<CallControlProvider.CallInfo> CallControlEvent;
        /// <summary>
        /// The bool reports whether any call is now in progress.
        /// </summary>
        event Action<bool> InCallStateChanged;

        // Called when an incoming call is received.
        void OnIncomingCall(Guid callId,
                                        string contactName,
                                        string contactNumber,
                                        Uri contactImage,
                                        string callDetails,
                                        Uri ringtone);
        // Called when an outgoing call is made
        void OnOutgoingCall(Guid callId, string contactName);
        /// <summary>
        /// Ends the given call and starts an outgoing one under the same call id.
        /// </summary>
        void OnEndCallAndCreateOutgoingCall(Guid callId, string contactName);

        /// <summary>
        /// Registering the dispatcher lets the call manager route headset requests back to the
        /// plugins.
        /// </summary>
        void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
        void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);

        /// <summary>
        /// Applies to the single active device, with no plugin or device given.
        /// </summary>
        void OnActiveDeviceReset();
        #endregion implementation
    }
}
