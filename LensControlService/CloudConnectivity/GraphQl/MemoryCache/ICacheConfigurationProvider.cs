namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

/// <summary>
/// How long the answer of a query is kept, from the configured rules.
/// </summary>
public interface ICacheConfigurationProvider
{
	bool IsMemoryTrackingEnabled { get; }

	TimeSpan? GetCacheDurationForQuery(string query);
}
