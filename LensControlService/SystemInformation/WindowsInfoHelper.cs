/*
 * Reads Windows hardware and OS details through WMI queries of the form "select <property> from
 * <class>". Nearly every getter goes through GetMoStringValue, which returns the first instance's
 * non-null value as text, or null when no instance has it or the query throws. Each getter then
 * applies its own fallback: "unknown", an empty string or "0". Installed RAM instead goes through
 * SumMoValues, which adds a property over every instance. Neither helper lets an exception escape;
 * both log a warning instead.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System.Management;

namespace LensControlService.SystemInformation
{
    public class WindowsInfoHelper : IInfoHelper
    {
        private readonly ILogger<WindowsInfoHelper> logger;

        // Win32_Class
        private const string BaseBoardClass = "Win32_BaseBoard";
        private const string BiosClass = "Win32_BIOS";
        private const string ComputerSystemClass = "Win32_ComputerSystem";
        private const string ComputerSystemProduct = "Win32_ComputerSystemProduct";
        private const string OperatingSystemClass = "Win32_OperatingSystem";
        private const string PhysicalMemoryClass = "Win32_PhysicalMemory";
        private const string ProcessorClass = "Win32_Processor";

        // Win32_Property
        private const string AddressWidth = "AddressWidth";
        private const string Capacity = "Capacity";
        private const string Caption = "Caption";
        private const string InstallDate = "InstallDate";
        private const string Manufacturer = "Manufacturer";
        private const string MaxClockSpeed = "MaxClockSpeed";
        private const string Model = "Model";
        private const string Name = "Name";
        private const string OSArchitecture = "OSArchitecture";
        private const string Product = "Product";
        private const string SerialNumber = "SerialNumber";
        private const string TotalPhysicalMemory = "TotalPhysicalMemory";
        private const string TotalVisibleMemorySize = "TotalVisibleMemorySize";
        private const string UUID = "UUID";
        private const string Version = "Version";

        /// <summary>
        /// Fallback for values shown to users (revision, manufacturer, CPU class), where an empty
        /// string would be ambiguous.
        /// </summary>
        private const string UNKNOWN = "unknown";
        private const string ZERO = "0";

        public WindowsInfoHelper(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<WindowsInfoHelper>();
        }

        public string GetInformationUUID()
        {
            return GetMoStringValue(ComputerSystemProduct, UUID) ?? string.Empty;
        }

        public string GetOSArchitecture()
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        }

        public string GetHardwareRevision()
        {
            return GetMoStringValue(OperatingSystemClass, Version) ?? UNKNOWN;
        }

        public string GetHostManufacturer()
        {
            return GetMoStringValue(ComputerSystemClass, Manufacturer) ?? UNKNOWN;
        }

        public int GetTotalMemoryMb()
        {
            // TotalPhysicalMemory is in bytes, e.g. 17179869184 / 1048576 gives 16384 MiB.
            // Convert.ToInt32 rounds to the nearest integer rather than truncating.
            return Convert.ToInt32(Convert.ToDouble(GetMoStringValue(ComputerSystemClass, TotalPhysicalMemory) ?? ZERO) / 1048576);
        }

        public string GetInstalledRamGb()
        {
            // The Capacity of every memory module is added up, so this is the total installed RAM.
            return Units.BytesToHumanReadableGibibytes(SumMoValues(PhysicalMemoryClass, Capacity));
        }

        /// <summary>
        /// Returns 0 when no instance has the property. If the query fails partway through, the
        /// total gathered so far is returned after the warning is logged.
        /// </summary>
        private double SumMoValues(string moClass, string value)
        {
            double total = 0;
            try
            {
                using var search = new ManagementObjectSearcher("select " + value + " from " + moClass);
                foreach (var mo in search.Get())
                {
                    if (mo[value] != null)
                    {
                        total += Convert.ToDouble(mo[value]);
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(e, "Failed to get " + value + " from " + moClass);
                }
            }
            return total;
        }

        public string GetUsableRamGb()
        {
            // TotalVisibleMemorySize is reported in kibibytes, hence the kibibyte conversion. That
            // is memory the OS can use, so it can be below the installed total.
            return Units.KibibytesToHumanReadableGibibytes(Convert.ToDouble(GetMoStringValue(OperatingSystemClass, TotalVisibleMemorySize) ?? ZERO));
        }

        public string GetCPUType()
        {
            // AddressWidth is the processor's bit width, e.g. "64", taken from the first processor
            // instance.
            return GetMoStringValue(ProcessorClass, AddressWidth) ?? string.Empty;
        }

        public int GetCPUCount()
        {
            // Counts logical processors available to this process, not physical cores.
            return Environment.ProcessorCount;
        }

        public string GetCPUClass()
        {
            return GetMoStringValue(ProcessorClass, Name) ?? UNKNOWN;
        }

        public double GetCPUSpeedGHz()
        {
            // MaxClockSpeed is in MHz; e.g. 2592 / 1000 = 2.592, rounded to one decimal gives 2.6.
            return Math.Round(Convert.ToInt32(GetMoStringValue(ProcessorClass, MaxClockSpeed) ?? ZERO) / 1000d, 1);
        }

        public string GetInstallationDate()
        {
            // Returned as the raw text WMI gives, not converted to a DateTime.
            return GetMoStringValue(OperatingSystemClass, InstallDate) ?? string.Empty;
        }

        public string GetProductId()
        {
            return GetMoStringValue(OperatingSystemClass, SerialNumber) ?? string.Empty;
        }

        public string GetEdition()
        {
            return GetMoStringValue(OperatingSystemClass, Caption) ?? string.Empty;
        }

        public string GetBiosSerialNumber()
        {
            return GetMoStringValue(BiosClass, SerialNumber) ?? string.Empty;
        }

        public string GetSystemModel()
        {
            return GetMoStringValue(ComputerSystemClass, Model) ?? string.Empty;
        }

        public string GetBaseBoardManufacturer()
        {
            return GetMoStringValue(BaseBoardClass, Manufacturer) ?? string.Empty;
        }

        public string GetBaseBoardProduct()
        {
            return GetMoStringValue(BaseBoardClass, Product) ?? string.Empty;
        }

        /// <summary>
        /// Only the first instance with a non-null value counts, so on machines with several
        /// processors or boards the others are ignored. Returning null rather than empty lets each
        /// caller pick its own fallback.
        /// </summary>
        protected virtual string? GetMoStringValue(string moClass, string value)
        {
            try
            {
                using var search = new ManagementObjectSearcher("select " + value + " from " + moClass);
                foreach (var mo in search.Get())
                {
                    if (mo[value] != null)
                    {
                        return mo[value]?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(e, "Failed to get " + value + " from " + moClass);
                }
            }
            return null;
        }
    }
}
