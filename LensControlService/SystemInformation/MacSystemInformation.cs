/*
 * Collects host details on macOS into a SystemInformationData record, mostly by delegating to
 * IInfoHelper, the key-value database, the version source and the network helpers.
 * GetSystemInformation is the main entry: it builds one HwInfoData snapshot first and reuses it
 * for both the Processor field and the HostHardware summary, while other fields query the helper
 * directly. Several interface members and record fields return fixed values on this platform: an
 * empty string, zero, or a set sentence. Network interface data and the private IPv4 address come
 * from the injected INetworkInterfaceDataProvider. Failures in the MAC, host name and machine name
 * lookups are logged and turned into fallback values rather than thrown.
 */
#nullable enable
using System;
using System.Linq;
using LensControlService.Utilities.Networking;
using System.Net;
using System.Management;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities;
using LensControlService.Events;
using LensControlService.Interfaces.Version;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using LensControlService.Interfaces.Database;

namespace LensControlService.SystemInformation
{
    public class MacSystemInformation : ISystemInformation
    {

        /// <summary>
        /// Fallback returned by GetMachineName when the runtime cannot supply a machine name.
        /// </summary>
        private const string UnknownDevice = "UnknownDevice";

        private readonly ILogger<MacSystemInformation> logger;
        private readonly INetwork network;
        private readonly IKeyValueDatabase database;
        private readonly IInfoHelper infoHelper;
        private readonly IEnvironmentProvider environmentProvider;
        private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;
        private readonly INetworkInterfaceDataProvider networkInterfaceDataProvider;
        private readonly ILensControlServiceVersion version;

        public MacSystemInformation(ILogger<MacSystemInformation> logger, INetwork network, IKeyValueDatabase database,
            IInfoHelper infoHelper, IEnvironmentProvider environmentProvider, IMacOSCoreFoundationInterop macOSCoreFoundationInterop,
            INetworkInterfaceDataProvider networkInterfaceDataProvider, ILensControlServiceVersion version)
        {
            this.logger = logger;
            this.network = network;
            this.database = database;
            this.infoHelper = infoHelper;
            this.environmentProvider = environmentProvider;
            this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;
            this.networkInterfaceDataProvider = networkInterfaceDataProvider;
            this.version = version;
        }

        /// <summary>
        /// Returns an empty string on this platform; GetInstalledRam, GetOSBuild and GetUsableRam
        /// below do the same.
        /// </summary>
        public string GetDisplayVersion()
        {
            return string.Empty;
        }

        public string GetInstalledRam()
        {
            return string.Empty;
        }

        public string GetOSBuild()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns the first usable MAC address among the active physical interfaces, as six
        /// lowercase two-digit hex bytes joined by colons; for example, bytes 00 1A 2B 3C 4D 5E
        /// give "00:1a:2b:3c:4d:5e". It returns an empty string when there are no interfaces, when
        /// none yields an address, or when the interface query itself throws.
        /// </summary>
        public string GetMacAddress()
        {
            try
            {
                IEnumerable<NetworkInterface> physicalInterfaces = network.GetActivePhysicalInterfaces();
                if (!physicalInterfaces.Any()) return string.Empty;

                foreach (NetworkInterface networkInterface in physicalInterfaces)
                {
                    // A failure on one interface is logged and the loop moves on, so one bad
                    // adapter does not hide a later good one.
                    try
                    {
                        PhysicalAddress address = networkInterface.GetPhysicalAddress();
                        if (address is not null && !string.IsNullOrEmpty(address.ToString()))
                        {
                            // Only the first six bytes are formatted. An address shorter than six
                            // bytes throws IndexOutOfRangeException here, which the generic catch
                            // below logs before the next interface is tried.
                            var addr_bytes = address.GetAddressBytes();
                            return $"{addr_bytes[0]:x2}:{addr_bytes[1]:x2}:{addr_bytes[2]:x2}:{addr_bytes[3]:x2}:{addr_bytes[4]:x2}:{addr_bytes[5]:x2}";
                        }
                    }
                    catch (PlatformNotSupportedException ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "Platform not supported for {@NetworkInterfaceName}: {@Message}",
                              networkInterface.Name, ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError(ex, "Error retrieving MAC address for {@NetworkInterfaceName}: {@Message}",
                                networkInterface.Name, ex.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(e, "Failed to get MAC address");
                }
            }
            return string.Empty;
        }

        private string GetAppInstallDate()
        {
            return infoHelper.GetInstallationDate();
        }

        /// <summary>
        /// The hardware snapshot is built once, up front, because both Processor and HostHardware
        /// read from it.
        /// </summary>
        public SystemInformationData GetSystemInformation()
        {
            var hwInfoData = GetHardwareInfoData(infoHelper);
            // Version and HardwareRevision both take the helper's hardware revision, and
            // ApplicationId comes from the stored "DeviceId" entry. TimeZoneUtcOffset uses the
            // zone's base offset, which ignores daylight saving, so a zone at UTC-8 reports
            // "-08:00:00" all year.
            return new SystemInformationData
            {
                DeviceName = GetHostName(),
                SystemName = GetMachineName(),
                InstalledOn = GetAppInstallDate(),
                ProductId = infoHelper.GetProductId(),
                Edition = string.Empty,
                UsableRam = string.Empty,
                SystemType = string.Empty,
                InstalledRam = infoHelper.GetTotalMemoryMb().ToString(),
                Processor = hwInfoData.CpuClass,
                ProcessorType = string.Empty,
                OsBuild = string.Empty,
                Version = infoHelper.GetHardwareRevision(),
                BiosSerialNumber = string.Empty,
                ApplicationId = database.Read("DeviceId"),
                SystemManufacturer = hwInfoData.Manufacturer,
                SystemModel = infoHelper.GetSystemModel(),
                TimeZoneUtcOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString(),
                MacAddress = GetMacAddress(),
                SoftwareVersion = version.Version,
                SoftwareBuild = version.Build,
                BaseBoardManufacturer = string.Empty,
                BaseBoardProduct = string.Empty,
                PenAndTouch = "No pen or touch input is available for this display",
                HostHardware = GetHostHardware(hwInfoData),
                HardwareRevision = infoHelper.GetHardwareRevision()
            };
        }

        /// <summary>
        /// No touch input is reported, which matches the fixed PenAndTouch text in
        /// GetSystemInformation.
        /// </summary>
        public int GetTouchPoints()
        {
            return 0;
        }

        public string GetUsableRam()
        {
            return string.Empty;
        }

        /// <summary>
        /// Produces one line of "KEY: value" pairs joined by ", ", such as "MANUFACTURER: X,
        /// ARCHITECTURE: arm64, MEMORY_MB: 16384, ...". A null value in the snapshot shows as
        /// nothing after its colon.
        /// </summary>
        public string GetHostHardware(HwInfoData osInfoData)
        {
            var data = new Dictionary<string, string>
            {
                { "MANUFACTURER", osInfoData.Manufacturer },
                { "ARCHITECTURE", osInfoData.Architecture },
                { "MEMORY_MB", osInfoData.TotalMemoryMb },
                { "CPU_COUNT", osInfoData.CpuCount },
                { "CPU_SPEED_GHZ", osInfoData.CpuSpeedGhz },
                { "CPU_CLASS", osInfoData.CpuClass }
            };

            return string.Join(", ", data.Select(kv => kv.Key + ": " + kv.Value));
        }

        /// <summary>
        /// CpuSpeedGhz holds the per-core speed multiplied by the core count, so 8 cores at 3.2 GHz
        /// give 25.6. When the product is zero, for instance because the helper reports a speed of
        /// 0, the text "Dynamic" is stored instead.
        /// </summary>
        private HwInfoData GetHardwareInfoData(IInfoHelper infoHelper)
        {
            var cpuCount = infoHelper.GetCPUCount();
            var cpuSpeed = infoHelper.GetCPUSpeedGHz();
            var totalSpeed = cpuCount * cpuSpeed;

            string totalSpeedStatement = totalSpeed == 0d ? "Dynamic" : totalSpeed.ToString();

            return new HwInfoData
            {
                Manufacturer = infoHelper.GetHostManufacturer(),
                Architecture = infoHelper.GetOSArchitecture(),
                TotalMemoryMb = infoHelper.GetTotalMemoryMb().ToString(),
                CpuCount = cpuCount.ToString(),
                CpuSpeedGhz = totalSpeedStatement,
                CpuClass = infoHelper.GetCPUClass()
            };
        }

        /// <summary>
        /// Both network queries are passed straight through to the injected provider.
        /// </summary>
        public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
        {
            return networkInterfaceDataProvider.GetNetworkInterfaceData();
        }

        public string GetPrivateIPv4Address()
        {
            return networkInterfaceDataProvider.GetPrivateIPv4Address();
        }

        /// <summary>
        /// Resolves the machine name through DNS to get a fully qualified host name. If resolution
        /// fails with a SocketException, the plain machine name is returned; other exceptions from
        /// the lookup propagate to the caller.
        /// </summary>
        private string GetHostName()
        {
            var hostname = GetMachineName();
            try
            {
                var dnsName = Dns.GetHostEntry(hostname).HostName;
                return dnsName;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "DeviceName DNS resolution failed for " + hostname);
                return hostname;
            }
        }

        /// <summary>
        /// Environment.MachineName throws InvalidOperationException when the name cannot be read;
        /// that case is logged and mapped to "UnknownDevice".
        /// </summary>
        private string GetMachineName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (InvalidOperationException ex)
            {
                if (logger.IsEnabled(LogLevel.Error)) logger.LogError(ex, "Unable to determine machine name");
                return UnknownDevice;
            }
        }
    }
}
