/*
 * Turns MemoryCacheConfiguration into caching decisions for GraphQL queries and derives cache keys
 * from requests. A key is the Base64 SHA-256 of the query text followed by its serialized
 * variables, so an identical query with identically serialized variables reuses the same entry.
 * Durations are chosen in this order: exclusion substrings first, then the first matching duration
 * rule, then the default.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GraphQL;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;

namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

public class CacheConfigurationProvider : ICacheConfigurationProvider
{
	private readonly MemoryCacheConfiguration settings;

	public CacheConfigurationProvider(IOptions<MemoryCacheConfiguration> options)
	{
		settings = options.Value;
		// Copied once at construction, so later changes to the options are not reflected here.
		IsMemoryTrackingEnabled = options.Value.EnableMemoryTracking;
	}

	public bool IsMemoryTrackingEnabled { get; private set; }
	/// <summary>
	/// The 32-byte SHA-256 digest always encodes to a 44-character Base64 string, however long the
	/// query is. Requests without variables hash the query text alone.
	/// </summary>
	public static string GenerateCacheKey(GraphQLRequest request)
	{
			var keyBuilder = new StringBuilder();

			keyBuilder.Append(request.Query);

			if (request.Variables != null)
			{
					var variablesSerialized = JsonSerializer.Serialize(request.Variables, DefaultJsonOptions.Serialize);
					keyBuilder.Append(variablesSerialized);
			}

			var rawKey = keyBuilder.ToString();
			var hashedBytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawKey));
			return Convert.ToBase64String(hashedBytes);
	}

	/// <summary>
	/// A null result means "do not cache". A query containing any excluded substring returns null
	/// even when a duration rule would also match. Among the rules, list order decides which one
	/// applies, and all matching ignores case.
	/// </summary>
	public TimeSpan? GetCacheDurationForQuery(string query)
	{
		if (settings.ExcludeContaining.Any(exclude => query.Contains(exclude, StringComparison.OrdinalIgnoreCase)))
		{
			return null;
		}

		foreach (DurationRule rule in settings.DurationRules)
		{
			if (query.Contains(rule.ContainsName, StringComparison.OrdinalIgnoreCase))
			{
				return rule.DurationInHours;
			}
		}

		return settings.DefaultDurationInHours;
	}
}
