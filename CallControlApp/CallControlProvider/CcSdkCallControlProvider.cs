/*
 * Adapts one device call controller to the provider interface. The constructor builds a single
 * CallControlSdkCallController, and device connect and disconnect go straight to it. Every
 * VoipCall made here is handed that same controller, so all live calls subscribe to one
 * controller's events and drive one device.
 */
using CallControl;
using CallControlProvider.CallControllers;
using Microsoft.Extensions.Logging;
using System;

namespace CallControl.CallControlProvider
{
    public class CcSdkCallControlProvider : ICallControlProvider
    {
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Created once in the constructor and shared by every call this provider creates;
        /// replacing it would leave existing calls bound to the old controller.
        /// </summary>
        private CallControlSdkCallController callController;

        public CcSdkCallControlProvider(ILoggerFactory loggerFactory) 
        {
            this.loggerFactory = loggerFactory;
            callController = new CallControlSdkCallController();
        }

        public void ConnectActiveDevice(string deviceSerialNumber)
        {
            callController.ConnectToController(deviceSerialNumber);
        }

        public void DisconnectActiveDevice()
        {
            callController.DisconnectController();
        }

        public ICall CreateIncomingCall(
            Guid pluginId,
            Guid callId,
            string contactName,
            string contactNumber,
            Uri contactImage,
            string callDetails,
            Uri ringtone)
        {
            // The VoipCall constructor subscribes to the controller's events and sets its state to
            // INCOMING, so the returned call is already wired to the device.
            VoipCall voipCall = new VoipCall(
                controller: callController,
                PluginId: pluginId,
                callId: callId,
                contactName: contactName,
                callType: CallType.INCOMING,
                logger: loggerFactory.CreateLogger<VoipCall>());

            return voipCall;
        }

        public ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
        {
            VoipCall voipCall = new VoipCall(
                controller: callController,
                PluginId: pluginId,
                callId: callId,
                contactName: contactName,
                callType: CallType.OUTGOING,
                logger: loggerFactory.CreateLogger<VoipCall>());

            return voipCall;
        }

        /// <summary>
        /// Mute goes to the controller directly rather than through a call: true calls Muted, false
        /// calls Unmuted.
        /// </summary>
        public void SetCallMuted(bool isMute)
        {
            if (isMute)
            {
                callController?.Muted();
            }
            else
            {
                callController?.Unmuted();
            }
        }
    }
}
