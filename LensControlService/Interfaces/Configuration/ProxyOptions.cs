namespace LensControlService.Interfaces.Configuration;

/// <summary>
/// The "Proxy" section.
/// </summary>
public class ProxyOptions
{
    public string ProxyServer { get; set; } = string.Empty;

    /// <summary>
    /// Hosts separated by ';', with '*' wildcards; the token "&lt;local&gt;" bypasses local addresses.
    /// </summary>
    public string BypassList { get; set; } = string.Empty;

    /// <summary>
    /// Addresses whose route through the proxy is logged at start.
    /// </summary>
    public IEnumerable<string?>? VerificationUrls { get; set; }
}
