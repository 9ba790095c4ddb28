using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;
using LensControlService.Utilities.Logging;

namespace LensControlService.Utilities;

/// <summary>
/// The serializer settings shared by the service and its clients.
/// </summary>
public static class DefaultJsonOptions
{
    public static readonly JsonSerializerOptions Serialize = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static readonly JsonSerializerOptions Deserialize = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Writes the sensitive properties masked.
    /// </summary>
    public static readonly JsonSerializerOptions SerializeForLogs = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonPropertyMaskingConverter(SensitiveDataProperties.PropertiesToMask) }
    };

    /// <summary>
    /// The cloud sends every value of a key/value pair as a string.
    /// </summary>
    public static readonly JsonSerializerOptions DeserializeLensCloudStringKeyValuePairs = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new StringToNullableBooleanConverter() }
    };

    public static readonly JsonSerializerOptions DeserializeFromLens = Deserialize;

    public static readonly JsonSerializerOptions SerializeForDeviceBus = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static readonly JsonNodeOptions NodeParse = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
