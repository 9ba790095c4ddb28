/*
 * Hosted service that connects to a local named pipe, registers and subscribes with the peer, then
 * turns its app-state messages into call-status events on the event bus. ExecuteAsync first awaits
 * the secret transfer, then runs the connection loop until shutdown or until retries give up. Each
 * attempt stores the new pipe in clientStream, and the send and read helpers use that field, so
 * they only work inside a connected attempt. Replies are read as whole pipe messages in 1024-byte
 * chunks, decoded as UTF-8 JSON. A state equal to "Idle", or a missing state, is published as
 * "stopped"; any other state is published as "connected".
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mtr;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace LensControlService.Mtr;

public class MtrBackgroundService : BackgroundService
{
    /// <summary>
    /// Also used as the name of the event-bus subscription.
    /// </summary>
    private const string ServiceName = nameof(MtrBackgroundService);

    /// <summary>
    /// Size of each read chunk, not a limit on message length; longer messages take several reads.
    /// </summary>
    private const int BufferSize = 1024;

    private readonly IConfiguration configuration;
    private readonly ILogger<MtrBackgroundService> logger;
    private readonly ISubscription subscription;
    private readonly IProtectedStorage protectedStorage;
    private readonly MtrOptions mtrOptions;

    /// <summary>
    /// Lowercased names give the published status strings "connected" and "stopped".
    /// </summary>
    private enum CallStatus
    {
        Connected,
        Stopped
    }

    private bool isDisposed = false;

    /// <summary>
    /// One id per service instance, sent with both Register and Subscribe, and reused after every
    /// reconnect.
    /// </summary>
    private readonly string apiId = string.Empty;
    
    /// <summary>
    /// Update messages are acted on only when their parameter name equals this value.
    /// </summary>
    private readonly string mtrAppState = "appState";
    private readonly string mtrIdleState = "Idle";

    /// <summary>
    /// Placeholder so the field is never null before the first attempt; creating it opens no
    /// connection.
    /// </summary>
    private NamedPipeClientStream clientStream = new("None");

    /// <summary>
    /// Doubles after each failed or ended attempt, and is also used as the connect timeout.
    /// </summary>
    private TimeSpan retryInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Stays None until ExecuteAsync stores the host's shutdown token; every pipe call uses it.
    /// </summary>
    private CancellationToken cancellationToken = CancellationToken.None;

    public MtrBackgroundService(IConfiguration configuration, ILogger<MtrBackgroundService> logger, IBus eventBus, IProtectedStorage protectedStorage)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.protectedStorage = protectedStorage;

        mtrOptions = new MtrOptions();

        // If the "Mtr" section is missing, the options keep their defaults.
        configuration.GetSection("Mtr").Bind(mtrOptions);

        apiId = Guid.NewGuid().ToString();
        // Created once here, used to publish status events and released in Dispose.
        subscription = eventBus.Subscribe(ServiceName);
    }

    public override void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The isDisposed flag makes repeated calls release the subscription and pipe only once;
    /// base.Dispose still runs on every call.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                subscription?.Dispose();

                clientStream?.Close();
                clientStream?.Dispose();
            }
        }
        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken gracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"Starting {nameof(MtrBackgroundService)}");
        }

        cancellationToken = gracefulShutdownToken;

        // Awaited before the try block, so a failure here ends the service without the failure log
        // below.
        await protectedStorage.TransferSecretsAsync(gracefulShutdownToken);

        try
        {
            await CommunicateWithMtrAsync();

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Finished executing {nameof(MtrBackgroundService)}");
            }
        }
        catch (Exception exception)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exception, $"Executing {nameof(MtrBackgroundService)} failed");
            }

            // Rethrown so the host sees that the service ended with an error.
            throw;
        }
    }

    /// <summary>
    /// base.StopAsync cancels the token given to ExecuteAsync, then waits for it to finish or for
    /// ungracefulShutdownToken.
    /// </summary>
    public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning($"Stopping {nameof(MtrBackgroundService)}");
        }

        try
        {
            await base.StopAsync(ungracefulShutdownToken);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Stopped {nameof(MtrBackgroundService)}");
            }
        }
        catch (Exception exception)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exception, $"Stopping {nameof(MtrBackgroundService)} failed");
            }

            throw;
        }
    }

    private async Task CommunicateWithMtrAsync()
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The interval is 1s on the first attempt and doubles after each failed attempt,
            // giving 1, 2, 4 … 512s. After the tenth failure it reaches 1024s, which is over 10
            // minutes, so the service stops trying.
            if (retryInterval > TimeSpan.FromMinutes(10))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Tried to connect to MTR multiple times - MTR is not running on this machine, exiting");
                }

                return;
            }

            try
            {
                // Disposed when this attempt's try block ends; the field keeps a reference so the
                // helpers and Dispose can reach the current pipe.
                using var pipe = new NamedPipeClientStream(".", mtrOptions.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                clientStream = pipe;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Connecting to MTR on " + mtrOptions.PipeName + " pipe");
                }

                // The timeout grows with the interval, e.g. 4000 ms on the third attempt; when it
                // expires, a TimeoutException reaches the handler below.
                await clientStream.ConnectAsync((int)retryInterval.TotalMilliseconds, cancellationToken);
                // Message mode makes IsMessageComplete mark message boundaries, which the read
                // helpers loop on.
                clientStream.ReadMode = PipeTransmissionMode.Message;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Connected to MTR on " + mtrOptions.PipeName + " pipe");
                }

                // Order matters: register, then subscribe, and only then listen for updates on the
                // same connection.
                await RegisterAsync();
                await SubscribeAsync();

                await HandleMessagesAsync();
            }
            catch (TimeoutException)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"Could not connect to MTR on {mtrOptions.PipeName} pipe, retrying in {retryInterval}");
                }
            }
            catch (EndOfStreamException)
            {
                // The peer closed the pipe after a connection existed, so the retry cycle restarts
                // short: a 1s delay, then 2s.
                retryInterval = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug(exception, "Failed while communicating with MTR on " + mtrOptions.PipeName + " pipe");
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                await Task.Delay(retryInterval, cancellationToken);
            }
            catch
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }

            retryInterval *= 2;
        }
    }

    private async Task RegisterAsync()
    {
        // The reply is read but not inspected; only a failure to parse it stops the attempt.
        var request = new MessageToMtr()
        {
            Id = apiId,
            Request = RequestOperations.Register,
            Parameters = new Parameters()
            {
                Name = "LensControlService",
                Version = 0
            }
        };

        await SendMessageToMtrAsync(request);
        await GetMessageFromMtrAsync();

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Registration with MTR succeeded");
        }
    }

    private async Task SubscribeAsync()
    {
        var request = new MessageToMtr()
        {
            Id = apiId,
            Request = RequestOperations.Subscribe
        };

        await SendMessageToMtrAsync(request);
        var response = await GetMessageFromMtrAsync();

        if (response == null)
        {
            throw new Exception("Subscribing to MTR failed");
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Subscribing to MTR succeeded");
        }
        
        // Publishes the state from the subscribe reply, so listeners get a status before any
        // update arrives.
        CheckCallStatus(response);
    }

    private async Task HandleMessagesAsync()
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Start listening to MTR messages");
        }

        // Runs until shutdown or until the peer closes the pipe.
        while (cancellationToken.IsCancellationRequested == false)
        {
            try
            {
                var response = await GetUpdateMessageFromMtrAsync();
                CheckForCallStatusUpdate(response);
            }
            catch (OperationCanceledException)
            {
            }
            catch (EndOfStreamException)
            {
                // Passed up so the connection loop resets its interval and reconnects.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, including a message that cannot be parsed, is logged and the
                // next message is read.
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(exception, "Failed while handling MTR message");
                }
            }
        }
    }

    private async Task SendMessageToMtrAsync(MessageToMtr request)
    {
        string requestString = JsonSerializer.Serialize(request, DefaultJsonOptions.Serialize);
        byte[] requestBytes = Encoding.UTF8.GetBytes(requestString);

        // The whole serialized request is sent in one write.
        await clientStream.WriteAsync(requestBytes, 0, requestBytes.Length, cancellationToken);
    }

    private async Task<MessageFromMtr> GetMessageFromMtrAsync()
    {
        byte[] buffer = new byte[BufferSize];
        StringBuilder messageData = new();
        Decoder decoder = Encoding.UTF8.GetDecoder();

        // Reads chunks until the current pipe message is complete, e.g. a 2500-byte message takes
        // reads of 1024, 1024 and 452 bytes.
        do
        {
            int bytesRead = await clientStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            if (bytesRead == 0)
            {
                // Zero bytes read means the peer closed the pipe.
                throw new EndOfStreamException();
            }

            // The decoder keeps the bytes of a multi-byte UTF-8 character split across two chunks
            // until the next read completes it.
            char[] chars = new char[decoder.GetCharCount(buffer, 0, bytesRead)];
            messageData.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
        } while (clientStream.IsMessageComplete == false);
        
        var message = messageData.ToString();

        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"Got message from MTR: {message}");
        }

        var response = JsonSerializer.Deserialize<MessageFromMtr>(message, DefaultJsonOptions.Deserialize);

        if (response != null)
        {
            return response;
        }

        // A JSON "null" body ends up here, so callers never get null back.
        throw new Exception("Could not parse MTR message");
    }

    private void CheckCallStatus(MessageFromMtr response)
    {
        // A missing value anywhere along this path falls back to "Idle", which maps to "stopped".
        var appState = response?.Response?.Data?.CurrentState?.Status?.AppState?.ToString() ?? mtrIdleState;

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"MTR app state received: {appState}");
        }

        subscription.Publish(new DeviceCallConnectionStatusChanged()
        {
            CallStatus = appState == mtrIdleState ? CallStatus.Stopped.ToString().ToLower() : CallStatus.Connected.ToString().ToLower(),
            Source = "Microsoft Teams Rooms"
        });
    }
    
    private void CheckForCallStatusUpdate(MtrUpdateMessage? message)
    {
        // Updates about other properties are ignored and publish nothing.
        if (message?.Parameters == null || message?.Parameters?.Name != mtrAppState)
        {
            return;
        }

        // A null new value is treated as "Idle", so it publishes "stopped".
        var appState = message?.Parameters?.NewValue?.ToString() ?? mtrIdleState;

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"MTR app state received: {appState}");
        }

        subscription.Publish(new DeviceCallConnectionStatusChanged()
        {
            CallStatus = appState == mtrIdleState ? CallStatus.Stopped.ToString().ToLower() : CallStatus.Connected.ToString().ToLower(),
            Source = "Microsoft Teams Rooms"
        });
    }

    /// <summary>
    /// Same chunked read as GetMessageFromMtrAsync, but parsed as an update message; despite the
    /// nullable return type, a null parse throws instead.
    /// </summary>
    private async Task<MtrUpdateMessage?> GetUpdateMessageFromMtrAsync()
    {
        byte[] buffer = new byte[BufferSize];
        StringBuilder messageData = new();
        Decoder decoder = Encoding.UTF8.GetDecoder();

        do
        {
            int bytesRead = await clientStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            if (bytesRead == 0)
            {
                throw new EndOfStreamException();
            }

            char[] chars = new char[decoder.GetCharCount(buffer, 0, bytesRead)];
            messageData.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
        } while (clientStream.IsMessageComplete == false);

        var message = messageData.ToString();

        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"Got update message from MTR: {message}");
        }

        var response = JsonSerializer.Deserialize<MtrUpdateMessage>(message, DefaultJsonOptions.Deserialize);

        if (response != null)
        {
            return response;
        }

        throw new Exception("Could not parse MTR message");
    }
}
