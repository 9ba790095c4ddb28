// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: messages, device authentication and connection status.
namespace Microsoft.Azure.Devices.Client;

/// <summary>
/// A device-to-cloud or cloud-to-device message: its bytes and the properties the hub carries.
/// </summary>
public class Message : IDisposable
{
    private readonly byte[] body;
    private bool disposed;

    public Message(byte[] byteArray)
    {
        body = byteArray ?? throw new ArgumentNullException(nameof(byteArray));
    }

    public string? ContentType { get; set; }

    public string? ContentEncoding { get; set; }

    public string? MessageId { get; set; }

    /// <summary>The hub's lock on a received message, which CompleteAsync releases.</summary>
    public string? LockToken { get; internal set; }

    public byte[] GetBytes()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return body;
    }

    public void Dispose() => disposed = true;
}

/// <summary>How a device client proves who it is to the hub.</summary>
public interface IAuthenticationMethod
{
}

/// <summary>A device id with its symmetric key, from which each request's SAS token is computed.</summary>
public class DeviceAuthenticationWithRegistrySymmetricKey : IAuthenticationMethod
{
    public DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
    {
        DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string DeviceId { get; set; }

    public string Key { get; set; }
}

public enum ConnectionStatus
{
    Disconnected,
    Connected,
    Disconnected_Retrying,
    Disabled,
}

public enum ConnectionStatusChangeReason
{
    Connection_Ok,
    Expired_SAS_Token,
    Device_Disabled,
    Bad_Credential,
    Retry_Expired,
    No_Network,
    Communication_Error,
    Client_Close,
}

public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);
