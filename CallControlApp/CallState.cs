namespace CallControl
{
    /// <summary>
    /// State of one call as VoipCall tracks it. The call manager spells some states in mixed case;
    /// those names are aliases of the same values. Reject has a value of its own: VoipCall never
    /// enters it, so the manager's Reject checks never hold.
    /// </summary>
    public enum CallState
    {
        IDLE,
        INCOMING,
        OUTGOING,
        ACTIVE,
        CALLHELD,
        Reject,
        Idle = IDLE,
        Incoming = INCOMING,
        Active = ACTIVE,
    }
}
