using System.Linq;

/// <summary>
/// Represents the response status to TryCatch calls from Intune
/// </summary>
public record ResponseStatus
{
    /// <summary>
    /// Status code returned for the call.
    /// </summary>
    public int Code { get; init; }
}
