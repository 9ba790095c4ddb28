// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: the errors the hub's answers raise.
namespace Microsoft.Azure.Devices.Client.Exceptions;

/// <summary>A hub or provisioning call failed: a non-success answer, or the transport.</summary>
public class IotHubException : Exception
{
    public IotHubException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>The hub or provisioning service answered 401: the SAS token was not accepted.</summary>
public class UnauthorizedException : IotHubException
{
    public UnauthorizedException(string message)
        : base(message)
    {
    }
}
