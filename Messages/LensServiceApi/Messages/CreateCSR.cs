using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Request for the service to create a certificate signing request; required properties must be set
/// in the initializer, so the empty defaults are always overwritten.
/// </summary>
public record CreateCSR : LensClientApiMessage
{
    /// <summary>
    /// csr file path
    /// </summary>
    public required string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// csr information
    /// </summary>
    public required CSR CSR { get; init; } = new CSR();
}

/// <summary>
/// Subject fields of the request; any field left unset stays an empty string rather than null.
/// </summary>
public record CSR
{
    /// <summary>
    /// Common name
    /// </summary>
    public string CommonName { get; init; } = string.Empty;

    /// <summary>
    /// country
    /// </summary>
    public string Country { get; init; } = string.Empty;

    /// <summary>
    /// Locality
    /// </summary>
    public string Locality { get; init; } = string.Empty;

    /// <summary>
    /// organization
    /// </summary>
    public string Organization { get; init; } = string.Empty;

    /// <summary>
    /// state
    /// </summary>
    public string State { get; init; } = string.Empty;

    /// <summary>
    /// unit
    /// </summary>
    public string Unit { get; init; } = string.Empty;
}
