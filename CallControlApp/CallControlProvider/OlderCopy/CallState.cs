/*
 * States a call moves through; Unknown is the zero default before construction finishes.
 */
namespace CallControl.CallControlProvider
{
    public enum CallState
    {
        Unknown,
        Ended,
        OnHold,
        Active,
        Incoming,
        Outgoing,
    };
}
