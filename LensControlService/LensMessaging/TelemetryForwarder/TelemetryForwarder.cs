/*
 * Sends LENS messages to a secondary HTTP endpoint as JSON POST requests. ForwardTelemetryAsync
 * first checks the enabled flag and server URL set by Configure, then applies a message-type
 * filter from TelemetryForwarderOptions. GetSecondaryEndpointAsync picks the target in this order:
 * the configured URL, a cached endpoint still inside its refresh window, then a semaphore-guarded
 * refresh from options or the cloud lookup. BeginForwardTelemetryAsync runs the whole path on the
 * thread pool and only logs failures, so callers never wait for forwarding or see its errors.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity;

namespace LensControlService.LensMessaging.TelemetryForwarder
{
    /// <summary>
    /// Data telemetry forwarder for EU Data Act compliance
    /// Forwards telemetry data to specified secondary endpoints while maintaining primary cloud communication
    /// </summary>
    internal sealed class TelemetryForwarder : ITelemetryForwarder, IDisposable
    {
        private readonly ILogger<TelemetryForwarder> logger;
        private readonly IHttpClient httpClient;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly TelemetryForwarderOptions options;
        /// <summary>
        /// Lets only one caller at a time rebuild an expired endpoint cache; disposed in Dispose.
        /// </summary>
        private readonly SemaphoreSlim endpointRefreshSemaphore = new(1, 1);

        /// <summary>
        /// The endpoint found by the refresh path, stamped with its UTC refresh time; the MinValue
        /// start makes the first age check fail.
        /// </summary>
        private string cachedEndpoint;
        private DateTime lastEndpointRefresh = DateTime.MinValue;
        private bool disposed = false;

        // Current configuration state
        private bool isEnabled;
        /// <summary>
        /// Starts as options.SecondaryEndpoint and is replaced only by non-empty values, so once it
        /// is non-empty it stays non-empty.
        /// </summary>
        private string forwardingUrl;

        public TelemetryForwarder(
            ILogger<TelemetryForwarder> logger,
            IHttpClient httpClient,
            IGraphQlQuery graphQlQuery,
            IOptions<TelemetryForwarderOptions> options)
        {
            this.logger = logger;
            this.httpClient = httpClient;
            this.graphQlQuery = graphQlQuery;
            this.options = options.Value;

            // Initialize from options
            this.isEnabled = this.options.Enabled;
            this.forwardingUrl = this.options.SecondaryEndpoint;

            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("TelemetryForwarder initialized with settings: Enabled={Enabled}, ServerUrl={ServerUrl}, FilterCount={FilterCount}",
                    this.isEnabled, this.forwardingUrl, this.options.MessageTypeFilters?.Count ?? 0);
            }
        }

        /// <summary>
        /// A null enabled turns forwarding off, while a null or empty serverUrl keeps the existing
        /// URL. For example, Configure(true, null) after Configure(false, "U") enables forwarding
        /// to U.
        /// </summary>
        public void Configure(bool? enabled, string? serverUrl)
        {
            this.isEnabled = enabled ?? false;
            if (!string.IsNullOrEmpty(serverUrl))
            {
                this.forwardingUrl = serverUrl;
            }

            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("Telemetry forwarding configured: Enabled={Enabled}, ServerUrl={ServerUrl}",
                    this.isEnabled, this.forwardingUrl);
            }
        }

        /// <summary>
        /// Non-blocking fire-and-forget telemetry forwarding
        /// Does not disrupt the primary message flow to the cloud
        /// </summary>
        /// <param name="message">The LENS message to forward</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public void BeginForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default)
        {
            // The task is discarded, so the caller returns at once. If the token is already
            // cancelled when Task.Run is called, the delegate never starts. An
            // ArgumentNullException for a null message lands in the catch below.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ForwardTelemetryAsync(message, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Log but do not propagate - this should not disrupt primary flow
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug(ex, "Telemetry forwarding failed (non-blocking)");
                    }
                }
            }, cancellationToken);
        }

        public async Task ForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message), "Message cannot be null");
            }

            // Check if telemetry forwarding is enabled
            if (!this.isEnabled || string.IsNullOrEmpty(this.forwardingUrl))
            {
                if (this.logger.IsEnabled(LogLevel.Trace))
                {
                    this.logger.LogTrace("Telemetry forwarding is disabled or has no endpoint configured");
                }
                return;
            }

            // Check if message type should be forwarded based on filters
            if (this.options.MessageTypeFilters?.Count > 0 &&
                !this.options.MessageTypeFilters.Contains(message.Type))
            {
                if (this.logger.IsEnabled(LogLevel.Trace))
                {
                    this.logger.LogTrace("Message type {MessageType} is filtered out, not forwarding", message.Type);
                }
                return;
            }

            try
            {
                // Get secondary endpoint from cloud control plane
                string endpoint = await this.GetSecondaryEndpointAsync(cancellationToken);

                if (string.IsNullOrEmpty(endpoint))
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                    {
                        this.logger.LogWarning("Secondary telemetry endpoint not configured, skipping forwarding");
                    }
                    return;
                }

                // Send errors are rethrown by SendTelemetryToSecondaryServerAsync and logged by
                // the catch below, so they never reach the debug-level catch in
                // BeginForwardTelemetryAsync.
                await SendTelemetryToSecondaryServerAsync(message, endpoint, cancellationToken);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Failed to forward telemetry data to secondary server");
                }
            }
        }

        /// <summary>
        /// A cached endpoint counts as valid only while it is non-empty, the refresh interval in
        /// minutes is positive, and that interval has not passed. With an interval of 30 and a
        /// refresh 10 minutes ago, the cached value is returned; with an interval of 0, every call
        /// goes through the semaphore.
        /// </summary>
        public async Task<string> GetSecondaryEndpointAsync(CancellationToken cancellationToken = default)
        {
            // If forwardingUrl is set via configurator, use it
            if (!string.IsNullOrEmpty(this.forwardingUrl))
            {
                return this.forwardingUrl;
            }

            // Check if we have a cached endpoint that's still valid
            if (!string.IsNullOrEmpty(this.cachedEndpoint) &&
                this.options.EnpointURLRefreashInterval > 0 &&
                DateTime.UtcNow - this.lastEndpointRefresh < TimeSpan.FromMinutes(this.options.EnpointURLRefreashInterval))
            {
                return this.cachedEndpoint;
            }

            // The checks are repeated after the wait because another caller may have set
            // forwardingUrl or refreshed the cache while this one was blocked.
            await this.endpointRefreshSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Double-check if forwardingUrl was set while waiting for semaphore
                if (!string.IsNullOrEmpty(this.forwardingUrl))
                {
                    return this.forwardingUrl;
                }

                // Double-check if endpoint was refreshed while waiting
                if (!string.IsNullOrEmpty(this.cachedEndpoint) &&
                    this.options.EnpointURLRefreashInterval > 0 &&
                    DateTime.UtcNow - this.lastEndpointRefresh < TimeSpan.FromMinutes(this.options.EnpointURLRefreashInterval))
                {
                    return this.cachedEndpoint;
                }

                // First check if endpoint is configured in options
                if (!string.IsNullOrEmpty(this.options.SecondaryEndpoint))
                {
                    this.cachedEndpoint = this.options.SecondaryEndpoint;
                    this.lastEndpointRefresh = DateTime.UtcNow;
                    return this.cachedEndpoint;
                }

                // The lookup result is stored and stamped even when empty, but an empty cache
                // fails the validity check, so the next call refreshes again.
                this.cachedEndpoint = await this.RetrieveEndpointFromCloudAsync(cancellationToken);
                this.lastEndpointRefresh = DateTime.UtcNow;

                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("Retrieved secondary telemetry endpoint for Data Act compliance: {Endpoint}",
                        string.IsNullOrEmpty(this.cachedEndpoint) ? "None" : "Configured");
                }

                return this.cachedEndpoint;
            }
            finally
            {
                // Released in finally so an exception or cancellation during the lookup does not
                // leave the semaphore held; a cancelled WaitAsync never acquires it and so never
                // reaches this line.
                this.endpointRefreshSemaphore.Release();
            }
        }

        private Task<string> RetrieveEndpointFromCloudAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Retrieving Data Act secondary endpoint from cloud API (placeholder implementation)");
                }

                return Task.FromResult<string>(null);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(ex, "Failed to retrieve secondary telemetry endpoint from cloud API");
                }
                return Task.FromResult<string>(null);
            }
        }

        private async Task SendTelemetryToSecondaryServerAsync(
            ILensMessage message,
            string endpoint,
            CancellationToken cancellationToken)
        {
            try
            {
                // Null properties are omitted, and ReferenceHandler.Preserve adds $id/$ref
                // metadata so object cycles serialize instead of throwing.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = false,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    ReferenceHandler = ReferenceHandler.Preserve
                };

                // Passing message.GetType() writes every property of the concrete message type,
                // not only those declared on ILensMessage.
                string jsonString = JsonSerializer.Serialize(message, message.GetType(), jsonOptions);

                using var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = content
                };

                if (this.logger.IsEnabled(LogLevel.Trace))
                {
                    this.logger.LogTrace("Sending telemetry data to secondary server: {Endpoint}", endpoint);
                }

                var response = await this.httpClient.SendAsync(request, cancellationToken);

                // A non-success status is only logged, not thrown, so ForwardTelemetryAsync treats
                // the call as finished.
                if (response.IsSuccessStatusCode)
                {
                    if (this.logger.IsEnabled(LogLevel.Trace))
                    {
                        this.logger.LogTrace("Successfully forwarded telemetry data to secondary server");
                    }
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                    {
                        this.logger.LogWarning("Secondary server returned non-success status: {StatusCode}",
                            response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Error sending telemetry data to secondary server");
                }
                // Rethrows after logging, so ForwardTelemetryAsync logs the same failure a second
                // time at error level.
                throw;
            }
        }

        /// <summary>
        /// The disposed flag means repeated calls dispose the semaphore only once.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.endpointRefreshSemaphore.Dispose();
                this.disposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
