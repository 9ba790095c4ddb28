using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Encryption;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Messaging;
using Microsoft.Extensions.Logging;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// Registration token; Type and Id together locate the handler for removal.
/// </summary>
public record SocketClientRegistration : IMessageHandlerRegistration
{
    string type = string.Empty;
    public string Type
    { get { return type; } init { type = value; } }

    Guid id = Guid.NewGuid();
    public Guid Id
    { get { return id; } init { id = value; } }
}

public class JsonSocketClient : IMessageClient<JsonMessage>, IDisposable
{
    /// <summary>
    /// Messages are framed by a single 0x01 byte, which cannot occur inside UTF-8 encoded JSON
    /// text.
    /// </summary>
    const byte MessageDelimiterByte = 1;
    const char MessageDelimiterChar = (char)MessageDelimiterByte;
    const int DefaultReconnectionInterval = 3000; // In milliseconds

    /// <summary>
    /// Property name that marks an encrypted envelope; must match how EncryptedMessage.D
    /// serializes.
    /// </summary>
    const string EncryptedData = "d";

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Action<IMessage>>> handlersForMessageType = new();

    private readonly JsonMessageParser<JsonMessage> parser = new();
    private readonly int bufferSize;
    private readonly string hostname = IPAddress.Loopback.ToString();
    private readonly ILogger<JsonSocketClient> logger;
    private readonly IKeyValueDatabase? database;
    private readonly IEncryptionService encryptionService;
    public int ReconnectionInterval { get; set; } = DefaultReconnectionInterval;

    TcpClient? tcpClient;
    private CancellationTokenSource cancellation = new CancellationTokenSource();
    private Task reconnectionTask = Task.CompletedTask;
    private Task messagesTask = Task.CompletedTask;
    private Stream stream = Stream.Null;
    private readonly Decoder utf8Decoder = Encoding.UTF8.GetDecoder();

    private bool isConnected = false;
    public bool IsConnected
    {
        get => isConnected;
        private set
        {
            isConnected = value;
            if (value)
            {
                // Events fire synchronously on whichever thread changes the state, including the
                // background read task.
                Connected?.Invoke();
            }
            else
            {
                Disconnected?.Invoke();
            }
        }
    }

    public bool ReconnectAutomatically { get; set; }

    public event MessageClientEventHandler? Disconnected;
    public event MessageClientEventHandler? Connected;

    private RSA? rsaOutgoing;

    public JsonSocketClient(
        ILogger<JsonSocketClient> logger,
        TcpClient tcpClient,
        IEncryptionService encryptionService,
        int bufferSize = 4096)
    {
        this.logger = logger;
        this.tcpClient = tcpClient;
        this.bufferSize = bufferSize;
        this.encryptionService = encryptionService;
    }

    public JsonSocketClient(
        ILogger<JsonSocketClient> logger,
        IKeyValueDatabase database,
        IEncryptionService encryptionService,
        int bufferSize = 4096)
    {
        this.logger = logger;
        this.bufferSize = bufferSize;
        this.database = database;

        this.encryptionService = encryptionService;

        // Only the database constructor reconnects on its own, since it can look up the port
        // again; the supplied-TcpClient constructor has nothing to reconnect to.
        ReconnectAutomatically = true;
    }

    public IMessageHandlerRegistration RegisterMessageHandler<IncomingMessageT>(Action<IncomingMessageT> handler)
        where IncomingMessageT : JsonMessage
    {
        var type = typeof(IncomingMessageT).Name;

        // TryAdd tolerates a concurrent registration creating the same entry first.
        if (!handlersForMessageType.ContainsKey(type))
        {
            handlersForMessageType.TryAdd(type, new());
        }

        var messageTypeHandlers = handlersForMessageType[type];

        var registration = new SocketClientRegistration() { Type = type };
        // Handlers are wrapped so they can be stored untyped; the key is the type's simple name,
        // matching JsonMessage.Type.
        messageTypeHandlers[registration.Id] = (IMessage message) =>
        {
            if (message is IncomingMessageT incomingMessage)
            {
                handler(incomingMessage);
            }
            else
            {
                throw new InvalidOperationException(
                    $"Message type is {message.GetType().Name} and does not match handler argument type: " + typeof(IncomingMessageT).Name);
            }
        };

        return registration;
    }

    public bool UnregisterMessageHandler(IMessageHandlerRegistration registration)
    {
        if (registration is SocketClientRegistration socketRegistration)
        {
            if (handlersForMessageType.TryGetValue(socketRegistration.Type, out var messageTypeHandlers))
            {
                if (!messageTypeHandlers.TryRemove(socketRegistration.Id, out _))
                    return false;
            }
            else
            {
                return false;
            }
        }
        else
        {
            throw new ArgumentException("Incorrect registration type");
        }

        return true;
    }

    public void Start()
    {
        // Guarded by the Information level but written at Warning level.
        if (logger.IsEnabled(LogLevel.Information)) logger.LogWarning("Starting communication");

        // If we are passed tcpClient
        if (tcpClient == null)
        {
            // Without automatic reconnection a connect failure throws straight to the caller.
            if (ReconnectAutomatically)
            {
                StartReconnectTask();
            }
            else
            {
                ConnectToPort();
            }
        }
        else
        {
            StartReadingMessagesTask();
        }
    }

    public void Stop()
    {
        // Cleared first so the read loop does not schedule a reconnect when it exits after the
        // socket closes.
        ReconnectAutomatically = false;
        tcpClient?.Close();
        cancellation.Cancel();
    }

    public void Send<OutgoingMessageT>(OutgoingMessageT message, bool registerClient = false)
        where OutgoingMessageT : JsonMessage
    {
        if (!IsConnected)
        {
            throw new IOException("Client is disconnected");
        }

        if (logger.IsEnabled(LogLevel.Trace)) logger.LogTrace("Sending message: {@Message}", message);

        // Delimiter is appended after the JSON so the reader can split the stream into frames.
        byte[] byteMessage = GetMessageBytes(message, registerClient).Append(MessageDelimiterByte).ToArray();

        stream.Write(byteMessage, 0, byteMessage.Length);
        stream.Flush();
    }

    public void ImportOutgoingPublicKeyForClient(string publicKey)
    {
#if NET // .NET Framework reads no PEM; the tray (net48) is never given a key, so it sends in plain text.
        if (!string.IsNullOrEmpty(publicKey))
        {
            rsaOutgoing = RSA.Create(2048);
            rsaOutgoing.ImportFromPem(publicKey);
        }
#endif
    }

    public void ClearPublicKeyForClient()
    {
        rsaOutgoing = null;
    }

    private byte[] GetMessageBytes<OutgoingMessageT>(OutgoingMessageT message, bool registerClient = false)
        where OutgoingMessageT : JsonMessage
    {
        // Registration messages always go in plain text, as does everything sent before a peer key
        // is imported.
        if (registerClient || rsaOutgoing == null)
        {
            return JsonSerializer.SerializeToUtf8Bytes(message, DefaultJsonOptions.Serialize);
        }

        string messageString = JsonSerializer.Serialize(message, DefaultJsonOptions.Serialize);
        return JsonSerializer.SerializeToUtf8Bytes(
            new EncryptedMessage(encryptionService.HybridEncryptString(messageString, rsaOutgoing)),
            DefaultJsonOptions.Serialize
        );
    }

    private void StartReconnectTask()
    {
        // Cancel reconnect task if it's running
        if (!reconnectionTask.IsCompleted)
        {
            // Cancels the shared token, which also stops any current read loop, before a fresh
            // source replaces it.
            cancellation.Cancel();
        }
        // Setup new cancellation token
        cancellation = new CancellationTokenSource();

        reconnectionTask = Task.Run(async () =>
        {
            // Loop ends once a connection succeeds, since StartReadingMessagesTask sets
            // IsConnected.
            while (ReconnectAutomatically && !IsConnected && !cancellation.IsCancellationRequested)
            {
                try
                {
                    ConnectToPort();
                }
                catch
                {
                    // Try reconnect after interval
                    if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Reconnecting in {@ReconnectionInterval}s", ReconnectionInterval / 1000);
                    try
                    {
                        // Cancellation ends the wait early; the loop condition then exits.
                        await Task.Delay(ReconnectionInterval, cancellation.Token);
                    }
                    catch { }
                }
            }
        });
    }

    private void ConnectToPort()
    {
        int portToConnectTo = 0;
        try
        {
            // The port is read again on every attempt, so a service restarted on a new port is
            // picked up.
            string? portNumberString = database?.Read("SocketPortNumber");
            if (string.IsNullOrWhiteSpace(portNumberString))
                throw new Exception("Could not read socket port number");
            portToConnectTo = int.Parse(portNumberString);
        }
        catch
        {
            if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning("Could not read service port");
            throw;
        }

        try
        {
            tcpClient = new TcpClient(hostname, portToConnectTo);
            StartReadingMessagesTask();
        }
        catch
        {
            if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning("Could not connect to {@Hostname} hostname on port {@Port}", hostname, portToConnectTo);
            throw;
        }
    }

    private void StartReadingMessagesTask()
    {
        if (tcpClient == null)
            throw new InvalidDataException("Tcp client is not initialized");

        stream = tcpClient.GetStream();
        utf8Decoder.Reset();
        IsConnected = true;

        messagesTask = Task.Run(async () =>
        {
            string leftovers = string.Empty;
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    leftovers = await ReadMessage(leftovers);
                }
                catch
                {
                    // Stop reading messages if we ran out of ... messages to read :)
                    break;
                }
            }
            // Disposed here because any exit from the loop, through error, end of stream or
            // cancellation, ends this connection.
            tcpClient.Dispose();

            IsConnected = false;
            // The reconnect starts from inside the finishing read task, so only one read loop runs
            // at a time.
            if (ReconnectAutomatically && !cancellation.IsCancellationRequested)
            {
                StartReconnectTask();
            }
        });
    }

    private async Task<string> ReadMessage(string leftovers)
    {
        // Each read returns at most bufferSize bytes; longer messages are put back together from
        // leftovers across calls.
        var buffer = new byte[bufferSize];

        var readBytes = await stream.ReadAsync(buffer, cancellation.Token);
        if (cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException();
        }
        if (readBytes == 0)
        {
            throw new EndOfStreamException();
        }

        // When the chunk ends exactly on a delimiter, every split piece is complete; otherwise the
        // last piece is a partial frame kept for the next read.
        var bufferEndsWithSplit = buffer[readBytes - 1] == MessageDelimiterByte;

        // The decoder keeps the bytes of a multi-byte UTF-8 character split at a chunk boundary
        // until the next read completes it.
        var charBuffer = new char[utf8Decoder.GetCharCount(buffer, 0, readBytes)];
        var charCount = utf8Decoder.GetChars(buffer, 0, readBytes, charBuffer, 0);
        var dataString = new string(charBuffer, 0, charCount);
        if (!string.IsNullOrWhiteSpace(leftovers))
        {
            dataString = leftovers + dataString;
        }

        // Encrypted frames are not logged, and only chunks that end on a delimiter are logged.
        if (bufferEndsWithSplit && logger.IsEnabled(LogLevel.Trace) && !dataString.StartsWith("{\"" + EncryptedData + "\""))
        {
            logger.LogTrace("Read data from network stream: {@dataString}", DataMaskerHelper.MaskSensitiveData(dataString.TrimEnd(MessageDelimiterChar)));
        }

        // Empty entries are dropped, so consecutive delimiters yield no empty messages.
        var lines = dataString.Split(MessageDelimiterChar, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (lines.Count > 0)
        {
            if (bufferEndsWithSplit)
            {
                leftovers = string.Empty;
            }
            else
            {
                leftovers = lines.Last();
                lines.RemoveAt(lines.Count - 1);
            }
        }

        foreach (var dataLine in lines)
        {
            try
            {
                IMessage incomingMessage;

                // A frame is treated as encrypted only when it begins exactly with {"d";
                // whitespace or other property order sends it to the plain parser.
                if (dataLine.StartsWith("{\"" + EncryptedData + "\""))
                {
                    var encryptedMessage = JsonSerializer.Deserialize<EncryptedMessage>(dataLine, DefaultJsonOptions.Serialize);

                    if (encryptedMessage != null)
                    {
                        var decryptedData = encryptionService.DecryptString(encryptedMessage.D);
                        incomingMessage = parser.Parse(decryptedData);
                    }
                    else
                    {
                        throw new InvalidOperationException("Encrypted data is missing in the message.");
                    }
                }
                else
                {
                    incomingMessage = parser.Parse(dataLine);
                }

                if (logger.IsEnabled(LogLevel.Trace)) logger.LogTrace("Received message: {@Message}", incomingMessage);
                RunMessageCallbacks(incomingMessage);
            }
            catch (Exception error)
            {
                // A malformed frame or a throwing handler is logged and skipped; it does not end
                // the connection.
                if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning(error.ToString());
            }
        }

        return leftovers;
    }

    /// <summary>
    /// A handler that throws stops the remaining handlers for that message.
    /// </summary>
    private void RunMessageCallbacks(IMessage message)
    {
        if (handlersForMessageType.TryGetValue(message.Type, out var messageTypeHandlers))
        {
            foreach (var callback in messageTypeHandlers.Values)
            {
                callback.Invoke(message);
            }
        }
        else
        {
            if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning("No handler for {@MessageType} message", message.Type);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool disposed = false;
    protected void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Stop connection tasks
                Stop();
                // Blocks until both background tasks end; Stop has cancelled the token and closed
                // the socket, so the pending read and delay should return.
                Task.WaitAll(reconnectionTask, messagesTask);
                tcpClient?.Dispose();
                cancellation?.Dispose();
                stream?.Dispose();
                rsaOutgoing?.Dispose();
            }

            disposed = true;
        }
    }
}
