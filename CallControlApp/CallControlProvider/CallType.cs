namespace CallControl.CallControlProvider
{
    /// <summary>
    /// Direction of a call; the providers spell it two ways.
    /// </summary>
    public enum CallType
    {
        INCOMING,
        OUTGOING,
        Incoming = INCOMING,
        Outgoing = OUTGOING,
    }

    /// <summary>
    /// Single while one call exists, Pair while two do (MULTI_CALL_AND_ACCEPT is the same mode).
    /// </summary>
    public enum CallMode
    {
        Single,
        Pair,
        MULTI_CALL_AND_ACCEPT = Pair,
    }
}
