using System;

namespace CallControl.Softphones
{
    /// <summary>
    /// The meeting app's channel: its events come in through teamsEvent, commands go out.
    /// </summary>
    public interface ITeamsApi
    {
        event Action<TeamsEvent> teamsEvent;
        void Initialize();
        void Shutdown();
        void SendCommand(TeamsCommand command);
    }

    /// <summary>
    /// Events of the meeting app. The plugin names them after the headset's hook, ring and hold
    /// states; the channel after the app's actions. Where both mean the same, the names share a
    /// value: ringing is an incoming call, hook on ends the call.
    /// </summary>
    public enum TeamsEvent
    {
        EndCall,
        IncomingCall,
        Hold,
        Unhold,
        PinScreen,
        UnpinScreen,
        HideOptions,
        ShowOptions,
        VolumeUp,
        VolumeDown,
        HOOK_OFF,
        RING_OFF,
        MUTE_ON,
        MUTE_OFF,
        HOOK_ON = EndCall,
        RING_ON = IncomingCall,
        HOLD_ON = Hold,
        HOLD_OFF = Unhold,
    }

    /// <summary>
    /// Commands to the meeting app; END_CALL is EndCall. The channel forwards only the commands it
    /// maps.
    /// </summary>
    public enum TeamsCommand
    {
        EndCall,
        Hold,
        Unhold,
        PinScreen,
        UnpinScreen,
        VolumeUp,
        VolumeDown,
        ANSWER_CALL,
        FLASH,
        REJECT_CALL,
        END_CALL = EndCall,
    }
}
