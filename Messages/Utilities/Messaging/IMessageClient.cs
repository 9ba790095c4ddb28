namespace LensControlService.Utilities.Messaging;

/// <summary>
/// One end of a connection that carries messages of type T.
/// </summary>
public interface IMessageClient<T> where T : IMessage
{
    bool IsConnected { get; }
    bool ReconnectAutomatically { get; set; }

    event MessageClientEventHandler? Connected;
    event MessageClientEventHandler? Disconnected;

    IMessageHandlerRegistration RegisterMessageHandler<TIn>(Action<TIn> handler) where TIn : T;
    bool UnregisterMessageHandler(IMessageHandlerRegistration registration);

    void Start();
    void Stop();

    /// <summary>
    /// Sends encrypted once a peer key is imported, except a client's registration.
    /// </summary>
    void Send<TOut>(TOut message, bool registerClient = false) where TOut : T;

    void ImportOutgoingPublicKeyForClient(string publicKey);
    void ClearPublicKeyForClient();
}
