namespace LensControlService.DeviceSettingsPolicies.DataModel;

using System.Reflection;
using CloudConnectivity.LensMessaging.DataModel;
using CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Represents a helper class for handling settings and policies.
/// </summary>
public class SettingsHelper<T>
{
    public T policy;
    private readonly Dictionary<string, string> mapPolicyProperties = new ();

    public SettingsHelper(T incomingPolicy)
    {
        this.policy = incomingPolicy;
    }

    /// <summary>
    /// Retrieves the properties map from the policy and its nested properties.
    /// </summary>
    /// <returns>The properties map.</returns>
    public Dictionary<string, string> GetPropertiesMap()
    {
        // get mapped properties
        PropertyInfo[]? policyData = policy?.GetType().GetProperties();
        // Only string-valued properties are mapped. A property whose value is null or not a string
        // is skipped, so it never reaches the map.
        foreach (PropertyInfo prop in policyData!)
        {
            if (prop.GetValue(this.policy, null) is not string settingValue)
            {
                continue;
            }

            // check if nested property and map it to policy's property
            SettingNameAttribute? nestedChildAttribute = typeof(T).GetProperty(prop.Name)?.GetCustomAttributes(
                typeof(SettingNameAttribute),
                true)
                .OfType<SettingNameAttribute>()
                .FirstOrDefault();

            // A SettingNameAttribute name replaces the property name as the map key. If two
            // properties map to the same key, the later one overwrites the earlier.
            if (nestedChildAttribute != null)
            {
                // it is a nested class
                this.mapPolicyProperties[nestedChildAttribute.Name] = settingValue;
            }
            else
            {
                // not a nested class
                this.mapPolicyProperties[prop.Name] = settingValue;
            }
        }

        // The same dictionary is returned on every call, and values from earlier calls on this
        // instance stay in it.
        return this.mapPolicyProperties;
    }
}
