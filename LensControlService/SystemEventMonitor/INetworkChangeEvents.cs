/*
 * Contract for network availability: change events plus a query of the current state.
 */
namespace SystemEventMonitor;

public interface INetworkChangeEvents
{
    event EventHandler InternetAvailable;
    event EventHandler InternetUnavailable;

    bool IsNetworkAvailable();
}
