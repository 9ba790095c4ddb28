/*
 * Holds one interface's details as text, with every string defaulting to empty so that no field is
 * null even when the interface lacks that detail; only Status802 is a flag.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// One active network interface of this machine, as the cloud's NetworkInfo message carries it.
/// </summary>
public record NetworkInfoInterfaceData
{
    public string ConnectionMode { get; set; } = string.Empty;
    public string ConnectionSpeed { get; set; } = string.Empty;
    public string ConnectionType { get; set; } = string.Empty;
    public string DnsPrimaryAddress { get; set; } = string.Empty;
    public string DnsAlternativeAddress { get; set; } = string.Empty;
    public string DnsDomain { get; set; } = string.Empty;
    public string Ipv4AddressSource { get; set; } = string.Empty;
    public string Ipv4Address { get; set; } = string.Empty;
    public string Ipv4Gateway { get; set; } = string.Empty;
    public string Ipv4Subnet { get; set; } = string.Empty;
    public string Ipv4Vlan { get; set; } = string.Empty;
    public string Ipv6AddressSource { get; set; } = string.Empty;
    /// <summary>
    /// Kept apart from the link-local and ULA addresses, so an interface can report each of the
    /// three IPv6 address kinds on its own.
    /// </summary>
    public string Ipv6GlobalAddress { get; set; } = string.Empty;
    public string Ipv6LinkLocalAddress { get; set; } = string.Empty;
    public string Ipv6ULA { get; set; } = string.Empty;
    /// <summary>
    /// A flag rather than text, so an interface with nothing to report here reads as false.
    /// </summary>
    public bool Status802 { get; set; }
    public string EapMethod { get; set; } = string.Empty;
    public string NtpServer { get; set; } = string.Empty;
}
