using System;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// One call of a softphone plugin, as the call manager drives it; Set* methods report the
    /// softphone's state changes to the call's controller.
    /// </summary>
    public interface ICall
    {
        void SetCallMode(CallMode callMode);
        CallInfo GetCallInfo();

        /// <summary>
        /// Tells this call the state of the other call so multi-call hold requests can be sorted.
        /// </summary>
        void OnBuddyCallStateChanged(Guid callId, CallState callState);

        void SetCallIncoming();
        void SetCallAccepted();
        void SetCallActive();
        void SetCallEnded();
        void SetCallHeld();
        void SetCallUnHeld();

        /// <summary>
        /// Only one listener of each kind is kept; registering replaces the previous one.
        /// </summary>
        void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
        void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);

        void RegisterCallListener(ICallStateListener listener);
        void UnregisterCallListener(ICallStateListener listener);

        CallType Type { get; }

        CallState State { get; }

        Guid Id { get; }

        Guid PluginId { get; }

        string ContactName { get; }
        DateTime StartTime { get; set; }
    }
}
