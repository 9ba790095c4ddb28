/*
 * Enums shared by the call layer. VoipCall uses CallMode to decide whether hold requests depend on
 * another call's state, and uses CallType to pick the call's starting state.
 */
namespace CallControl.CallControlProvider
{
    public enum CallRejectReason
    {
        UserIgnored,
        TimedOut,
        OtherIncomingCall,
        EmergencyCallExists,
        InvalidCallState,
    }
    public enum CallMode
    {
        SingleCall,
        MultiCall
    }

    public enum CallType
    {
        IncomingCall,
        OutgoingCall
    }

    public enum CallMedia
    {
        None,
        Audio,
        Video
    }

    public enum EventType
    {
        Call,
    }
}
