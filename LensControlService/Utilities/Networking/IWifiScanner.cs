namespace LensControlService.Utilities.Networking;

/// <summary>
/// Registered with the device services; nothing in the service calls it yet.
/// </summary>
public interface IWifiScanner
{
}

public class WifiScanner : IWifiScanner
{
}
