/*
 * Runs a loopback TCP server on a port the system picks, and saves that port in the key-value
 * database for clients to find. Each accepted socket becomes a ClientConnection held in
 * connections. Its handlers turn client messages into bus events, answer registration and
 * device-list requests, and remove the connection on disconnect. In the other direction, bus
 * events whose types are JSON messages go to each connection whose subscriptions name the message
 * type. Events published on behalf of clients are marked in publishedForClients, so the per-type
 * bus handlers skip them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using LensControlService.Devices;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Events.CallControl;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Encryption;
using LensControlService.Interfaces.Version;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensServiceApi.SocketServer;

/// <summary>
/// The service's client API: JSON messages over a socket on the loopback address, at a free port
/// that is saved under "SocketPortNumber" for the clients. A client registers with RegisterClient
/// and names the message types it wants; the bus events among those are sent to it, and the bus
/// events it sends are published on the bus.
/// </summary>
public class SocketServerBackgroundService : EventHandlingBackgroundService
{
    private const string SocketPortNumberKey = "SocketPortNumber";

    private readonly IKeyValueDatabase database;
    private readonly IServiceProvider serviceProvider;
    private readonly ILensControlServiceVersion version;
    private readonly string productName;
    /// <summary>
    /// Built once in the constructor. Both ForEachEventMessageType loops walk this list, so a type
    /// outside it is neither forwarded to clients nor accepted from them as a generic event.
    /// </summary>
    private readonly List<Type> eventMessageTypes;
    /// <summary>
    /// Keyed by the socket client so that Unregister can remove an entry by connection.Client. An
    /// entry lives from Accept until the client disconnects.
    /// </summary>
    private readonly ConcurrentDictionary<JsonSocketClient, ClientConnection> connections = new();

    /// <summary>
    /// Events that this service published for its clients, so they are not sent back to them.
    /// </summary>
    private readonly ConditionalWeakTable<IEvent, object> publishedForClients = new();
    private TcpListener? listener;

    public SocketServerBackgroundService(
        ILogger<SocketServerBackgroundService> logger,
        IBus eventBus,
        IKeyValueDatabase database,
        ILensControlServiceVersion version,
        IServiceProvider serviceProvider)
        : base(logger, nameof(SocketServerBackgroundService), eventBus, ShutdownTimeouts.SocketServerBackgroundService)
    {
        this.database = database;
        this.version = version;
        this.serviceProvider = serviceProvider;
        productName = GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

        // The messages that are bus events too, as the client's parser finds them.
        eventMessageTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly =>
            {
                // GetTypes can throw for an assembly whose types don't all load. That assembly
                // then contributes no types at all, not only the failing ones.
                try
                {
                    return assembly.GetTypes();
                }
                catch
                {
                    return Array.Empty<Type>();
                }
            })
            .Where(type => type.IsSubclassOf(typeof(JsonMessage)) && typeof(IEvent).IsAssignableFrom(type) && !type.IsAbstract)
            .ToList();
        // One bus handler per event message type, subscribed at construction. While no client has
        // registered, these handlers send nothing.
        ForEachEventMessageType(nameof(SendToSubscribedClients));
        // These messages are built here rather than received from a client, so they carry no mark
        // and go to every client subscribed to their type.
        subscription.RegisterBlocking<RegisteredSoftphonesChanged>(changed => SendToSubscribers(new SoftphonesRegistered { Softphones = changed.Softphones }));
        subscription.RegisterBlocking<SoftphoneStatusChangeApplied>(applied => SendToSubscribers(new SoftphoneControl { Id = applied.Softphone.Id, Enabled = applied.Softphone.Enabled }));
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Port 0 lets the system choose a free port. The real number is known only after Start,
        // read from LocalEndpoint.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        database.Save(SocketPortNumberKey, port.ToString());
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Listening for clients on port {Port}", port);

        // The accept loop is handed to tasksTracker instead of being awaited, so initialization
        // returns at once.
        tasksTracker.Add(AcceptClientsAsync(listener, gracefulShutdownToken));
        return Task.CompletedTask;
    }

    protected override Task ShutdownAsync(CancellationToken gracefulShutdownToken)
    {
        // Stopping the listener ends pending accepts, and disposing each client drops its socket.
        // The accept loop itself exits only once the shutdown token is cancelled.
        listener?.Stop();
        foreach (var client in connections.Keys)
            client.Dispose();
        return Task.CompletedTask;
    }

    private async Task AcceptClientsAsync(TcpListener tcpListener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Cancelling the token ends the loop. Any other failure is logged and the loop keeps
            // accepting.
            try
            {
                Accept(await tcpListener.AcceptTcpClientAsync(cancellationToken));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(exception, "Accepting a client failed");
            }
        }
    }

    private void Accept(TcpClient tcpClient)
    {
        var client = new JsonSocketClient(
            serviceProvider.GetRequiredService<ILogger<JsonSocketClient>>(),
            tcpClient,
            serviceProvider.GetRequiredService<IEncryptionService>());
        var connection = new ClientConnection(client, logger);
        // Added before any handler is attached, with empty subscriptions, so it receives no bus
        // event until it registers.
        connections[client] = connection;

        client.RegisterMessageHandler<RegisterClient>(registration => Register(connection, registration));
        client.RegisterMessageHandler<GetDeviceList>(_ => SendDeviceList(connection));
        // Binds PublishFromClient once per event message type, with this client as the argument.
        ForEachEventMessageType(nameof(PublishFromClient), client);
        PublishCallMessagesFromClient(client);
        client.Disconnected += () => Unregister(connection);
        // Start comes last, after every handler and the Disconnected hook are attached.
        client.Start();
    }

    private void Register(ClientConnection connection, RegisterClient registration)
    {
        connection.Name = registration.Name;
        // Each RegisterClient replaces the name and the whole subscription set. ToHashSet drops
        // duplicates, so ["A", "A", "B"] becomes {A, B}.
        connection.Subscriptions = registration.Subscriptions.ToHashSet();
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Client {Name} registered for {Subscriptions}", registration.Name, string.Join(", ", registration.Subscriptions));

        var registered = new ClientRegistered { Name = registration.Name, ServiceProductName = productName, ServiceVersion = version.Version };
        // The reply goes straight to this connection. The published copy is marked, so if
        // ClientRegistered is an event message type, the bus handler won't forward it to clients
        // as well.
        connection.Send(registered);
        PublishForClient(registered);
    }

    /// <summary>
    /// Answers only the client that asked, from the devices repository.
    /// </summary>
    private void SendDeviceList(ClientConnection connection)
    {
        var repository = serviceProvider.GetRequiredService<IDevicesRepository>();
        // Blocks the client's handler until the repository answers, with no way to cancel the
        // wait.
        connection.Send(new DeviceList { DevicesProperties = repository.GetAllDevicesPropertiesAsync(CancellationToken.None).GetAwaiter().GetResult() });
    }

    private void Unregister(ClientConnection connection)
    {
        // Removed first, so no further bus event reaches this connection. A client that never
        // registered has a null Name and publishes no ClientUnregistered.
        connections.TryRemove(connection.Client, out _);
        if (connection.Name == null)
            return;

        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Client {Name} disconnected", connection.Name);
        PublishForClient(new ClientUnregistered { Name = connection.Name });
    }

    private void PublishForClient(IEvent outgoingEvent)
    {
        // The mark is set before Publish, so it is already present when any handler checks this
        // event. The table holds events weakly, so a mark goes away once its event is collected.
        publishedForClients.AddOrUpdate(outgoingEvent, this);
        subscription.Publish(outgoingEvent);
    }

    private void PublishFromClient<T>(JsonSocketClient client) where T : JsonMessage, IEvent
    {
        client.RegisterMessageHandler<T>(PublishForClient);
    }

    /// <summary>
    /// The call-control tray's softphones (013), and its call state as the device library would
    /// report it (031, 004).
    /// </summary>
    private void PublishCallMessagesFromClient(JsonSocketClient client)
    {
        // A softphone registers enabled, as the tray starts each plugin; SoftphonesRegistered goes
        // back to the tray, which applies each Enabled, and the statuses that follow update it.
        client.RegisterMessageHandler<RegisterSoftphones>(registration => subscription.Publish(new SoftphonesRegistrationRequested
        {
            Softphones = registration.Softphones.Select(softphone => new SoftphoneData { Id = softphone.Id, DisplayName = softphone.DisplayName, Enabled = true }).ToList()
        }));
        // A status carries no display name; only Id, Enabled and Connected are filled.
        client.RegisterMessageHandler<SoftphoneStatus>(status => subscription.Publish(new SoftphoneStatusChangeRequested
        {
            Softphone = new SoftphoneData { Id = status.Id, Enabled = status.Enabled, Connected = status.Connected }
        }));
        client.RegisterMessageHandler<InCall>(message => subscription.Publish(new SoftphoneInCallUpdated { InCall = message.IsInCall }));
        // Copies each CallEventInfo field by hand, so a field added to CallEventInfo reaches the
        // bus only once it is listed here.
        client.RegisterMessageHandler<CallEvent>(message => subscription.Publish(new CallStateUpdated
        {
            DeviceId = message.CallEventInfo.DeviceId,
            CallId = message.CallEventInfo.CallId,
            Name = message.CallEventInfo.Name,
            Direction = message.CallEventInfo.Direction,
            EventTime = message.CallEventInfo.EventTime,
            LineType = message.CallEventInfo.LineType,
            Source = message.CallEventInfo.Source,
            PluginId = message.CallEventInfo.PluginId,
            SoftphoneVersion = message.CallEventInfo.SoftphoneVersion,
            Duration = message.CallEventInfo.Duration,
            UserAction = message.CallEventInfo.UserAction
        }));
    }

    private void SendToSubscribedClients<T>() where T : JsonMessage, IEvent
    {
        subscription.RegisterBlocking<T>(message =>
        {
            // A marked event is dropped for every client, not only for the one that sent it.
            if (publishedForClients.TryGetValue(message, out _))
                return;

            SendToSubscribers(message);
        });
    }

    private void SendToSubscribers<T>(T message) where T : JsonMessage
    {
        // Matches the message's Type string against each connection's subscription names: a client
        // subscribed to ["A"] gets only messages whose Type is "A". ConcurrentDictionary.Values is
        // a snapshot, so clients connecting or leaving meanwhile don't disturb the loop.
        foreach (var connection in connections.Values.Where(c => c.Subscriptions.Contains(message.Type)))
            connection.Send(message);
    }

    private void ForEachEventMessageType(string genericMethodName, params object[] arguments)
    {
        // Looked up by name among private instance methods. The name must stay unique there and
        // the method must accept the given arguments, or the lookup or Invoke throws in the
        // constructor or in Accept.
        var method = typeof(SocketServerBackgroundService).GetMethod(genericMethodName, BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var type in eventMessageTypes)
            method.MakeGenericMethod(type).Invoke(this, arguments);
    }

    private class ClientConnection
    {
        private readonly object sendLock = new();
        private readonly ILogger logger;

        public ClientConnection(JsonSocketClient client, ILogger logger)
        {
            Client = client;
            this.logger = logger;
        }

        public JsonSocketClient Client { get; }

        /// <summary>
        /// Null until the client registers.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Empty until RegisterClient, so an unregistered client matches no message type.
        /// </summary>
        public IReadOnlySet<string> Subscriptions { get; set; } = new HashSet<string>();

        /// <summary>
        /// One message at a time, since the bus and the client's own reader both send.
        /// </summary>
        public void Send<T>(T message) where T : JsonMessage
        {
            // A failed send is logged and swallowed, so one broken client can't stop the loop in
            // SendToSubscribers or throw into a bus handler. Name may still be null here.
            try
            {
                lock (sendLock)
                    Client.Send(message);
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                    logger.LogWarning(exception, "Sending {MessageType} to {Name} failed", message.Type, Name);
            }
        }
    }
}
