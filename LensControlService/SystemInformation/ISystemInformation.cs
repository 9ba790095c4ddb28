/*
 * Declares the host queries used by SystemInformationBackgroundService. GetSystemInformation
 * builds the record it publishes, and GetNetworkInterfaceData supplies the interfaces it copies
 * into a network message; the other members return single values.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;

namespace LensControlService.SystemInformation
{
    public interface ISystemInformation
    {
        string GetDisplayVersion();
        string GetInstalledRam();
        string GetMacAddress();
        string GetOSBuild();
        SystemInformationData GetSystemInformation();
        int GetTouchPoints();
        string GetUsableRam();
        IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData();
        string GetPrivateIPv4Address();
    }
}
