namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

/// <summary>
/// The cache of query answers, each kept as long as its query's rule says.
/// </summary>
public interface ITrackableMemoryCache
{
	void Set<T>(string query, string key, T value);

	bool TryGetValue<T>(object key, out T value);
}
