/*
 * Receives each call state change, with its plugin and call ids.
 */
using System;

namespace CallControl.CallControlProvider
{
    public interface ICallStateListener
    {
        void OnCallStateChanged(Guid pluginId, Guid callId, CallState callState);
    }
}
