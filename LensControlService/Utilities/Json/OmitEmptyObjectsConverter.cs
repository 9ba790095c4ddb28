/*
 * Reads and writes a class through reflection over its public properties. On write it leaves out
 * any property that is null or whose own public properties all hold null or default values. Read
 * fills a new T from whichever JSON properties are present. Write takes names and nested
 * serialization from DefaultJsonOptions.Serialize rather than from the options passed in.
 * IsObjectEmpty looks only one level deep into a value.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace LensControlService.Utilities.Json
{
    public class OmitEmptyObjectsConverter<T> : JsonConverter<T> where T : class, new()
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using JsonDocument doc = JsonDocument.ParseValue(ref reader);
            // Properties missing from the JSON keep whatever new T() gave them.
            T result = new T();
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                if (!prop.CanWrite || prop.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                // A JsonPropertyName attribute wins over the naming policy, and without a policy
                // the CLR name is used as is; TryGetProperty then matches that name
                // case-sensitively.
                string propertyName = prop.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? options.PropertyNamingPolicy?.ConvertName(prop.Name) ?? prop.Name;
                if (doc.RootElement.TryGetProperty(propertyName, out JsonElement element))
                {
                    prop.SetValue(result, element.Deserialize(prop.PropertyType, options));
                }
            }
            return result;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                object? propVal = prop.GetValue(value);
                // For example, a nested object whose properties are all null is omitted, while one
                // with a single non-default value is written in full.
                if (propVal != null && !IsObjectEmpty(propVal))
                {
                    // Relies on DefaultJsonOptions.Serialize having a naming policy, as the
                    // null-forgiving operator assumes.
                    string propertyName = prop.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? DefaultJsonOptions.Serialize.PropertyNamingPolicy!.ConvertName(prop.Name);
                    writer.WritePropertyName(propertyName);
                    JsonSerializer.Serialize(writer, propVal, prop.PropertyType, DefaultJsonOptions.Serialize);
                }
            }
            writer.WriteEndObject();
        }
        private bool IsObjectEmpty(object obj)
        {
            foreach (PropertyInfo prop in obj.GetType().GetProperties())
            {
                // Indexers such as a string's Chars are skipped because GetValue would need an
                // index argument.
                if (prop.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                object? propVal = prop.GetValue(obj);
                // A value-type member equal to its default, for example 0 or false, counts as
                // empty; an int property has no public instance properties it could use,
                // so it always counts as empty and is left out; a string counts as empty only
                // when its length is 0.
                if (propVal != null && !Equals(propVal, prop.PropertyType.IsValueType ? Activator.CreateInstance(prop.PropertyType) : null))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
