/*
 * Factory for ICall objects in either direction, plus a mute toggle that takes no call id.
 */
using System;

namespace CallControl.CallControlProvider
{
    public interface ICallControlProvider
    {
        ICall CreateIncomingCall(Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone);
        ICall CreateOutgoingCall(Guid callId, string contactName);
        void SetCallMuted(bool isMute);
    }
}
