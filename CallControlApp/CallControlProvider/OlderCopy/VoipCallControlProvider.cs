/*
 * Creates VoipCall objects on top of the platform's default VoipCallCoordinator and forwards mute
 * changes to it. Each call gets a new VoipPhoneCall registered under its Guid as a string, with a
 * fixed service name and audio-only media, plus its own logger from the injected factory. Mute
 * goes to the coordinator rather than to any single call.
 */
using System;
using Microsoft.Extensions.Logging;
using Windows.ApplicationModel.Calls;

namespace CallControl.CallControlProvider
{
    public class VoipCallControlProvider : ICallControlProvider
    {
        private readonly VoipCallCoordinator voipCallCoordinator;

        private readonly ILoggerFactory loggerFactory;

        public VoipCallControlProvider(ILoggerFactory loggerFactory) 
        {
            this.loggerFactory = loggerFactory;

            // One coordinator is fetched per provider and shared by every call it creates.
            voipCallCoordinator = VoipCallCoordinator.GetDefault();
        }

        public ICall CreateIncomingCall(Guid callId, string contactName, string contactNumber, Uri contactImage,
            string callDetails, Uri ringtone)
        {
            var id = callId.ToString();
            // Incoming calls are requested as app-initiated calls.
            var phoneCall = voipCallCoordinator.RequestNewAppInitiatedCall(id, contactName, contactNumber, callServiceName, VoipPhoneCallMedia.Audio);
            
            // The VoipCall constructor puts the call in Incoming state right away, before any
            // listener is registered.
            var call = new VoipCall(phoneCall, callId, CallType.IncomingCall, loggerFactory.CreateLogger<VoipCall>());
            return call;
        }

        public ICall CreateOutgoingCall(Guid callId, string contactName)
        {
            var id = callId.ToString();
            var phoneCall = voipCallCoordinator.RequestNewOutgoingCall(id, contactName, callServiceName, VoipPhoneCallMedia.Audio);

            var call = new VoipCall(phoneCall, callId, CallType.OutgoingCall, loggerFactory.CreateLogger<VoipCall>());
            return call;
        }

        /// <summary>
        /// No call id is involved; the mute state is reported to the coordinator as a whole.
        /// </summary>
        public void SetCallMuted(bool isMute)
        {
            if (isMute)
            {
                voipCallCoordinator.NotifyMuted();
            }
            else
            {
                voipCallCoordinator.NotifyUnmuted();
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this value is set before either
        /// Create method can use it, even though it is declared last.
        /// </summary>
        private readonly string callServiceName = "Lens";
    }
}
