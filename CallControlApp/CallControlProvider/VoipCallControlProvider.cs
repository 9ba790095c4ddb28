/*
 * Creates system-managed VoIP calls through the default VoipCallCoordinator, which the constructor
 * fetches once and every call shares. Each call pairs a WindowsSystemCallController with the
 * call's identifiers and a logger from the injected factory. Mute state goes to the coordinator,
 * not to any single call.
 */
using System;
using global::CallControlProvider.CallControllers;
using Microsoft.Extensions.Logging;
using Windows.ApplicationModel.Calls;

namespace CallControl.CallControlProvider;

public class VoipCallControlProvider : ICallControlProvider
{
    private readonly VoipCallCoordinator voipCallCoordinator;
    private readonly ILoggerFactory loggerFactory;
    private readonly string callServiceName = "Lens";

    public VoipCallControlProvider(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        this.voipCallCoordinator = VoipCallCoordinator.GetDefault();
    }

    public ICall CreateIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone)
    {
        // The Guid's string form becomes the system call's context identifier.
        string id = callId.ToString();
        // No branding image is passed; the call is audio-only, with a 30-second ring timeout.
        var phoneCall = voipCallCoordinator.RequestNewIncomingCall(id, contactName, contactNumber, contactImage, callServiceName, null, callDetails, ringtone, VoipPhoneCallMedia.Audio, TimeSpan.FromSeconds(30));
        var controller = new WindowsSystemCallController(phoneCall, CallType.Incoming);
        // The contact name read back from the system call, not the argument, is handed to the
        // call.
        return new VoipCall(controller, pluginId, callId, phoneCall.ContactName, CallType.Incoming, loggerFactory.CreateLogger<VoipCall>());
    }

    public ICall CreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
    {
        string id = callId.ToString();
        var phoneCall = voipCallCoordinator.RequestNewOutgoingCall(id, contactName, callServiceName, VoipPhoneCallMedia.Audio);
        var controller = new WindowsSystemCallController(phoneCall, CallType.Outgoing);
        return new VoipCall(controller, pluginId, callId, phoneCall.ContactName, CallType.Outgoing, loggerFactory.CreateLogger<VoipCall>());
    }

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

    public void ConnectActiveDevice(string serialnumber){
        //ignore
    }

    public void DisconnectActiveDevice(){

    }
}
