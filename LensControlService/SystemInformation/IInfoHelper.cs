/*
 * Declares raw hardware and operating-system queries. WindowsSystemInformation combines their
 * results into its system-information record and its host hardware summary string.
 */
namespace LensControlService.SystemInformation
{
    public interface IInfoHelper
    {
        string GetInformationUUID();
        string GetOSArchitecture();
        string GetHardwareRevision();
        string GetHostManufacturer();
        int GetTotalMemoryMb();
        string GetInstalledRamGb();
        string GetUsableRamGb();
        string GetCPUType();
        int GetCPUCount();
        string GetCPUClass();
        double GetCPUSpeedGHz();
        /// <summary>
        /// WindowsSystemInformation parses this value with ManagementDateTimeConverter.ToDateTime,
        /// so it must be a WMI datetime string; other text makes that parse throw.
        /// </summary>
        string GetInstallationDate();
        string GetProductId();
        string GetEdition();
        string GetBiosSerialNumber();
        string GetSystemModel();
        string GetBaseBoardManufacturer();
        string GetBaseBoardProduct();
    }
}
