using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Reply to CreateCSR; ErrorDesc stays empty unless a description is supplied.
/// </summary>
public record CSRCreated : LensClientApiMessage
{
    /// <summary>
    /// csr create status
    /// </summary>
    public required bool Status { get; init; }

    /// <summary>
    /// csr create error description
    /// </summary>
    public string ErrorDesc { get; init; } = string.Empty;
}
