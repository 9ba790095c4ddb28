/*
 * Checks, with no network, the rules the cloud catalog rests on. CacheRules builds the one cache
 * configuration that both the cache tests and Query use. CloudHandler answers every GraphQL
 * request with one fixed body and status, and keeps each request it was sent. Query connects a
 * GraphQlQuery to that handler, a new temporary database and a cache. The query tests count the
 * handler's requests and the QueryFailed reports to tell an error answer from a failed send; the
 * support-state test calls SupportDeviceDataProcessor.Process directly.
 */
using System.Net;
using System.Text;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.MemoryCache;
using LensControlService.Database;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The rules that the cloud catalog rests on: what is cached and for how long, which failed
/// queries are retried and reported, which requests carry a token, and the device's support state.
/// </summary>
public class CloudCatalogRulesTests
{
    /// <summary>
    /// The duration rules are ordered: "hardwareProduct" (1 h) comes before the broader "product"
    /// (2 h), which is what lets a test show that the first matching rule wins. The caller passes
    /// the default, so it decides whether unmatched queries are kept (3 h) or dropped (zero).
    /// </summary>
    private static CacheConfigurationProvider CacheRules(TimeSpan defaultDuration) => new(Options.Create(new MemoryCacheConfiguration
    {
        ExcludeContaining = ["userInvites"],
        DurationRules = [new() { ContainsName = "hardwareProduct", DurationInHours = TimeSpan.FromHours(1) }, new() { ContainsName = "product", DurationInHours = TimeSpan.FromHours(2) }],
        DefaultDurationInHours = defaultDuration
    }));

    [Fact]
    public void ExclusionsBeatRulesTheFirstMatchingRuleWinsAndTheKeyFollowsTheVariables()
    {
        var rules = CacheRules(TimeSpan.FromHours(3));

        // This query also contains "hardwareProduct", yet because it contains "userInvites" it
        // gets no duration at all.
        Assert.Null(rules.GetCacheDurationForQuery("query { userInvites { hardwareProduct } }"));
        // This query contains "hardwareProduct" and, through "productImages", also "product";
        // getting 1 h rather than 2 h shows that the earlier rule is taken.
        Assert.Equal(TimeSpan.FromHours(1), rules.GetCacheDurationForQuery("query { hardwareProduct(id: $id) { productImages } }"));
        // No rule matches here, so the 3 h default passed to CacheRules applies.
        Assert.Equal(TimeSpan.FromHours(3), rules.GetCacheDurationForQuery("query { getMyIp { ip } }"));
        // The query text is the same and only the variables differ, so the keys must differ for
        // answers about different ids to be stored apart.
        Assert.NotEqual(CacheConfigurationProvider.GenerateCacheKey(new GraphQLRequest { Query = "q", Variables = new { id = "AC28" } }),
            CacheConfigurationProvider.GenerateCacheKey(new GraphQLRequest { Query = "q", Variables = new { id = "AC29" } }));
    }

    [Fact]
    public void TheCacheSkipsExcludedAndZeroDurationQueries()
    {
        // The default is zero here, so a query that no rule names is not kept.
        var cache = new TrackableMemoryCache(new MemoryCache(new MemoryCacheOptions()), NullLogger<TrackableMemoryCache>.Instance, CacheRules(TimeSpan.Zero));

        // The arguments are query, key, value: the query text picks the duration, and TryGetValue
        // looks the entry up by the key.
        cache.Set("query { userInvites }", "excluded", "x");
        cache.Set("query { getMyIp }", "zero", "x");
        cache.Set("query { hardwareProduct }", "kept", "x");

        Assert.False(cache.TryGetValue<string>("excluded", out _));
        Assert.False(cache.TryGetValue<string>("zero", out _));
        Assert.True(cache.TryGetValue<string>("kept", out var kept));
        Assert.Equal("x", kept);
    }

    /// <summary>
    /// Answers every request with the same body and keeps the requests.
    /// </summary>
    private sealed class CloudHandler(string answer, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        /// <summary>
        /// Kept under a lock because sends may overlap; the tests read Count and the indexes only
        /// after their queries have finished.
        /// </summary>
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Requests)
            {
                Requests.Add(request);
            }

            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") });
        }
    }

    private static GraphQlQuery Query(CloudHandler handler)
    {
        // Retrying every 1 s within a window of 1.5 / 3600 h = 1.5 s keeps the retry test short:
        // with the cloud unavailable, it expects two sends, the first one and one retry.
        var lensOptions = new LensOptions { GraphQlTimeoutInSeconds = 10, GraphQlRetryIntervalInSeconds = 1, GraphQlRetryWindowInHours = 1.5 / 3600 };
        var client = new GraphQLHttpClient(new GraphQLHttpClientOptions { EndPoint = new Uri("http://cloud.test/graphql") }, new SystemTextJsonSerializer(), new HttpClient(handler));
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance,
            Options.Create(new ConstantsOptions { ServiceProgramDataPath = Directory.CreateTempSubdirectory().FullName }));
        var cache = new TrackableMemoryCache(new MemoryCache(new MemoryCacheOptions()), NullLogger<TrackableMemoryCache>.Instance, CacheRules(TimeSpan.Zero));
        return new GraphQlQuery(NullLogger<GraphQlQuery>.Instance, Options.Create(lensOptions), client, new ChannelProvider(database), cache);
    }

    [Fact]
    public async Task AnErrorAnswerFailsAtOnceAFailedSendIsRetriedAndTheCatalogGivesNothing()
    {
        // A 200 answer with an errors list set: the failure comes from the cloud's answer, not
        // from the transport.
        var handler = new CloudHandler("""{"data":null,"errors":[{"message":"Hardware product X not found"}]}""");
        var query = Query(handler);
        var failures = new List<string?>();
        query.QueryFailed += failures.Add;

        var exception = await Assert.ThrowsAsync<GraphQlQueryException>(() => query.GetFirmwareInfoByVersionAsync("X", "1.0", CancellationToken.None));
        Assert.Contains("Hardware product X not found", exception.Message);
        // One request and no QueryFailed: an error answer is neither retried nor reported.
        Assert.Single(handler.Requests);
        Assert.Empty(failures);

        // The catalog call turns the same error answer into null instead of an exception, after
        // sending one request of its own.
        Assert.Null(await query.GetDeviceCatalogDataAsync("X", CancellationToken.None));
        Assert.Equal(2, handler.Requests.Count);

        var unavailable = new CloudHandler("", HttpStatusCode.ServiceUnavailable);
        query = Query(unavailable);
        query.QueryFailed += failures.Add;
        await Assert.ThrowsAsync<GraphQlQueryException>(() => query.GetFirmwareInfoByVersionAsync("X", "1.0", CancellationToken.None));
        Assert.Equal(2, unavailable.Requests.Count);
        Assert.Single(failures);
    }

    [Fact]
    public async Task OnlyPerUserQueriesCarryTheirToken()
    {
        // Both calls get this same getMyIp body; the test checks only their request headers.
        var handler = new CloudHandler("""{"data":{"getMyIp":{"ip":"127.0.0.1"}}}""");
        var query = Query(handler);

        await query.GetCallUsageAsync("user-jwt", "tenant", DateTime.UtcNow.AddDays(-7), DateTime.UtcNow, CancellationToken.None);
        await query.GetMyPublicIpAsync(CancellationToken.None);

        // Requests[0] is the call-usage query, which carries the user's JWT as a Bearer token; the
        // public-IP query has no Authorization header.
        Assert.Equal("Bearer user-jwt", handler.Requests[0].Headers.Authorization?.ToString());
        Assert.Null(handler.Requests[1].Headers.Authorization);
    }

    [Fact]
    public void TheSupportStateFollowsTheLaunchTheEndOfLifeAndTheDesktopVersion()
    {
        // The desktop client entry lists 2.0.0; the second argument to Process is the version
        // compared with it, and 3.0.0 meets it while 1.0.0 does not.
        var desktop = new List<SupportedByClient> { new() { ProductId = "lens-desktop-windows", Version = "2.0.0" } };
        var launched = DateTime.UtcNow.AddYears(-1);

        Assert.Equal(DeviceSupportState.Released, SupportDeviceDataProcessor.Process(new HardwareModel(), "1.0.0").State);
        Assert.Equal(DeviceSupportState.Prerelease, SupportDeviceDataProcessor.Process(new HardwareModel { LaunchDate = DateTime.UtcNow.AddDays(30), SupportedByClients = desktop }, "3.0.0").State);
        // Launched a year ago with its end of life yesterday, so it is end of life even though
        // 3.0.0 meets the listed version.
        Assert.Equal(DeviceSupportState.EndOfLife, SupportDeviceDataProcessor.Process(new HardwareModel { LaunchDate = launched, EndOfLifeDate = DateTime.UtcNow.AddDays(-1), SupportedByClients = desktop }, "3.0.0").State);
        // Launched and not ended, but 1.0.0 is below the listed 2.0.0, so an update is required.
        Assert.Equal(DeviceSupportState.ReleasedUpdateRequired, SupportDeviceDataProcessor.Process(new HardwareModel { LaunchDate = launched, SupportedByClients = desktop }, "1.0.0").State);
    }
}
