/*
 * Sends the service's GraphQL queries and mutations and turns the responses into typed data
 * models. The constructor builds one retry-and-timeout policy from the lens options, and every
 * send goes through it. Each public method writes a query string and its variables, sometimes with
 * a bearer token, and passes the request to ExecuteQueryAsync or ExecuteMutationAsync. Queries are
 * looked up in and stored to the shared memory cache under a key computed from the request, and
 * mutations are never cached. Both paths throw on GraphQL errors, deserialize the data with
 * System.Text.Json, and wrap any failure other than cancellation in GraphQlQueryException. Some
 * public methods catch these errors and return null or an InvitationResult, and the others let
 * them propagate.
 */
using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;
using LensControlService.CloudConnectivity.GraphQl.MemoryCache;
using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Timeout;
using Polly.Wrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.CloudConnectivity.GraphQl
{
    /// <summary>
    /// One instance holds one policy, which is built in the constructor and shared by all of its
    /// calls. Options that are changed after construction have no effect on that policy.
    /// </summary>
    public class GraphQlQuery : IGraphQlQuery
    {
        /// <summary>
        /// This is the base delay of the exponential backoff, in seconds. The constructor sets it
        /// to 1 when the configured value is zero or negative.
        /// </summary>
        private readonly double retryInterval;
        private readonly ILogger<GraphQlQuery> logger;
        private readonly IGraphQLClient graphQLClient;
        /// <summary>
        /// This is read once from the channel provider and may be null. A null value sends no
        /// channel filter and disables the firmware fallbacks below.
        /// </summary>
        private readonly string? releaseChannel;
        private readonly LensOptions lensOptions;
        /// <summary>
        /// Only ExecuteQueryAsync reads or writes this cache. Mutations bypass it completely.
        /// </summary>
        private readonly ITrackableMemoryCache cache;
        /// <summary>
        /// Despite its name, this policy wraps query sends as well as mutation sends.
        /// </summary>
        private readonly AsyncPolicyWrap<GraphQLResponse<dynamic>> mutationRetryPolicy;
        /// <summary>
        /// Raised once per scheduled retry, not once per failed call. It carries the exception
        /// message.
        /// </summary>
        public event Action<string?> QueryFailed;

        /// <summary>
        /// The fallback for the retry interval must run before BuildMutationRetryPolicy, which
        /// reads retryInterval.
        /// </summary>
        public GraphQlQuery(ILogger<GraphQlQuery> logger, IOptions<LensOptions> lensOptions, IGraphQLClient graphQLClient, IChannelProvider channelProvider, ITrackableMemoryCache cache)
        {
            this.logger = logger;
            this.graphQLClient = graphQLClient;
            this.cache = cache;
            releaseChannel = channelProvider.Channel;
            this.lensOptions = lensOptions.Value;
            retryInterval = this.lensOptions.GraphQlRetryIntervalInSeconds;
            // A zero or negative base would make every computed delay zero or negative. The
            // cumulative sum would then never pass the window, and the loop in
            // BuildMutationRetryPolicy would run up to int.MaxValue.
            if (retryInterval <= 0)
            {
                retryInterval = 1;
            }
            // This per-attempt timeout is passed on unchanged, and unlike the other options it has
            // no fallback.
            var timeout = this.lensOptions.GraphQlTimeoutInSeconds;
            this.mutationRetryPolicy = BuildMutationRetryPolicy(timeout);
        }

        /// <summary>
        /// The method adds capped exponential delays until the next one would overflow the retry
        /// window, and it uses the number that fit as the retry count. For example, base 1s, cap
        /// 600s and a window of 168h (604800s) give delays of 1, 2, 4 … 512, which sum to 1023s
        /// over 10 retries. The next 1006 delays are each capped at 600s, for a total of 604623s
        /// and 1016 retries. A further 600s would pass 604800, so the loop stops there. Jitter and
        /// time spent inside attempts are not counted, so real elapsed time can exceed the window.
        /// </summary>
        private AsyncPolicyWrap<GraphQLResponse<dynamic>> BuildMutationRetryPolicy(int timeoutSeconds)
        {
            double maxCap = lensOptions.GraphQlMaxBackoffSeconds;
            if (maxCap <= 0)
            {
                maxCap = 600; // defensive fallback
            }
            // Dynamically compute retry count + uncapped delays so that total cumulative capped delay <= desired window.
            // Example: base=1s, cap=600s, window=168h (7d) => effectively unlimited practical retries (delays plateau at 600s)
            double retryWindowHours = lensOptions.GraphQlRetryWindowInHours;
            if (retryWindowHours <= 0)
            {
                retryWindowHours = 168; // 7 days default
            }
            var retryWindow = TimeSpan.FromHours(retryWindowHours);
            // This keeps the cap at 5s or more, so a configured cap of 2 becomes 5.
            var effectiveCap = Math.Max(maxCap, 5); // enforce minimal cap
            var computedRetryCount = 0;
            double cumulativeDelaySeconds = 0;
            // The break is the real exit. The delay reaches the cap once the power of two grows
            // large enough, so a positive base always ends the loop. A window shorter than the
            // first delay gives zero retries.
            for (var attempt = 1; attempt < int.MaxValue; attempt++) // open-ended guard
            {
                // This formula must stay identical to the sleep-duration lambda below. If the two
                // differ, the computed count no longer matches the window.
                var rawDelay = Math.Min(retryInterval * Math.Pow(2, attempt - 1), effectiveCap);
                if (cumulativeDelaySeconds + rawDelay > retryWindow.TotalSeconds)
                {
                    break; // adding this attempt would exceed window
                }
                cumulativeDelaySeconds += rawDelay;
                computedRetryCount++;
            }
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Configured GraphQL retry policy: baseInterval={BaseInterval}s cap={Cap}s retries={Retries} cumulativeDelaySeconds={CumulativeDelay}s timeoutPerAttempt={Timeout}s targetWindowHours={WindowHours}",
                    retryInterval, effectiveCap, computedRetryCount, Math.Round(cumulativeDelaySeconds, 2), timeoutSeconds, retryWindowHours);
            }
            // Any exception thrown by an attempt is retried, including a per-attempt timeout
            // rejection. A response that carries GraphQL errors is the server's answer and is
            // returned at once, and the caller must still check it for errors.
            var waitAndRetryPolicy = Policy<GraphQLResponse<dynamic>>
               .Handle<Exception>()
               .WaitAndRetryAsync(
                   computedRetryCount,
                   attempt => TimeSpan.FromSeconds(Math.Min(retryInterval * Math.Pow(2, attempt - 1), effectiveCap)) + TimeSpan.FromMilliseconds(Jitterer.Next(0, 2000)),
                   (response, timeSpan, attempt, context) =>
                   {
                       // The policy handles exceptions only, never results, so an outcome that
                       // reaches this callback carries an exception.
                       var exception = response.Exception;
                       // For an HTTP request exception this holds the response body, which is
                       // logged next to the message.
                       var exceptionContent = GetExceptionContent(exception);
                       if (logger.IsEnabled(LogLevel.Error))
                       {
                           logger.LogError(exception, "Retry {Attempt}/{MaxAttempts} scheduled after {Delay}s (cap={Cap}s base={Base}s windowHours={WindowHours}) due to {ExceptionMessage} {ExceptionContent}",
                               attempt, computedRetryCount, Math.Round(timeSpan.TotalSeconds, 2), effectiveCap, retryInterval, retryWindowHours, exception.Message, exceptionContent);
                       }
                       // The event is invoked synchronously inside the retry callback before the
                       // wait begins. A slow subscriber therefore lengthens the pause before the
                       // next attempt.
                       QueryFailed?.Invoke(exception.Message);
                   });

            // The pessimistic strategy stops waiting on an attempt after the timeout, even if the
            // send ignores its token. It then throws TimeoutRejectedException, which the outer
            // retry handles like any other exception.
            var timeoutPolicy = Policy.TimeoutAsync<GraphQLResponse<dynamic>>(TimeSpan.FromSeconds(timeoutSeconds), TimeoutStrategy.Pessimistic);

            // Retry is the outer policy and timeout the inner one, so the timeout limits each
            // attempt, not the whole retry sequence.
            return waitAndRetryPolicy.WrapAsync(timeoutPolicy);
        }

        /// <summary>
        /// The method returns the HTTP body text for GraphQLHttpRequestException, which may be null
        /// when that body is null. For every other exception type it returns the fixed placeholder
        /// text.
        /// </summary>
        private static string? GetExceptionContent(Exception exception)
        {
            var graphQlException = exception as GraphQLHttpRequestException;
            var exceptionContent = graphQlException != null ? graphQlException.Content?.ToString() : "No content available";
            return exceptionContent;
        }

        /// <summary>
        /// The JWT goes into the Authorization header rather than the variables. The query asks for
        /// per-day totals filtered to the current user, grouped by app, and the result passes
        /// through the query cache like every other query.
        /// </summary>
        public async Task<CallDurationResponse> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken)
        {
            GraphQLHttpRequestWithAuthSupport graphQlHttpRequest = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"query CallDuration($tenantId: ID!, $timeRange: TimeRange!) {
            tenant(id: $tenantId) {
                analytics {
                    callDuration(
                        timeRange: $timeRange,
                        increment: DAY,
                        filterCurrentUser: true
                    ) {
                        byApp {
                            appName
                            timeSeries {
                                totalSeconds
                                datetime
                            }
                            totalSeconds
                        }
                    }
                }
            }
        }",
                Variables = new
                {
                    tenantId,
                    timeRange = new
                    {
                        end = timeEnd,
                        start = timeStart
                    }
                }
            };

            return await ExecuteQueryAsync<CallDurationResponse>(graphQlHttpRequest, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The method first asks for the newest software on the configured release channel. If that
        /// finds nothing, it asks again without a channel.
        /// </summary>
        public async Task<FirmwareResponse> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken)
        {
            var result = await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = @"query HardwareProduct($id: ID!, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    id
                    version
                    productBuild {
                        archiveUrl
                        rules {
                            releaseNotes
                        }
                    }
                }
            }
        }",
                Variables = new
                {
                    id = pid,
                    releaseChannel = releaseChannel
                }
            }, cancellationToken).ConfigureAwait(false);

            // The retry is skipped when no channel is configured, because the second request would
            // only repeat the first.
            if (result.HardwareProduct.AvailableProductSoftware == null && releaseChannel != null)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Fallback execution of GetNewestFirmwareVersionAsync for pid: {Pid}", pid);
                }

                // The query text is identical, and only releaseChannel is explicitly null, which
                // asks the server without a channel filter.
                result = await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
                {
                    Query = @"query HardwareProduct($id: ID!, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    id
                    version
                    productBuild {
                        archiveUrl
                        rules {
                            releaseNotes
                        }
                    }
                }
            }
        }",
                    Variables = new
                    {
                        id = pid,
                        releaseChannel = (string?)null
                    }
                }, cancellationToken).ConfigureAwait(false);
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                // The null-conditionals let this log line print an empty version when even the
                // fallback found no software.
                logger.LogDebug("Result for latest software for pid: {Pid} is version: {Version}", pid, result.HardwareProduct?.AvailableProductSoftware?.Version);
            }

            return result;
        }

        /// <summary>
        /// Null current or target versions are sent as GraphQL nulls. Which steps come back is the
        /// server's decision, and there is no fallback or catch, so failures reach the caller.
        /// </summary>
        public async Task<FirmwareResponse> GetSteppedFirmwareInfoAsync(string pid, string? currentVersion, string? targetVersion, CancellationToken cancellationToken)
        {
            return await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = @"query GetSteppedProductSoftwareByDeviceId(
                $pid: String!,
                $currentVersion: String,
                $targetVersion: String
                ) {
                getSteppedProductSoftwareByDeviceId(
                    query: {
                        pid: $pid
                        currentVersion: $currentVersion
                        targetVersion: $targetVersion
                        }
                        )
                    {
                    productSoftware {
                    id
                    productBuild {
                        archiveUrl
                        version
                        url
                        rules {
                        document
                        releaseNotes
                        }
                    }
                    }
                    steppedUpgradeVersionList
                    isExplicitTarget
                }
               }",
                Variables = new
                {
                    pid,
                    currentVersion,
                    targetVersion
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Components are projected to anonymous objects with only name and version. This makes the
        /// serialized variable exactly the two fields the server input expects, nested under
        /// components.
        /// </summary>
        public async Task<MatchedFirmwareResponse> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string? version, CancellationToken cancellationToken)
        {
            var deviceComponents = deviceComponentsJson.Select(component => new
            {
                name = component.Name,
                version = component.Version
            }).ToList();
            return await ExecuteQueryAsync<MatchedFirmwareResponse>(new GraphQLRequest
            {
                Query = @"query GetSyraRixMatchedVersion(
            $deviceComponents: DeviceComponents,
            $pid: String!,
            $version: String
            ) {
                getSyraRixMatchedVersion(
                    query: {
                    deviceComponents: $deviceComponents,
                    pid: $pid,
                    version: $version
                    }
                )
                }",
                Variables = new
                {
                    deviceComponents = new
                    {
                        components = deviceComponents
                    },
                    pid,
                    version
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The method pages through all software releases 50 at a time, following endCursor until
        /// hasNextPage is false. It merges every page's edges into one response. A null cursor on
        /// the first request asks for the first page.
        /// </summary>
        public async Task<FirmwareResponse> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken)
        {
            FirmwareResponse? finalResult = null;
            string? endCursor = null;
            // The release-channel fallback may run only on the first page. Later pages reuse
            // whatever availableProductSoftware the first page produced.
            bool firstIteration = true;
            FirmwareResponse result;

            do
            {
                result = await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
                {
                    Query = @"query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        limit: 50
                        cursor: $cursor
                    }
                ) {
                    pageInfo {
                        endCursor
                        hasNextPage
                    }
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                    document
                                }
                            }
                        }
                    }
                }
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    version
                }
            }
        }",
                    Variables = new
                    {
                        id = pid,
                        cursor = endCursor,
                        releaseChannel = releaseChannel
                    }
                }, cancellationToken).ConfigureAwait(false);

                // Only perform fallback for the first call
                if (firstIteration && result.HardwareProduct.AvailableProductSoftware == null && releaseChannel != null)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Fallback execution of GetAllFirmwareVersionsAsync for pid: {Pid}", pid);
                    }

                    result = await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
                    {
                        Query = @"query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        limit: 50
                        cursor: $cursor
                    }
                ) {
                    pageInfo {
                        endCursor
                        hasNextPage
                    }
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                    document
                                }
                            }
                        }
                    }
                }
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    version
                }
            }
        }",
                        Variables = new
                        {
                            id = pid,
                            cursor = endCursor,
                            releaseChannel = (string?)null
                        }
                    }, cancellationToken).ConfigureAwait(false);
                }

                // The cursor is saved before the loop condition so that the next iteration
                // requests the page after this one.
                endCursor = result.HardwareProduct.SoftwareReleases.PageInfo.EndCursor;

                // The first page supplies the whole returned object, including its pageInfo and
                // availableProductSoftware. Later pages add only their edges, so the returned
                // pageInfo describes page one.
                if (finalResult == null)
                {
                    // Work on a copy so the cached first page is never changed by the appends below.
                    finalResult = JsonSerializer.Deserialize<FirmwareResponse>(JsonSerializer.Serialize(result, DefaultJsonOptions.Deserialize), DefaultJsonOptions.Deserialize);
                }
                else
                {
                    // Appending changes only the copied first page. Each later page's own result
                    // object is not changed.
                    finalResult!.HardwareProduct.SoftwareReleases.Edges.AddRange(result.HardwareProduct.SoftwareReleases.Edges);
                }

                firstIteration = false;
            } while (result.HardwareProduct.SoftwareReleases.PageInfo.HasNextPage);
            // For a product with 120 releases, three requests return 50, 50 and 20 edges, and this
            // object holds all 120.
            return finalResult;
        }

        /// <summary>
        /// The equality filter on version returns the matching releases as edges. An unknown
        /// version gives an empty edge list rather than an error.
        /// </summary>
        public async Task<FirmwareResponse> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
        {
            return await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = @"query HardwareProducts($id: ID!, $version: String!) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        filter: [
                            { value: $version, field: version, comparisonOperator: EQUAL }
                        ]
                    }
                ) {
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                }
                            }
                        }
                    }
                }
            }
        }",
                Variables = new
                {
                    id = pid,
                    version = firmwareVersion
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The query requests only the version and the rules document, so other fields of the
        /// returned FirmwareResponse stay unset.
        /// </summary>
        public async Task<FirmwareResponse> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
        {
            return await ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = @"query HardwareProducts($id: ID!, $version: String!) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        filter: [
                            { value: $version, field: version, comparisonOperator: EQUAL }
                        ]
                    }
                ) {
                    edges {
                        node {
                            version
                            productBuild {
                                rules {
                                    document
                                }
                            }
                        }
                    }
                }}}",
                Variables = new
                {
                    id = pid,
                    version = firmwareVersion
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// With no variables, every call builds the same request and goes through the query cache
        /// like the other queries.
        /// </summary>
        public async Task<RootGetMyIp> GetMyPublicIpAsync(CancellationToken cancellationToken)
        {
            return await ExecuteQueryAsync<RootGetMyIp>(new GraphQLRequest
            {
                Query = @"query {
            getMyIp {
                ip
            }
        }"
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The token and tenant token travel as GraphQL variables. The mutation log in
        /// ExecuteMutationAsync records only the query text, so these values are not logged there.
        /// </summary>
        public async Task<RegisteredDeviceModelRootObject> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken)
        {
            // Mutations use the same retry policy as queries, so a registration whose send throws
            // is sent again up to the computed retry count.
            return await ExecuteMutationAsync<RegisteredDeviceModelRootObject>(new GraphQLRequest
            {
                Query = @"mutation registerMTRDevice($deviceId: String!, $deviceName: String!, $sipMailbox: String!, $token: String!, $tenantToken: String!, $roomType: String!) {
            registerMTRDevice(device: { deviceId: $deviceId, deviceName: $deviceName, sipMailbox: $sipMailbox, token: $token, tenantToken: $tenantToken, roomType: $roomType}) {
                error
                success
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }",
                Variables = new
                {
                    deviceId,
                    deviceName,
                    sipMailbox,
                    token,
                    tenantToken,
                    roomType
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only cancellation and GraphQlQueryException are turned into a null result, and any other
        /// exception propagates. Up to 50 product images are requested.
        /// </summary>
        public async Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken)
        {
            try
            {
                var productCatalogResponse = await ExecuteQueryAsync<ProductCatalogResponse>(new GraphQLRequest
                {
                    Query = @"query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {
            hardwareProduct(id: $hardwareProductId) {
                name
                metadata {
                    quickStartUrl
                    userGuideUrl
                }
                productImages(params: $parameters) {
                    edges {
                        node {
                            url
                            tags {
                                key
                                value
                            }
                        }
                    }
                }
                hardwareModel {
                    launchDate
                    endOfLifeDate
                    supportedByClients {
                          productId
                          version
                        }
                } 
            }
        }",
                    Variables = new
                    {
                        hardwareProductId = pid,
                        parameters = new
                        {
                            limit = 50
                        }
                    }
                }, cancellationToken).ConfigureAwait(false);

                // A missing name is logged as an error, but the response is still returned to the
                // caller.
                if (productCatalogResponse.HardwareProduct.Name == null)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("GetDeviceCatalogDataAsync failed for pid: {Pid}", pid);
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Result name for device with pid: {Pid} is: {Name}", pid, productCatalogResponse.HardwareProduct.Name);
                    }
                }

                return productCatalogResponse;
            }
            catch (OperationCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("GetDeviceCatalogDataAsync timed out for device with LensProductId: {Pid}", pid);
                }
            }
            catch (GraphQlQueryException ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "GetDeviceCatalogDataAsync error executing query: {Error}", ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// This call carries no bearer token, and the tenant token in the variables is what the
        /// request relies on.
        /// </summary>
        public async Task<RegisteredEndUserDeviceForTenantModelRootObject> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken)
        {
            return await ExecuteMutationAsync<RegisteredEndUserDeviceForTenantModelRootObject>(new GraphQLRequest
            {
                Query = @"mutation registerEndUserDeviceForTenant($deviceId: String, $tenantToken: String) {
            registerEndUserDeviceForTenant(registerRequest: { deviceId: $deviceId, tenantToken: $tenantToken }) {
                success
                error
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }",
                Variables = new
                {
                    deviceId,
                    tenantToken
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This call sends the user's JWT as a bearer header, unlike the tenant-token registration
        /// above.
        /// </summary>
        public async Task<RegisteredEndUserDeviceModelRootObject> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken)
        {
            GraphQLHttpRequestWithAuthSupport graphQlHttpRequest = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"mutation registerEndUserDevice($deviceId: String, $tenantId: String) {
            registerEndUserDevice(device: { deviceId: $deviceId, tenantId: $tenantId }) {
                success
                error
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }",
                Variables = new
                {
                    deviceId,
                    tenantId
                }
            };
            return await ExecuteMutationAsync<RegisteredEndUserDeviceModelRootObject>(graphQlHttpRequest, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// There is no catch here, so cancellation or GraphQlQueryException reaches the caller.
        /// </summary>
        public async Task<ClientCredentialsFromTenantTokenModelRootObject> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken)
        {
            return await ExecuteMutationAsync<ClientCredentialsFromTenantTokenModelRootObject>(new GraphQLRequest
            {
                Query = @"mutation clientCredentialsFromTenantToken($tenantToken: String!) {
            clientCredentialsFromTenantToken(tenantToken: $tenantToken) {
                id
                secret
            }
        }",
                Variables = new
                {
                    tenantToken
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// All four values are sent as required strings. The server's public key and vector come
        /// back in the result.
        /// </summary>
        public async Task<ExchangePublicKeyModelRootObject> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken)
        {
            return await ExecuteMutationAsync<ExchangePublicKeyModelRootObject>(new GraphQLRequest
            {
                Query = @"mutation exchangePublicKey($clientVector: String!, $clientPublicKey: String!, $userOID: String!, $tenantToken: String!) {
            exchangePublicKey(clientVector: $clientVector, clientPublicKey: $clientPublicKey, userOID: $userOID, tenantToken: $tenantToken) {
                success
                serverPublicKey
                serverVector
            }
        }",
                Variables = new
                {
                    clientVector,
                    clientPublicKey,
                    userOID,
                    tenantToken
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Every exception is caught, including cancellation, and turned into null. A response that
        /// deserializes to null also gives null.
        /// </summary>
        public async Task<UserInvites?> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken)
        {
            GraphQLHttpRequestWithAuthSupport query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"
        query {
            userInvites {
                invites {
                    id
                    email
                    created_at
                    resource_id
                    resource_type
                    role_name
                    invited_by_accessor_id
                    invited_by_email
                    tenant_name
                    accepted_at
                }
            }
        }"
            };

            try
            {
                // The null-conditional covers a data payload that deserialized to null, which
                // ExecuteQueryAsync returns without caching.
                return (await ExecuteQueryAsync<UserInvitesResponse>(query, cancellationToken))?.UserInvites;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error occurred while getting pending invites.");
                }
                return null;
            }
        }

        /// <summary>
        /// On success the result carries the server's invite id and a null error. On any failure it
        /// carries the requested id and the exception message.
        /// </summary>
        public async Task<InvitationResult> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
        {
            GraphQLHttpRequestWithAuthSupport query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"
        mutation acceptUserInvite($code: ID!) {
            acceptUserInvite(code: $code) {
                invite {
                    id
                    resource_id
                }
            }
        }",
                Variables = new
                {
                    code = id
                }
            };

            try
            {
                var response = await ExecuteMutationAsync<TenantAccessorAcceptUserInviteResponse>(query, cancellationToken);
                // If the response has no invite, this line throws. The catch below reports that
                // like a failed call, with the requested id.
                var acceptedId = response.UserInviteData.Invite.Id;
                return new InvitationResult(acceptedId, null);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error accepting invite with id: {Id}", id);
                }
                return new InvitationResult(id, ex.Message);
            }
        }

        /// <summary>
        /// Unlike accept, this method uses null-conditionals, so a response without invite data
        /// yields a null id with a null error. The failure message is fixed text and does not
        /// include the exception's message.
        /// </summary>
        public async Task<InvitationResult> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
        {
            GraphQLHttpRequestWithAuthSupport query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"
        mutation rejectUserInvite($code: ID!) {
            rejectUserInvite(code: $code) {
                invite {
                    id
                }
            }   
        }",
                Variables = new
                {
                    code = id
                }
            };

            try
            {
                var response = await ExecuteMutationAsync<TenantAccessorDeclineUserInviteResponse>(query, cancellationToken);
                return new InvitationResult(response?.UserInviteData?.Invite?.Id, null);
            }
            catch (Exception ex)
            {
                string errorMessage = $"Error declining invite with id: {id}";
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, errorMessage);
                }
                return new InvitationResult(id, errorMessage);
            }
        }

        /// <summary>
        /// The catch behaviour is the same as in GetDeviceCatalogDataAsync, but this query asks
        /// only for the name and up to 50 images.
        /// </summary>
        public async Task<ProductImagesCatalogResponse?> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken)
        {
            try
            {
                var productCatalogResponse = await ExecuteQueryAsync<ProductImagesCatalogResponse>(new GraphQLRequest
                {
                    Query = @"
        query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {
            hardwareProduct(id: $hardwareProductId) {
                name
                productImages(params: $parameters) {
                    edges {
                        node {
                            url
                            tags {
                                key
                                value
                            }
                        }
                    }
                }
            }
        }",
                    Variables = new
                    {
                        hardwareProductId = pid,
                        parameters = new
                        {
                            limit = 50
                        }
                    }
                }, cancellationToken).ConfigureAwait(false);

                if (productCatalogResponse.HardwareProduct.Name == null)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("GetProductImagesDataAsync failed for pid: {Pid}", pid);
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Result name for device with pid: {Pid} is: {Name}", pid, productCatalogResponse.HardwareProduct.Name);
                    }
                }

                return productCatalogResponse;
            }
            catch (OperationCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("GetProductImagesDataAsync timed out for device with LensProductId: {Pid}", pid);
                }
            }
            catch (GraphQlQueryException ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "GetProductImagesDataAsync error executing query: {Error}", ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// The firmware version is sent under the variable name version. Null pid or version are
        /// allowed by the query signature.
        /// </summary>
        public async Task<GlobalSettingsResponse> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
        {
            return await ExecuteQueryAsync<GlobalSettingsResponse>(new GraphQLRequest
            {
                Query = @"
        query GlobalSettings($pid: String, $version: String) {
            globalSettings(pid: $pid, version: $version) {
                label {
                    text
                }
            }
        }",
                Variables = new
                {
                    pid,
                    version = firmwareVersion
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Serves from cache when possible. Otherwise it sends with retries, throws on the
        /// response's errors, and caches only non-null results, so a null deserialization is
        /// re-queried next time. Cancellation is rethrown as-is, and every other failure is wrapped
        /// in GraphQlQueryException.
        /// </summary>
        private async Task<T> ExecuteQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            // This short id is put in every log line and exception message of this one call so
            // they can be matched.
            string id = Identifier.New(8);

            // The lookup happens before the try block, so a cache hit skips the start log, the
            // retry policy and the network.
            string cacheKey = CacheConfigurationProvider.GenerateCacheKey(request);

            if (cache.TryGetValue(cacheKey, out T? cachedResult))
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace("[{QueryId}] Cache exists for query: {Query}", id, request.Query);
                }
                return cachedResult;
            }

            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("[{QueryId}] Starting execution of GraphQL query: {Query} using variables: {Variables}", id, request.Query, request.Variables);
                }

                // The caller's token is passed to the policy. Each attempt gets its own token from
                // the timeout policy, which the send must use.
                var polly_response = await mutationRetryPolicy.ExecuteAsync(async (ct) =>
                {
                    return await graphQLClient.SendQueryAsync<dynamic>(request, ct);
                }, cancellationToken);

                // Error checking must happen before deserialization, because an error response is
                // returned as it is.
                ThrowIfResponseHasErrors(polly_response, id);
                // The literal JSON null deserializes to null for a reference type, and such a
                // result is returned but not cached.
                var responseData = DeserializeResponse<T>(polly_response);

                if (responseData != null)
                {
                    // The query text is passed with the key. The cached value is the deserialized
                    // object itself, so a caller that changes it changes what later hits return,
                    // which is why the paging method copies.
                    cache.Set(request.Query, cacheKey, responseData);
                }

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("[{QueryId}] Query executed successfully with response[{PrintableResponse}]", id, PrintableResponse(polly_response));
                }

                return responseData;
            }
            catch (OperationCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("[{QueryId}] GraphQL query execution canceled", id);
                }
                throw;
            }
            catch (Exception ex)
            {
                // This branch wraps the server errors, the policy's final exception after retries
                // run out, and deserialization failures alike.
                var message = $"[{id}] GraphQL response contains errors or cannot be parsed: {ex.Message}";
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, message);
                }

                throw new GraphQlQueryException(message, ex);
            }
        }

        /// <summary>
        /// The flow matches ExecuteQueryAsync without any cache step, so each call reaches the
        /// server. Its start log records only the mutation text and leaves out the variables.
        /// </summary>
        private async Task<T> ExecuteMutationAsync<T>(GraphQLRequest mutation, CancellationToken cancellationToken)
        {
            string id = Identifier.New(8);
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("[{MutationId}] Starting execution of GraphQL mutation: {Mutation}", id, mutation.Query);
                }

                var polly_response = await mutationRetryPolicy.ExecuteAsync(async (ct) =>
                {
                    return await graphQLClient.SendMutationAsync<dynamic>(mutation, ct);
                }, cancellationToken);

                // Errors are checked before deserializing, because the policy returns an error
                // response as it is.
                ThrowIfResponseHasErrors(polly_response, id);
                var response = DeserializeResponse<T>(polly_response);

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("[{MutationId}] Mutation executed successfully with response[{PrintableResponse}]", id, PrintableResponse(polly_response));
                }
                return response;
            }
            catch (OperationCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("[{MutationId}] GraphQL mutation execution canceled", id);
                }
                throw;
            }
            catch (Exception ex)
            {
                var message = $"[{id}] GraphQL response contains errors or cannot be parsed: {ex.Message}";
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, message);
                }

                throw new GraphQlQueryException(message, ex);
            }
        }

        /// <summary>
        /// A null or empty Errors array passes. Otherwise every message goes on its own line, so
        /// errors "A" and "B" become "Errors:", "A", "B" joined by newlines, with the trailing
        /// newline trimmed. The plain Exception is wrapped by the caller's catch.
        /// </summary>
        private static void ThrowIfResponseHasErrors(GraphQLResponse<dynamic> response, string id)
        {
            if (response.Errors != null && response.Errors.Length > 0)
            {
                StringBuilder message = new StringBuilder();
                message.AppendLine("Errors:");
                foreach (var error in response.Errors)
                {
                    message.AppendLine(error.Message);
                }
                throw new Exception(message.ToString().Trim());
            }
        }

        private static T DeserializeResponse<T>(GraphQLResponse<dynamic> response)
        {
            // The data is turned into JSON text through its own ToString and parsed again into T.
            // A missing data payload makes this line throw, and the caller wraps that as a parse
            // failure.
            string data = response.Data.ToString();
            return JsonSerializer.Deserialize<T>(data, DefaultJsonOptions.Deserialize);
        }

        /// <summary>
        /// The whole response, errors included, is serialized with indentation. Properties named in
        /// the sensitive list are replaced by asterisks. New serializer options are built on every
        /// call.
        /// </summary>
        private static string PrintableResponse(GraphQLResponse<dynamic> response)
        {
            return JsonSerializer.Serialize(response, new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = {
                    new Utilities.Json.JsonPropertyMaskingConverter(Utilities.Logging.SensitiveDataProperties.PropertiesToMask, "******")
                }
            });
        }
    }
}
