/*
 * Groups cloud-connection settings: endpoints, GraphQL retry and timeout timings, update
 * postponement, policy loop timings and memory cache rules. Strings default to empty and the two
 * nested objects to null; GraphQL backoff defaults to 600 seconds and its retry window to 168
 * hours, one week.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class LensOptions
{
    public string GlobalDeviceEndpoint { get; set; } = string.Empty;

    public string ProductCatalogPath { get; set; } = string.Empty;

    /// <summary>
    /// The cloud's GraphQL endpoint that GraphQlQuery asks.
    /// </summary>
    public string GraphQlEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// The cloud's OAuth token endpoint that LensAuth posts client credentials to.
    /// </summary>
    public string AuthTokenEndpoint { get; set; } = string.Empty;

    public double DeviceRegistrationRetryIntervalInSeconds { get; set; }

    public double GraphQlRetryIntervalInSeconds { get; set; }

    public double GraphQlMaxBackoffSeconds { get; set; } = 600;

    public double GraphQlRetryWindowInHours { get; set; } = 168;

    public double PostponeDfuInHours { get; set; }

    public double PostponeSoftwareUpdateInHours { get; set; }

    /// <summary>
    /// Null unless set, so readers need a null check.
    /// </summary>
    public PolicyRegistration? PolicyRegistration { get; set; }

    public bool DisableCloudConnectivity { get; set; }

    public int GraphQlTimeoutInSeconds { get; set; }

    public double ProductCatalogDataCacheLifetimeInDays { get; set; }

    public double LensMessagingLoopIntervalInSeconds { get; set; }

    public MemoryCacheConfiguration? MemoryCacheConfiguration { get; set; }
}

public class PolicyRegistration
{
    public double LoopIntervalInSeconds { get; set; }
    public double ResponseTimeoutInSeconds { get; set; }
}

public class MemoryCacheConfiguration
{
    /// <summary>
    /// Both lists start empty rather than null, so they can be iterated when nothing is set.
    /// </summary>
    public List<string> ExcludeContaining { get; set; } = [];
    public List<DurationRule> DurationRules { get; set; } = [];
    /// <summary>
    /// Typed as TimeSpan, so it holds a whole duration rather than a count of hours; the same holds
    /// for DurationInHours below.
    /// </summary>
    public TimeSpan DefaultDurationInHours { get; set; }
    public bool EnableMemoryTracking { get; set; }
}

public class DurationRule
{
    public string ContainsName { get; set; } = string.Empty;
    public TimeSpan DurationInHours { get; set; }
}
