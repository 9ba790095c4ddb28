/*
 * Builds a generic host with the events bus, the key-value program data database and the socket
 * server, then drives it through JsonSocketClient instances and one raw TcpClient. A bus
 * subscription named "test" records ClientRegistered, ClientUnregistered and Notice events into a
 * locked list, which BusEvent polls until a deadline. InitializeAsync returns only after the
 * server has saved its port under SocketPortNumber, and clients find the port through that key.
 * DisposeAsync disposes the clients first, then cancels the subscription loop and stops the host.
 */
using System.Net.Sockets;
using System.Text;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Encryption;
using LensControlService.Interfaces.Version;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// A test message that, being an IEvent, can be published on the bus and subscribed to by clients;
/// Text lets each test pick out its own instance.
/// </summary>
public record Notice : LensClientApiMessage, IEvent
{
    public string Text { get; init; } = string.Empty;
}

/// <summary>
/// Carries no data; it is published after a Notice, and its arrival at both clients marks the point
/// at which the Notice assertions are made.
/// </summary>
public record Marker : LensClientApiMessage, IEvent;

/// <summary>
/// The socket server as the service's start composes it, with real clients.
/// </summary>
public sealed class SocketServerTests : IAsyncLifetime
{
    /// <summary>
    /// Bounds every wait in these tests, both on client tasks and in BusEvent's polling.
    /// </summary>
    private static readonly TimeSpan timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The host resolves IEncryptionService to this instance, so the encryption test can give its
    /// public key to a client.
    /// </summary>
    private readonly EncryptionService serverEncryption = new();
    /// <summary>
    /// Clients created by Connect, disposed at the start of DisposeAsync before the host stops.
    /// </summary>
    private readonly List<IDisposable> disposables = new();
    private IHost host = null!;
    private ISubscription bus = null!;
    /// <summary>
    /// Written by the subscription's handlers and read by BusEvent from other threads, so both
    /// sides lock it.
    /// </summary>
    private readonly List<IEvent> busEvents = new();
    /// <summary>
    /// Cancelled in DisposeAsync to end the WaitForEventsAsync loop begun in InitializeAsync.
    /// </summary>
    private readonly CancellationTokenSource stop = new();

    public async Task InitializeAsync()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            { "Constants:ServiceProgramDataPath", Directory.CreateTempSubdirectory().FullName },
        }).Build();
        host = new HostBuilder().ConfigureServices(services => services.AddLogging()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .UseConstantsOptions(configuration).UseEvents().UseProgramDataDatabase()
            .UseLensServiceApiSocketServer()
            .AddSingleton<IEncryptionService>(serverEncryption)).Build();
        // Subscribing before StartAsync means the subscription exists before any client can
        // connect.
        bus = host.Services.GetRequiredService<IBus>().Subscribe("test")
            .RegisterBlocking<ClientRegistered>(Record).RegisterBlocking<ClientUnregistered>(Record).RegisterBlocking<Notice>(Record);
        // Not awaited: the wait loop runs in the background until stop is cancelled.
        _ = bus.WaitForEventsAsync(stop.Token);
        await host.StartAsync();

        // The server saves its port once it runs, after the host has started it.
        var database = host.Services.GetRequiredService<IKeyValueDatabase>();
        // Polls every 50 ms with no limit; Read gives an empty string until the server has saved
        // its port.
        while (string.IsNullOrEmpty(database.Read("SocketPortNumber")))
            await Task.Delay(50);
    }

    public async Task DisposeAsync()
    {
        disposables.ForEach(disposable => disposable.Dispose());
        stop.Cancel();
        await host.StopAsync();
        host.Dispose();
    }

    private void Record(IEvent busEvent)
    {
        lock (busEvents)
            busEvents.Add(busEvent);
    }

    /// <summary>
    /// Polls the recorded events every 50 ms and returns the first of type T that satisfies match,
    /// or throws TimeoutException after 15 seconds. Events are never removed, so the match may be
    /// one recorded before the call.
    /// </summary>
    private async Task<T> BusEvent<T>(Func<T, bool> match) where T : IEvent
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            lock (busEvents)
                if (busEvents.OfType<T>().FirstOrDefault(match) is { } found)
                    return found;
            await Task.Delay(50);
        }

        throw new TimeoutException($"No {typeof(T).Name} on the bus");
    }

    /// <summary>
    /// A client that finds the service through the port that the service saved, and registers
    /// on connect as the tray does.
    /// </summary>
    private JsonSocketClient Connect(string name, Action<RegisterClient> subscribe, out TaskCompletionSource<ClientRegistered> registered)
    {
        // Each client has its own EncryptionService, separate from the server's, and reads the
        // port from the host's database.
        var client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, host.Services.GetRequiredService<IKeyValueDatabase>(), new EncryptionService());
        var reply = new TaskCompletionSource<ClientRegistered>();
        client.RegisterMessageHandler<ClientRegistered>(reply.SetResult);
        // Registration is sent from the Connected handler, so it goes out on each connect. It
        // always subscribes to ClientRegistered, so the client receives its own reply, and
        // subscribe adds the test's other types.
        client.Connected += () =>
        {
            var registration = new RegisterClient { Name = name };
            registration.SubscribeTo<ClientRegistered>();
            subscribe(registration);
            client.Send(registration, registerClient: true);
        };
        disposables.Add(client);
        // Started only after the handlers are attached, so the first Connected and the reply are
        // not missed.
        client.Start();
        registered = reply;
        return client;
    }

    [Fact]
    public async Task ClientRegistersAndTheBusSeesItComeAndGo()
    {
        var client = Connect("Tray_1_100", _ => { }, out var registered);

        var reply = await registered.Task.WaitAsync(timeout);

        Assert.Equal("Tray_1_100", reply.Name);
        Assert.Equal("Lens Control Service", reply.ServiceProductName);
        // The reply carries the product name and the version of the LensControlServiceVersion
        // registered in the host.
        Assert.Equal(new LensControlServiceVersion().Version, reply.ServiceVersion);
        await BusEvent<ClientRegistered>(e => e.Name == "Tray_1_100");

        // Disposing the client closes its connection, and the service reports this on the bus as
        // ClientUnregistered under the same name.
        client.Dispose();
        await BusEvent<ClientUnregistered>(e => e.Name == "Tray_1_100");
    }

    [Fact]
    public async Task BusEventsGoOnlyToTheClientsSubscribedToThemAndClientEventsReachTheBus()
    {
        var subscriberNotices = new List<Notice>();
        var otherNotices = new List<Notice>();
        var subscriberMarker = new TaskCompletionSource();
        var otherMarker = new TaskCompletionSource();
        // Both clients subscribe to Marker and only subscriber to Notice. Both still get Notice
        // handlers, so a Notice routed to the wrong client would show up in otherNotices.
        var subscriber = Connect("subscriber", r => { r.SubscribeTo<Notice>(); r.SubscribeTo<Marker>(); }, out var subscriberRegistered);
        var other = Connect("other", r => r.SubscribeTo<Marker>(), out var otherRegistered);
        subscriber.RegisterMessageHandler<Notice>(subscriberNotices.Add);
        subscriber.RegisterMessageHandler<Marker>(_ => subscriberMarker.SetResult());
        other.RegisterMessageHandler<Notice>(otherNotices.Add);
        other.RegisterMessageHandler<Marker>(_ => otherMarker.SetResult());
        await Task.WhenAll(subscriberRegistered.Task, otherRegistered.Task).WaitAsync(timeout);

        // The client's Notice reaches the bus, where the test subscription records it. The
        // assertion below expects only the service's notice at subscriber, so a client's own
        // message is not sent back to it.
        subscriber.Send(new Notice { Text = "from a client" });
        await BusEvent<Notice>(n => n.Text == "from a client");
        bus.Publish(new Notice { Text = "from the service" });
        bus.Publish(new Marker());
        // Marker was published after the Notice, so once both clients have it the Notice lists can
        // be checked.
        await Task.WhenAll(subscriberMarker.Task, otherMarker.Task).WaitAsync(timeout);

        Assert.Equal(new[] { "from the service" }, subscriberNotices.Select(n => n.Text));
        Assert.Empty(otherNotices);
    }

    [Fact]
    public async Task EncryptedFrameIsDecryptedByTheService()
    {
        var client = Connect("encrypting", _ => { }, out var registered);
        await registered.Task.WaitAsync(timeout);

        // From here the client encrypts what it sends with the server's public key; the Notice
        // below only matches if the service decrypts it.
        client.ImportOutgoingPublicKeyForClient(serverEncryption.PublicKey);
        client.Send(new Notice { Text = "secret" });

        await BusEvent<Notice>(n => n.Text == "secret");
    }

    [Fact]
    public async Task MalformedFramesAndUnknownTypesAreSkippedAndTheConnectionStaysUp()
    {
        // Uses the saved port and the wire format directly: JSON messages, each ended by a U+0001
        // character.
        var port = int.Parse(host.Services.GetRequiredService<IKeyValueDatabase>().Read("SocketPortNumber"));
        using var tcpClient = new TcpClient("127.0.0.1", port);
        var stream = tcpClient.GetStream();

        // Three frames in one write: text that isn't JSON, an unknown type, and a valid
        // RegisterClient. A reply to the third shows the first two were skipped and the connection
        // stayed open.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("not json\u0001{\"type\":\"NoSuchMessage\"}\u0001{\"type\":\"RegisterClient\",\"name\":\"raw\"}\u0001"));
        var buffer = new byte[4096];
        // A single read, expecting the whole ClientRegistered frame to arrive in it.
        var reply = Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer).AsTask().WaitAsync(timeout));

        Assert.Contains("\"type\":\"ClientRegistered\"", reply);
        Assert.Contains("\"name\":\"raw\"", reply);
        Assert.EndsWith("\u0001", reply);

        // Longer than the service's buffer, with characters of several bytes sent unescaped, so
        // some of them straddle its reads.
        var longText = string.Concat(Enumerable.Repeat("Grüße € ", 2000));
        // "Grüße € " is 8 characters but 12 UTF-8 bytes, so 2000 copies make 16000 characters in
        // 24000 bytes.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"type\":\"Notice\",\"text\":\"" + longText + "\"}\u0001"));
        await BusEvent<Notice>(n => n.Text == longText);
    }
}
