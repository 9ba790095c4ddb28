namespace LensControlService.Utilities.Messaging;

/// <summary>
/// A message between the service and its clients; Type names it on the wire.
/// </summary>
public interface IMessage
{
    string Type { get; }
}

/// <summary>
/// Returned by RegisterMessageHandler, to unregister that handler.
/// </summary>
public interface IMessageHandlerRegistration
{
}

public delegate void MessageClientEventHandler();
