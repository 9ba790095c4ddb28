using System;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// Creates the calls of one kind of headset connection and forwards the mute state to it.
    /// </summary>
    public interface ICallControlProvider
    {
        ICall CreateIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone);
        ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName);
        void SetCallMuted(bool isMute);
        void ConnectActiveDevice(string deviceSerialNumber);
        void DisconnectActiveDevice();
    }
}
