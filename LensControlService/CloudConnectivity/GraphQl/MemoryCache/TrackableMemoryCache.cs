/*
 * Wraps an IMemoryCache so that each store takes its lifetime from the cache configuration. Set
 * skips queries whose duration is null or exactly zero hours; otherwise it stores the value with
 * that expiration measured from now and, when tracking is on, logs the change in GC heap size.
 * TryGetValue passes straight through to the inner cache and casts the stored object to the
 * requested type.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

public class TrackableMemoryCache : ITrackableMemoryCache
{
	private readonly IMemoryCache innerCache;
	private readonly ILogger<TrackableMemoryCache> logger;
	private readonly ICacheConfigurationProvider cacheConfigurationProvider;

	public TrackableMemoryCache(IMemoryCache innerCache, ILogger<TrackableMemoryCache> logger, ICacheConfigurationProvider cacheConfigurationProvider)
	{
		this.innerCache = innerCache;
		this.logger = logger;
		this.cacheConfigurationProvider = cacheConfigurationProvider;
	}

	public void Set<T>(string query, string key, T value)
	{
			// Tracking needs both the configuration flag and Information-level logging, so memory
			// is never sampled when nothing would be logged.
			bool trackingEnabled = cacheConfigurationProvider.IsMemoryTrackingEnabled && logger.IsEnabled(LogLevel.Information);
			TimeSpan? cacheDuration = cacheConfigurationProvider.GetCacheDurationForQuery(query);

			// Only an exact zero is skipped. For example, a 30-minute duration has TotalHours 0.5
			// and is still cached.
			if (cacheDuration is null or { TotalHours: 0 })
			{
					if (logger.IsEnabled(LogLevel.Debug))
					{
							logger.LogDebug("Skipping cache for key '" + key + "' due to exclusion rules.");
					}
					return;
			}

			long beforeUsed = 0;
			if (trackingEnabled)
			{
					// GetTotalMemory(false) does not force a collection, so the logged delta is
					// approximate and can come out negative if a GC runs between the two readings.
					beforeUsed = GC.GetTotalMemory(false);
			}

			// Passing a TimeSpan sets an absolute expiration relative to now, so reading the entry
			// does not extend its life.
			innerCache.Set(key, value, cacheDuration.Value);

			if (trackingEnabled)
			{
					long afterUsed = GC.GetTotalMemory(false);
					long deltaUsed = afterUsed - beforeUsed;
					logger.LogInformation($"Cached key '{key}' with expiration {cacheDuration.Value}. " +
																$"Memory increased by {deltaUsed} bytes. Current usage: {afterUsed} bytes.");
			}
	}

	public bool TryGetValue<T>(object key, out T value)
	{
		var found = innerCache.TryGetValue(key, out var obj);
		// The cast throws InvalidCastException when the stored object is not a T, for example when
		// the same key was stored with a different type.
		value = found ? (T)obj! : default!;
		return found;
	}
}
