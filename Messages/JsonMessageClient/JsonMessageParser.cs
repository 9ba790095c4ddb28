/*
 * Turns JSON text into message objects: the constructor indexes subclasses of MessageBaseT found
 * in loaded assemblies by simple name, and Parse reads the "type" property to pick a class, then
 * deserializes the whole text into it.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using LensControlService.Utilities;
using LensControlService.Utilities.Messaging;

namespace LensControlService.JsonMessageClient;

public class JsonMessageParser<MessageBaseT> where MessageBaseT : IMessage, new()
{
    /// <summary>
    /// Same-named subclasses in different namespaces share one key, and the last one scanned wins.
    /// </summary>
    private readonly Dictionary<string, Type> typeNameToType = new();

    public JsonMessageParser()
    {
        // Find all types that inherit from MessageBaseT
        var childTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly =>
            {
                try
                {
                    return assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MessageBaseT)));
                }
                catch
                {
                    return Array.Empty<Type>();
                }
            });

        // childTypes is lazy, so this count runs the assembly scan and the loop below runs it
        // again.
        if (childTypes.Count() == 0)
        {
            throw new InvalidOperationException("Could not find any types extending " + typeof(MessageBaseT).Name);
        }

        // Add them to the list
        foreach (var childType in childTypes)
        {
            typeNameToType[childType.Name] = childType;
        }
    }

    public IMessage Parse(string data)
    {
        JsonNode? json = null;
        // Swallowing the exception sends both malformed text and a JSON null literal to the same
        // error below.
        try
        {
            json = JsonNode.Parse(data, DefaultJsonOptions.NodeParse);
        }
        catch { }
        if (json == null) throw new InvalidDataException("Passed data could not be parsed as JSON");

        // For example, {"type":"Ping"} selects a class named Ping, and a missing or null value
        // throws.
        string messageTypeName = json["type"]?.GetValue<string>() ?? throw new InvalidDataException("Passed message does not have 'Type' property");

        Type? messageType = typeNameToType.ContainsKey(messageTypeName) ? typeNameToType[messageTypeName] : null;
        if (messageType == null) throw new InvalidDataException("Passed message does not have a corresponding message type: " + messageTypeName);

        // The full text is deserialized again, because the node only served to find the type.
        var parsed = JsonSerializer.Deserialize(data, messageType, DefaultJsonOptions.Deserialize) as IMessage;

        if (parsed == null) throw new InvalidDataException("Passed message could not be parsed into IMessage");

        return parsed;
    }
}
