using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LensControlService.Utilities.Networking;

/// <summary>
/// This machine's active network interfaces and their addresses.
/// </summary>
public interface INetwork
{
    IEnumerable<NetworkInterface> GetActivePhysicalInterfaces();

    UnicastIPAddressInformation? GetIpV4Address(UnicastIPAddressInformationCollection addresses);

    UnicastIPAddressInformation? GetIpV6Address(UnicastIPAddressInformationCollection addresses);

    /// <summary>
    /// How the address was given (DHCP, manual, ...), or null where the system doesn't tell.
    /// </summary>
    string? GetIpV4AddressSource(UnicastIPAddressInformation address);

    string? GetIpV6AddressSource(UnicastIPAddressInformation address);
}

/// <summary>
/// On macOS (and any platform that isn't Windows) the address origin isn't available.
/// </summary>
public class MacNetwork : INetwork
{
    public IEnumerable<NetworkInterface> GetActivePhysicalInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up
            && i.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Unknown));

    public UnicastIPAddressInformation? GetIpV4Address(UnicastIPAddressInformationCollection addresses) =>
        addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);

    public UnicastIPAddressInformation? GetIpV6Address(UnicastIPAddressInformationCollection addresses) =>
        addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6
            && !a.Address.IsIPv6LinkLocal && !a.Address.IsIPv6UniqueLocal)
        ?? addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);

    public virtual string? GetIpV4AddressSource(UnicastIPAddressInformation address) => null;

    public virtual string? GetIpV6AddressSource(UnicastIPAddressInformation address) => null;
}

/// <summary>
/// Windows tells where each address came from.
/// </summary>
public class WindowsNetwork : MacNetwork
{
    public override string? GetIpV4AddressSource(UnicastIPAddressInformation address) => address.PrefixOrigin.ToString();

    public override string? GetIpV6AddressSource(UnicastIPAddressInformation address) => address.PrefixOrigin.ToString();
}
