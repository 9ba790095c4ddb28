using System;
using CallControl.CallControlApp;
using CallControl.CallControlProvider;
using CallControl.Plugins;

namespace CallControl.CallManager
{
    /// <summary>
    /// Gathers the plugins' call events, drives the calls on the active device's provider and
    /// reports call changes to the app.
    /// </summary>
    public interface ICallManager : ICallEventHandler, ICallStateController, ICallStateListener
    {
        /// <summary>
        /// Raised with call details for consumers tracking call changes.
        /// </summary>
        event Action<CallInfo> CallControlEvent;
        /// <summary>
        /// The bool reports whether any call is now in progress.
        /// </summary>
        event Action<bool> InCallStateChanged;

        void OnIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri serverMediaStreamingInfo, string callDetails, Uri remoteUris);
        void OnOutgoingCall(Guid pluginId, Guid callId, string remoteParty);
        /// <summary>
        /// Ends the given call and starts an outgoing one under the same call id.
        /// </summary>
        void OnEndCallAndCreateOutgoingCall(Guid pluginId, Guid callId, string contactName);

        void SetActiveDevice(Guid pluginId, IDevice device);
        void OnActiveDeviceReset(Guid pluginId, IDevice device);
        void OnPluginEndAllCalls(Guid pluginId);

        /// <summary>
        /// Registering the dispatcher lets the call manager route headset requests back to the
        /// plugins.
        /// </summary>
        void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
        void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
    }
}
