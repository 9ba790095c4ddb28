/*
 * Declares where per-interface network details and the private IPv4 address come from;
 * WindowsSystemInformation passes both straight through.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.SystemInformation
{
    public interface INetworkInterfaceDataProvider
    {
        IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData();
        string GetPrivateIPv4Address();
    }
}
