/*
 * Registers the GraphQL catalog query with its supporting cache and channel services as
 * singletons, so every consumer shares one cache and one GraphQL client.
 */
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.MemoryCache;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// The cloud catalog: GraphQlQuery on a GraphQL client at Lens:GraphQlEndpoint, with its
    /// answers cached as Lens:MemoryCacheConfiguration says.
    /// </summary>
    public static IServiceCollection UseGraphQlQuery(this IServiceCollection services, IConfiguration configuration)
    {
        // The cache options are bound from configuration, but the endpoint is read from
        // LensOptions only when the client is first resolved. If the endpoint is null or not an
        // absolute URI, new Uri throws at that first use, not at registration. The single
        // HttpClient lives as long as the singleton client.
        return services.Configure<MemoryCacheConfiguration>(configuration.GetSection("Lens:MemoryCacheConfiguration"))
            .AddMemoryCache()
            .AddSingleton<ICacheConfigurationProvider, CacheConfigurationProvider>()
            .AddSingleton<ITrackableMemoryCache, TrackableMemoryCache>()
            .AddSingleton<IChannelProvider, ChannelProvider>()
            .AddSingleton<IGraphQLClient>(provider => new GraphQLHttpClient(
                new GraphQLHttpClientOptions { EndPoint = new Uri(provider.GetRequiredService<IOptions<LensOptions>>().Value.GraphQlEndpoint) },
                new SystemTextJsonSerializer(),
                new HttpClient()))
            .AddSingleton<IGraphQlQuery, GraphQlQuery>();
    }
}
