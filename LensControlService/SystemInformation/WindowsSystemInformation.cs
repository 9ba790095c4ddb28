/*
 * Builds the Windows host description for ISystemInformation callers. It combines the injected
 * info helper, the key-value database, the version provider, registry reads under the Windows NT
 * CurrentVersion key, the user32 GetSystemMetrics call, DNS and the network interface lookup.
 * GetSystemInformation assembles the result: it calls the other getters and formats their values
 * into one SystemInformationData record. The MAC, registry and touch getters catch their own
 * failures, log a warning and return an empty string or -1. GetSystemInformation itself has no
 * catch, so a failing install-date parse or a non-socket DNS error reaches the caller.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LensControlService.SystemInformation
{
    public class WindowsSystemInformation : ISystemInformation
    {

        /// <summary>
        /// Metric index that GetTouchPoints passes to GetSystemMetrics; the call's result is taken
        /// as the maximum touch-point count.
        /// </summary>
        private const int MaxTouchesIndex = 95;
        /// <summary>
        /// Returned by GetMachineName when Environment.MachineName throws
        /// InvalidOperationException; GetHostName then passes it to DNS like any other name.
        /// </summary>
        private const string UnknownDevice = "UnknownDevice";
        private readonly ILogger<WindowsSystemInformation> logger;
        private readonly INetwork network;
        private readonly IKeyValueDatabase database;
        private readonly IInfoHelper infoHelper;
        private readonly INetworkInterfaceDataProvider networkInterfaceDataProvider;
        private readonly ILensControlServiceVersion version;

        public WindowsSystemInformation(ILogger<WindowsSystemInformation> logger, INetwork network,
            IKeyValueDatabase database, IInfoHelper infoHelper, 
            INetworkInterfaceDataProvider networkInterfaceDataProvider, ILensControlServiceVersion version)
        {
            this.logger = logger;
            this.network = network;
            this.database = database;
            this.infoHelper = infoHelper;
            this.networkInterfaceDataProvider = networkInterfaceDataProvider;
            this.version = version;
        }

        /// <summary>
        /// Binds the user32 export directly, so on a system without user32.dll the call throws when
        /// it is first made, and GetTouchPoints catches that.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        public static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Retrieves and builds up a system information event containing the following fields.
        /// ComputerName, InstalledOn, ProductId, Edition, SystemType, InstalledRam, UsableRam, Processor,
        /// ProcessorType, OsBuild, Version, BiosSerialNumber, HardwareId, ApplicationId, MacAddress, 
        /// SoftwareVersion, SoftwareBuild, PenAndTouch
        /// </summary>
        /// <returns>A populated System Information Data object</returns>
        public SystemInformationData GetSystemInformation()
        {
            // Usable RAM and processor type are read once and each fills two fields, so the paired
            // fields always agree.
            var usableRam = GetUsableRam();
            var processorType = infoHelper.GetCPUType();
            var maxTouchPoints = GetTouchPoints();

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Gathering system information...");
            }

            var systemInfoEvent = new SystemInformationData
            {
                DeviceName = GetHostName(),
                SystemName = GetMachineName()
            };
            // ToDateTime parses the helper's WMI datetime string into local time, and a malformed
            // string throws with nothing here to catch it. The UTC value is then formatted with
            // the current culture's default pattern.
            var installDate = ManagementDateTimeConverter.ToDateTime(infoHelper.GetInstallationDate());
            installDate = installDate.ToUniversalTime();
            systemInfoEvent.InstalledOn = installDate.ToString();
            systemInfoEvent.ProductId = infoHelper.GetProductId();
            systemInfoEvent.Edition = infoHelper.GetEdition();
            systemInfoEvent.UsableRam = usableRam;
            // Example: architecture "64-bit" with processor type "64" gives "64-bit operating
            // system, x64-based processor"; a blank processor type leaves just "64-bit operating
            // system".
            systemInfoEvent.SystemType = $"{infoHelper.GetOSArchitecture()} operating system" +
                (string.IsNullOrWhiteSpace(processorType) ? $"" : $", x{processorType}-based processor");
            // Example: installed "16 GB" and usable "15.8 GB" give "16 GB (15.8 GB usable)".
            systemInfoEvent.InstalledRam = $"{GetInstalledRam()} ({usableRam} usable)";
            systemInfoEvent.Processor = infoHelper.GetCPUClass();
            systemInfoEvent.ProcessorType = processorType;
            systemInfoEvent.OsBuild = GetOSBuild();
            systemInfoEvent.Version = GetDisplayVersion();
            systemInfoEvent.BiosSerialNumber = infoHelper.GetBiosSerialNumber();
            // ApplicationId is whatever the key-value database holds under DeviceId.
            systemInfoEvent.ApplicationId = database.Read("DeviceId");
            systemInfoEvent.SystemManufacturer = infoHelper.GetHostManufacturer();
            systemInfoEvent.SystemModel = infoHelper.GetSystemModel();
            // BaseUtcOffset does not change with daylight saving, so the same offset is reported
            // all year, formatted as a TimeSpan such as "-08:00:00".
            systemInfoEvent.TimeZoneUtcOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString();
            systemInfoEvent.MacAddress = GetMacAddress();
            systemInfoEvent.SoftwareVersion = version.Version;
            systemInfoEvent.SoftwareBuild = version.Build;
            systemInfoEvent.BaseBoardManufacturer = infoHelper.GetBaseBoardManufacturer();
            systemInfoEvent.BaseBoardProduct = infoHelper.GetBaseBoardProduct();
            // GetTouchPoints returns 0 for no touch and -1 on failure; both produce the no-touch
            // text, so only a positive count is reported as touch support.
            systemInfoEvent.PenAndTouch = maxTouchPoints > 0 ?
                $"Touch support with {maxTouchPoints} touch points" :
                "No pen or touch input is available for this display";
            systemInfoEvent.HostHardware = GetHostHardware();
            systemInfoEvent.HardwareRevision = infoHelper.GetHardwareRevision();
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("System information gathered successfully.");
            }

            return systemInfoEvent;
        }

        /// <summary>
        /// Gets the MAC address for the system.
        /// </summary>
        /// <returns>A mac address.</returns>
        public string GetMacAddress()
        {
            try
            {
                var networkInterfaces = network.GetActivePhysicalInterfaces();
                if (!networkInterfaces.Any())
                {
                    return string.Empty;
                }
                // Takes the first interface, in the order the network helper returns them, that
                // has at least one DHCP server and a 6-byte physical address. Statically addressed
                // interfaces and addresses of other lengths are skipped.
                foreach (var ni in networkInterfaces)
                {
                    if (ni.GetIPProperties().DhcpServerAddresses.Any())
                    {
                        var addrBytes = ni.GetPhysicalAddress().GetAddressBytes();
                        if (addrBytes.Length == 6)
                        {
                            // Formats the bytes as lowercase two-digit hex joined by colons; for
                            // example, bytes 0x00 0x1A 0x2B 0x3C 0x4D 0x5E give
                            // "00:1a:2b:3c:4d:5e".
                            var mac = $"{addrBytes[0]:x2}:{addrBytes[1]:x2}:" +
                                $"{addrBytes[2]:x2}:{addrBytes[3]:x2}:{addrBytes[4]:x2}:{addrBytes[5]:x2}";
                            return mac;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(ex, "Failed to get MAC address");
                }
            }
            // Reached when no interface qualifies or an exception was logged; callers get an empty
            // string, not null.
            return string.Empty;
        }

        public string GetUsableRam()
        {
            return infoHelper.GetUsableRamGb();
        }

        public string GetInstalledRam()
        {
            return infoHelper.GetInstalledRamGb();
        }

        public string GetDisplayVersion()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    var versionKey = key.GetValue("DisplayVersion")?.ToString();
                    if (string.IsNullOrWhiteSpace(versionKey))
                    {
                        versionKey = key.GetValue("ReleaseId")?.ToString();
                    }

                    // ReleaseId is consulted only when DisplayVersion is missing or blank. The
                    // result is empty when both are blank, and a missing key also ends in the
                    // empty return below.
                    return string.IsNullOrWhiteSpace(versionKey) ? $"" : $"{versionKey}";
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(ex, "Failed to get Windows version");
                }
            }
            return string.Empty;
        }

        public string GetOSBuild()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var ubrValue = key?.GetValue("UBR")?.ToString();
                var osVersion = Environment.OSVersion;
                var build = osVersion.Version.Build;
                // The build number comes from Environment.OSVersion and the revision from the
                // registry. Example: build 19045 with UBR 3803 gives "19045.3803"; when the key or
                // the UBR value is missing, only "19045" is returned.
                return build + (string.IsNullOrWhiteSpace(ubrValue) ? $"" : $".{ubrValue}");
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(ex, "Failed to get Windows build number");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the maximum number of local touch points supported by the computer's display or digitizer hardware.
        /// </summary>
        /// <returns>The maximum number of local touch points supported, or -1 if it could not be determined.</returns>
        public int GetTouchPoints()
        {
            try
            {
                // The count is returned unchanged, so 0 from GetSystemMetrics means no touch
                // support, while -1 below marks a failed call.
                var result = GetSystemMetrics(MaxTouchesIndex);
                return result;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(ex, "Failed to get touch points");
                }
            }
            return -1;
        }

        /// <summary>
        /// Retrieves a string containing the host device hardware information.
        /// </summary>
        /// <returns>A comma-delimited string containing the following key-value pairs of the host hardware:
        /// MANUFACTURER, ARCHITECTURE, MEMORY_MB, CPU_COUNT, CPU_SPEED_GHZ, CPU_CLASS </returns>
        public string GetHostHardware()
        {
            var cpuCount = infoHelper.GetCPUCount();
            var cpuSpeed = infoHelper.GetCPUSpeedGHz();
            // CPU_SPEED_GHZ is the product of CPU count and per-CPU speed, not a single clock: 8
            // CPUs at 2.5 GHz give 20.
            double totalSpeed = cpuCount * cpuSpeed;
            var hostHardware = new Dictionary<string, string>
            {
                { "MANUFACTURER", infoHelper.GetHostManufacturer() },
                { "ARCHITECTURE", infoHelper.GetOSArchitecture() },
                { "MEMORY_MB", infoHelper.GetTotalMemoryMb().ToString() },
                { "CPU_COUNT", cpuCount.ToString() },
                { "CPU_SPEED_GHZ", totalSpeed.ToString() },
                { "CPU_CLASS", infoHelper.GetCPUClass() },
            };
            // Each pair becomes "KEY: value", joined by ", ", for example "CPU_COUNT: 8,
            // CPU_SPEED_GHZ: 20"; the numbers are formatted with the current culture.
            return string.Join(", ", hostHardware.Select(kv => kv.Key + ": " + kv.Value));
        }

        public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
        {
            return networkInterfaceDataProvider.GetNetworkInterfaceData();
        }

        public string GetPrivateIPv4Address()
        {
            return networkInterfaceDataProvider.GetPrivateIPv4Address();
        }

        private string GetHostName()
        {
            var machineName = GetMachineName();
            try
            {
                // Resolves the machine name through DNS and reports the host name the resolver
                // returns, which can be fully qualified.
                return Dns.GetHostEntry(machineName).HostName;
            }
            catch (SocketException e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "HostName DNS resolution failed for {MachineName}", machineName);
                }

                // A DNS socket failure falls back to the bare machine name, so DeviceName still
                // gets a value.
                return machineName;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Unexpected error occurred while resolving HostName for MachineName: {MachineName}", machineName);
                }

                // Any other failure is logged and rethrown, so it propagates out of
                // GetSystemInformation.
                throw;
            }
        }

        private string GetMachineName()
        {
            try
            {
                // Environment.MachineName throws InvalidOperationException when the name cannot be
                // read; that case yields UnknownDevice, and other exceptions propagate.
                return Environment.MachineName;
            }
            catch (InvalidOperationException e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Unable to determine machine name");
                }
                return UnknownDevice;
            }
        }
    }
}
