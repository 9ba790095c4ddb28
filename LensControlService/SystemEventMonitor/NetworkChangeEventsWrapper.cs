/*
 * Turns the runtime's static network-availability notification into two instance events, one for
 * each direction, until the wrapper is disposed.
 */
namespace SystemEventMonitor;


public class NetworkChangeEventsWrapper : INetworkChangeEvents, IDisposable
{
    private bool disposed = false;
    private const string PingAddress = "8.8.8.8";
    
    public event EventHandler InternetAvailable;
    public event EventHandler InternetUnavailable;

    public NetworkChangeEventsWrapper()
    {
        // Starting each event with an empty handler keeps it non-null, so
        // HandleNetworkAvailabilityChanged can invoke it without a null check.
        InternetAvailable = (e,q) => { };
        InternetUnavailable = (e,q) => { };
        // The event is static, so this subscription stays in place until Dispose removes it.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += HandleNetworkAvailabilityChanged;
    }

    public bool IsNetworkAvailable() => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed && disposing)
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= HandleNetworkAvailabilityChanged;
        }
        disposed = true;
    }

    private void HandleNetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // IsAvailable true raises InternetAvailable and false raises InternetUnavailable, with
        // this wrapper as the sender.
        if (e.IsAvailable)
        {
            InternetAvailable(this, EventArgs.Empty);
        }
        else
        {
            InternetUnavailable(this, EventArgs.Empty);
        }
    }
}
