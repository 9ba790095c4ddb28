using LensControlService.Utilities;
using LensControlService.LensServiceApi.Messages;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Azure.Devices.Client;

namespace LensControlService.LensMessaging
{
    /// <summary>
    /// Keeps track of a device policy for a device
    /// </summary>
    internal enum DevicePolicyRegistrationStatus
    {
        /// <summary>
        /// Initial state before a registration request has been sent.
        /// </summary>
        Pending,
        WaitingForResponse,
        Failed,
        Registered
    }

    /// <summary>
    /// Interface for messaging between Lens the service, clients and rooms
    /// </summary>
    public interface ILensMessager
    {
        string DeviceId { get; }

        /// <summary>
        /// Raised with a device id and error code when connecting fails.
        /// </summary>
        event Action<string, ErrorCode> FailedToConnect;

        event Action<ConnectionStatus> IotConnectionStateChange;

        /// <summary>
        /// True once registration with Lens has completed.
        /// </summary>
        bool IsLensRegistered { get; }

        /// <summary>
        /// Register agent to receive policy updates
        /// </summary>
        public Task<string> RegisterLoginlessWithLensAsync(string tenantToken, Events.SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Register agent to receive policy updates
        /// </summary>
        public Task<string> RegisterEndUserWithLensAsync(string userJWT, Events.SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Register room agent to receive policy updates
        /// </summary>
        public Task<string> RegisterRoomLoginlessWithLensAsync(string tenantToken, string displayName, string roomType, Events.SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Register agent to receive policy updates
        /// </summary>
        public Task<string> RegisterRoomWithLensAsync(Events.SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Connect to the Iot Hub for sending and receiving information
        /// </summary>
        public Task ConnectIoTAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Disconnect from the Iot Hub
        /// </summary>
        public void DisconnectIoT(bool resetRegistrationWithLens);
    }
    /// <summary>
    /// Raised with the message that could not be sent and the exception that caused the failure.
    /// </summary>
    public delegate void SendingMessageFailedHandler(ILensMessage message, Exception ex);
}
