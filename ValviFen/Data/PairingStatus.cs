/*
 * Pairing attempt states: first connect, loading, then success or failure.
 */
namespace ValviFen.Data
{
    public enum PairingStatus
    {
        FirstConnect,
        Loading,
        Successful,
        Failed
    }
}
