// Stand-in replacement of the Azure IoT device SDK, which is not served here, with only what the service calls: twin properties and the symmetric key security provider.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Azure.Devices.Shared;

/// <summary>A set of twin properties: a JSON object whose members are read and written by name.</summary>
public class TwinCollection
{
    private readonly JsonObject properties = new();

    /// <summary>Sets a property to the JSON form of the value; reads it back as a JsonNode (null when absent).</summary>
    public object? this[string propertyName]
    {
        get => properties[propertyName];
        set => properties[propertyName] = value is JsonNode node ? node.DeepClone() : JsonSerializer.SerializeToNode(value);
    }

    public string ToJson() => properties.ToJsonString();
}

/// <summary>What a device proves its identity with when it registers.</summary>
public abstract class SecurityProvider : IDisposable
{
    public abstract string GetRegistrationID();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

/// <summary>A registration id with its primary and secondary symmetric keys (base64).</summary>
public class SecurityProviderSymmetricKey : SecurityProvider
{
    private readonly string registrationId;
    private readonly string primaryKey;
    private readonly string secondaryKey;

    public SecurityProviderSymmetricKey(string registrationId, string primaryKey, string secondaryKey)
    {
        this.registrationId = registrationId ?? throw new ArgumentNullException(nameof(registrationId));
        this.primaryKey = primaryKey;
        this.secondaryKey = secondaryKey;
    }

    public override string GetRegistrationID() => registrationId;

    public string GetPrimaryKey() => primaryKey;

    public string GetSecondaryKey() => secondaryKey;
}
