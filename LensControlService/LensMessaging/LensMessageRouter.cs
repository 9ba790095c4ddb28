using System;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging
{
  /// <summary>
  /// Handles the routing of incoming cloud to device messages to known message handlers.
  /// </summary>
  internal class LensMessageRouter
  {
    private readonly ILogger<LensMessageRouter> logger;

    private readonly Dictionary<string, Func<byte[], CancellationToken, Task>> handlers = new();

    public LensMessageRouter(ILogger<LensMessageRouter> logger)
    {
      this.logger = logger;
    }

    /// <summary>
    /// Registers a message handler for a specific lens cloud message.
    /// </summary>
    /// <param name="messageName">Specific name of the cloud message.</param>
    /// <param name="handler">Message handler that will handle the cloud message.</param>
    /// <typeparam name="T">Message type that the handler is able to handle.</typeparam>
    public void RegisterHandler<T>(string messageName, Func<T, CancellationToken, Task> handler)
    {
      // A later registration for the same message name replaces the earlier handler.
      if (handlers.ContainsKey(messageName))
      {
        handlers.Remove(messageName);
      }

      // Deserialization errors and handler exceptions are both caught and logged here, so a
      // failing handler never propagates out of Route.
      handlers.Add(messageName, async (messageBytes, cancellation) =>
      {
        try
        {
          var message = DeserializeMessageBytes<T>(messageBytes);
          await handler(message, cancellation);
        }
        catch (Exception e)
        {
          if (logger.IsEnabled(LogLevel.Warning))
          {
            logger.LogWarning(e, "Cannot deserialize Lens Cloud {MessageName} message into ({TypeName})", messageName, typeof(T).Name);
          }
        }
      });
    }

    /// <summary>
    /// Routes an incoming message to the correct message handler.
    /// </summary>
    /// <param name="message">Incoming cloud to device message.</param>
    /// <param name="cancellation">Cancellation token to cancel the message handling.</param>
    public async Task Route(Message? message, CancellationToken cancellation)
    {
      if (message == null)
      {
        return;
      }

      var messageBytes = message.GetBytes();

      if (logger.IsEnabled(LogLevel.Trace))
      {
        var messageContent = Encoding.UTF8.GetString(messageBytes);
        logger.LogTrace("Received message from Lens: {MessageContent}", messageContent);
      }

      // The bytes are deserialized twice: first only as the header to read Name, and then again as
      // the handler's own type.
      var header = JsonSerializer.Deserialize<IncomingLensMessage>(messageBytes, DefaultJsonOptions.DeserializeFromLens);

      // The object is nullable, but VS gives warning "Expression is always false", when checking explicit to null.
      if (header == null || string.IsNullOrWhiteSpace(header.Name))
      {
        if (logger.IsEnabled(LogLevel.Warning))
        {
          logger.LogWarning("Received Lens message with empty name: {@Header}", header);
        }
        return;
      }

      if (!handlers.ContainsKey(header.Name))
      {
        if (logger.IsEnabled(LogLevel.Warning))
        {
          logger.LogWarning("No message handler registered for {MessageName}", header.Name);
        }
        return;
      }

      await handlers[header.Name](messageBytes, cancellation);
    }

    private T DeserializeMessageBytes<T>(byte[] messageBytes)
    {
      // If deserialization returns null a exception will be throw that is handled in the handler
      return JsonSerializer.Deserialize<T>(messageBytes, DefaultJsonOptions.DeserializeFromLens)
             ?? throw new Exception("Deserialization returned null");
    }
  }
}
