/*
 * Serilog destructuring policy that turns a logged object into a structured value and masks values
 * that look like credentials. A dictionary with string keys is masked entry by entry when its key,
 * or its string value, matches SensitiveDataProperties.PropertiesToMask as a whole or in any
 * separator-delimited part. Any other object is walked one level through the properties declared
 * on its runtime type and dispatched by name. A Value property is masked when a sibling Name names
 * a sensitive setting, ValueCompound is masked as JSON text, three token names are masked and
 * truncated, and all other properties are logged as they are.
 */
using Serilog.Core;
using Serilog.Events;
using System.Collections;
using System.Reflection;

namespace LensControlService.Utilities.Logging
{
    public class SensitiveDataDestructuringPolicy : IDestructuringPolicy
    {
        /// <summary>
        /// IsTextSensitive splits keys and values on these characters, so "api_token" matches by
        /// its part "token" and "auth=secret" by "secret".
        /// </summary>
        private static readonly char[] commonSeparators = new char[] { '.', '_', '-', ' ', ':', '=' };

        public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue? result)
        {
            var logEventProperties = new List<LogEventProperty>();

            // Returning false for null lets Serilog fall back to its other destructuring handling.
            var type = value?.GetType();
            if (type == null)
            {
                result = null;
                return false;
            }

            // Only IDictionary<string, object> takes this path; because generic interfaces are
            // invariant, other dictionary types are not matched here.
            if (value is IDictionary<string, object> dictionary)
            {
                HandleDictionaryProperties(dictionary, propertyValueFactory, logEventProperties);
            }
            else
            {
                // DeclaredProperties leaves out inherited properties, so properties defined on a
                // base class are not logged.
                var properties = type.GetTypeInfo().DeclaredProperties;
                ProcessProperties(value!, propertyValueFactory, properties, logEventProperties);
            }

            // An empty StructureValue results when no properties were kept; returning true stops
            // Serilog from destructuring the value any other way.
            result = new StructureValue(logEventProperties);
            return true;
        }

        private void ProcessProperties(object value, ILogEventPropertyValueFactory propertyValueFactory, IEnumerable<System.Reflection.PropertyInfo> properties, List<LogEventProperty> logEventProperties)
        {
            foreach (var propertyInfo in properties)
            {
                switch (propertyInfo.Name)
                {
                    case "Value":
                        HandleSensitiveProperties(value, propertyInfo, propertyValueFactory, logEventProperties);
                        break;
                    case "ValueCompound":
                        HandleValueCompoundProperty(value, propertyInfo, propertyValueFactory, logEventProperties);
                        break;
                    default:
                        HandleNonSensitiveProperties(value, propertyInfo, propertyValueFactory, logEventProperties);
                        break;
                }
            }
        }

        private void HandleSensitiveProperties(object value, System.Reflection.PropertyInfo propertyInfo, ILogEventPropertyValueFactory propertyValueFactory, List<LogEventProperty> logEventProperties)
        {
            if (propertyInfo.Name == "Value")
            {
                // If the declaring type has no "Name" property, the "Value" is logged as given.
                var nameProperty = propertyInfo.DeclaringType!.GetTypeInfo().DeclaredProperties.FirstOrDefault(x => x.Name == "Name");
                var nameValue = nameProperty?.GetValue(value);

                // This match ignores case but, unlike IsTextSensitive, does not split the name
                // into parts.
                if (nameValue is string nameText && SensitiveDataProperties.PropertiesToMask.Contains(nameText, StringComparer.OrdinalIgnoreCase))
                {
                    logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(SensitiveDataProperties.Mask)));
                }
                else
                {
                    logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(propertyInfo.GetValue(value))));
                }
            }
        }

        private void HandleNonSensitiveProperties(object value, System.Reflection.PropertyInfo propertyInfo, ILogEventPropertyValueFactory propertyValueFactory, List<LogEventProperty> logEventProperties)
        {
            // These three names are matched exactly and case-sensitively.
            if (propertyInfo.Name == "JWT" || propertyInfo.Name == "TenantToken" || propertyInfo.Name == "JwtToken")
            {
                // A null or empty token property is left out of the structure entirely rather than
                // logged as empty.
                if (propertyInfo.GetValue(value) is string jwt && !string.IsNullOrEmpty(jwt))
                {
                    logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(DataMaskerHelper.MaskAndTruncateToken(jwt, 20))));
                }
            }
            else
            {
                logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(propertyInfo.GetValue(value))));
            }
        }

        private void HandleValueCompoundProperty(object value, System.Reflection.PropertyInfo propertyInfo, ILogEventPropertyValueFactory propertyValueFactory, List<LogEventProperty> logEventProperties)
        {
            // The compound value is masked as serialized JSON text, so it is logged as one string
            // rather than as a nested structure.
            var valueCompoundJson = System.Text.Json.JsonSerializer.Serialize(propertyInfo.GetValue(value), DefaultJsonOptions.Serialize);
            logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(DataMaskerHelper.MaskSensitiveData(valueCompoundJson))));
        }

        private static void HandleDictionaryProperties(IDictionary<string, object> dictionary, ILogEventPropertyValueFactory propertyValueFactory, List<LogEventProperty> logEventProperties)
        {
            foreach (var (key, value) in dictionary)
            {
                if (IsDictionaryKeyOrValueSensitive(key, value))
                {
                    logEventProperties.Add(new LogEventProperty(key, propertyValueFactory.CreatePropertyValue(SensitiveDataProperties.Mask)));
                }
                else
                {
                    logEventProperties.Add(new LogEventProperty(key, propertyValueFactory.CreatePropertyValue(value)));
                }
            }
        }

        private static bool IsDictionaryKeyOrValueSensitive(string key, object value)
        {
            // Only string values are inspected; a value of any other type is judged by its key
            // alone.
            return IsTextSensitive(key) || (value is string stringValue && IsTextSensitive(stringValue));
        }

        private static bool IsTextSensitive(string text)
        {
            // Check exact match first
            if (SensitiveDataProperties.PropertiesToMask.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            // Check if any separated part matches
            var parts = text.Split(commonSeparators, StringSplitOptions.RemoveEmptyEntries);
            return parts.Any(part => SensitiveDataProperties.PropertiesToMask.Contains(part, StringComparer.OrdinalIgnoreCase));
        }
    }
}
