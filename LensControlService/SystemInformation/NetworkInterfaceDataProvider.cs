/*
 * Turns the active physical network interfaces reported by INetwork into NetworkInfoInterfaceData
 * records and finds a private IPv4 address. GetNetworkInterfaceData maps each interface to one
 * record and writes "NA" into any field it cannot fill. The chosen addresses and their sources
 * come from INetwork, while gateways, DNS servers and IPv6 link-local and unique-local addresses
 * are read from the interface's IP properties. GetPrivateIPv4Address looks only at the first
 * active interface and logs any failure, returning an empty string.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LensControlService.Utilities;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities.Networking;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using System.Net.Sockets;

namespace LensControlService.SystemInformation
{
    public class NetworkInterfaceDataProvider : INetworkInterfaceDataProvider
    {
        /// <summary>
        /// Placeholder written into every record field that has no value, and always into VLAN, EAP
        /// method and NTP server.
        /// </summary>
        private const string NotAvailable = "NA";

        private readonly INetwork network;
        private readonly ILogger<NetworkInterfaceDataProvider> logger;

        public NetworkInterfaceDataProvider(INetwork network, ILoggerFactory loggerFactory)
        {
            this.network = network;
            logger = loggerFactory.CreateLogger<NetworkInterfaceDataProvider>();
        }

        public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
        {
            var physicalInterfaces = network.GetActivePhysicalInterfaces();
            // The global IP properties are fetched once per call, so every record carries the same
            // DnsDomain.
            IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
            // The Select is deferred: interface properties and INetwork lookups run each time the
            // returned sequence is enumerated, not when this method returns. Exceptions from them
            // therefore surface at enumeration.
            var physicalInterfaceDataRecords = physicalInterfaces.Select(networkInterface =>
            {
                IPInterfaceProperties properties = networkInterface.GetIPProperties();
                // Only the first IPv4 gateway is reported.
                var ipv4gateway = properties.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
                var ipv4 = network.GetIpV4Address(properties.UnicastAddresses);
                var ipv6 = network.GetIpV6Address(properties.UnicastAddresses);

                var addressInformationsWithIpv6Addresses = properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);

                var ipv6LinkLocal = addressInformationsWithIpv6Addresses.FirstOrDefault(a => a.Address.IsIPv6LinkLocal);
                var ipv6Ula = addressInformationsWithIpv6Addresses.FirstOrDefault(a => a.Address.IsIPv6UniqueLocal);

                IPAddress? dnsAddress = properties.DnsAddresses.FirstOrDefault();
                // If the interface lists at least two DNS servers, the second becomes the
                // alternate; any further servers are dropped.
                IPAddress? dnsAddressAlternate = properties.DnsAddresses.Count > 1
                    ? properties.DnsAddresses[1]
                    : null;

                // The source lookup runs only when an address was chosen; a missing address and a
                // null source both yield "NA".
                string ipv4SourceRaw = ipv4 is not null ? network.GetIpV4AddressSource(ipv4) ?? NotAvailable : NotAvailable;
                string ipv6SourceRaw = ipv6 is not null ? network.GetIpV6AddressSource(ipv6) ?? NotAvailable : NotAvailable;
                // Speed is in bits per second, and -1 means unknown. Integer division truncates,
                // so 1,000,000,000 gives "1000 Mbps" and 1,500,000 gives "1 Mbps". Status802 is
                // true only for Wi-Fi (802.11) interfaces.
                return new NetworkInfoInterfaceData
                {
                    ConnectionMode = networkInterface.IsReceiveOnly ? "simplex" : "full - duplex",
                    ConnectionSpeed = networkInterface.Speed != -1
                        ? $"{networkInterface.Speed / 1000000} Mbps"
                        : NotAvailable,
                    ConnectionType = $"{networkInterface.NetworkInterfaceType}",
                    DnsPrimaryAddress = dnsAddress is null ? NotAvailable : $"{dnsAddress}",
                    DnsAlternativeAddress = dnsAddressAlternate is null ? NotAvailable : $"{dnsAddressAlternate}",
                    DnsDomain = ipGlobal.DomainName,
                    Ipv4AddressSource = ipv4SourceRaw,
                    Ipv4Address = ipv4 is null ? NotAvailable : $"{ipv4.Address}",
                    Ipv4Gateway = ipv4gateway is null ? NotAvailable : $"{ipv4gateway}",
                    Ipv4Subnet = ipv4?.IPv4Mask is null ? NotAvailable : $"{ipv4.IPv4Mask}",
                    Ipv4Vlan = NotAvailable,
                    Ipv6AddressSource = ipv6SourceRaw,
                    Ipv6GlobalAddress = ipv6 is null ? NotAvailable : $"{ipv6.Address}",
                    Ipv6LinkLocalAddress = ipv6LinkLocal is null ? NotAvailable : $"{ipv6LinkLocal.Address}",
                    Ipv6ULA = ipv6Ula is null ? NotAvailable : $"{ipv6Ula.Address}",
                    Status802 = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    EapMethod = NotAvailable,
                    NtpServer = NotAvailable
                };
            });
            return physicalInterfaceDataRecords;
        }

        public string GetPrivateIPv4Address()
        {
            try
            {
                var ipAddress = network.GetActivePhysicalInterfaces()?
                    .FirstOrDefault()?
                    .GetIPProperties()?
                    .UnicastAddresses
                    .FirstOrDefault(a => (a.PrefixOrigin == PrefixOrigin.Dhcp || a.PrefixOrigin == PrefixOrigin.Manual) && a.Address.AddressFamily == AddressFamily.InterNetwork);
                return ipAddress is null ? string.Empty : $"{ipAddress.Address}";
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to get system IP address. {@Message}", e.Message);
                }
                return string.Empty;
            }
        }
    }
}
