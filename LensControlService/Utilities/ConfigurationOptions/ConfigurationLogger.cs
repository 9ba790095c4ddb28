/*
 * Builds one multi-line Information log entry describing configuration at start: config-file
 * errors gathered earlier, the providers in the order they were added, and every leaf key with its
 * value and source. LogConfigurationSettings checks log levels and requires an IConfigurationRoot.
 * It then fills a single StringBuilder through the Append helpers in a fixed order before making
 * one LogInformation call. Sources are found by asking providers from last-added to first, so the
 * first one named holds the value that wins.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System.Text;
using LensControlService.Utilities.ConfigurationOptions;
using static Microsoft.Extensions.Configuration.ConfigurationRootExtensions;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.ConfigurationOptions;
public class ConfigurationLogger
{
    /// <summary>
    /// Padding width for config entries.
    /// </summary>
    private static readonly int padRight = 60;

    /// <summary>
    /// Identation for config entries.
    /// </summary>
    private static readonly string indentation = "  ";

    /// <summary>
    /// Source text used when no provider holds a key, or when a provider or its JSON path is null.
    /// </summary>
    private static readonly string unknownProviderName = "Unknown";

    public static void LogConfigurationSettings(ILogger logger, IConfiguration configuration, List<string> configFilesErrorMessages)
    {
        if (!logger.IsEnabled(LogLevel.Information))
            return;

        // Logged before the root check, so a configuration that is not a root still leaves this
        // separator followed by the error.
        logger.LogInformation("********************************************************************************************************************");

        if (configuration is not IConfigurationRoot root)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError("Configuration is not an IConfigurationRoot");
            return;
        }

        var logBuilder = new StringBuilder();
        logBuilder.AppendLine("********** Service Configuration At Start *****************");

        AppendConfigFileErrors(logger, logBuilder, configFilesErrorMessages);

        logBuilder.AppendLine();

        AppendConfigProviders(logBuilder, root);

        logBuilder.AppendLine();

        AppendConfigValues(logBuilder, root, padRight);

        logBuilder.AppendLine();
        logBuilder.AppendLine("********** End Of Service Configuration At Start **********");

        logger.LogInformation(logBuilder.ToString());
    }

    private static void AppendConfigFileErrors(ILogger logger, StringBuilder logBuilder, List<string> configFilesErrorMessages)
    {
        // Errors are listed only when Error logging is also enabled, although they go out in the
        // Information entry; an empty list adds no header.
        if (!logger.IsEnabled(LogLevel.Error) || configFilesErrorMessages.Count == 0)
            return;

        logBuilder.AppendLine("Config Files Errors:");
        configFilesErrorMessages.ForEach(error => logBuilder.AppendLine($"{indentation}{error}"));
    }

    /// <summary>
    /// Lists the configuration providers in the order they were added.
    /// </summary>
    /// <param name="logBuilder">Output log text.</param>
    /// <param name="configurationRoot">Config root.</param>
    private static void AppendConfigProviders(StringBuilder logBuilder, IConfigurationRoot configurationRoot)
    {
        logBuilder.AppendLine("Config Providers:");
        var index = 1;

        // Numbered from 1; a JSON source shows its file path and reload flag, and any other
        // provider shows its ToString text.
        foreach (var provider in configurationRoot.Providers)
        {
            logBuilder.AppendLine(provider is JsonConfigurationProvider jsonProvider
                ? $"{indentation}{index}. {jsonProvider.Source.Path} (reloadOnChange: {jsonProvider.Source.ReloadOnChange})"
                : $"{indentation}{index}. {provider}");

            index++;
        }
    }

    /// <summary>
    /// Walks the section tree depth-first with an explicit stack and writes only leaves, joining
    /// keys with a double underscore: Logging, then LogLevel, then Default gives
    /// Logging__LogLevel__Default. Children come off the stack in the reverse of the order
    /// GetChildren returned them.
    /// </summary>
    private static void AppendConfigValues(StringBuilder logBuilder, IConfigurationRoot configuration, int padRight)
    {
        logBuilder.AppendLine("Config Values:");

        // Traverse the config hierarchy
        var stack = new Stack<(IConfigurationSection Section, string Key)>(
            configuration.GetChildren().Select(section => (section, string.Empty)));

        // Reversed so the last-added provider, whose value the root returns, is tried first.
        var providersOrdered = configuration.Providers.Reverse().ToList();

        while (stack.Count > 0)
        {
            var (section, parentKey) = stack.Pop();
            var key = string.IsNullOrEmpty(parentKey) ? section.Key : parentKey + "__" + section.Key;

            // Recursively push children
            foreach (var child in section.GetChildren()) stack.Push((child, key));

            // Write leaf nodes
            if (!section.GetChildren().Any())
            {
                // A section that has children is never written itself, even if it also carries a
                // value.
                AppendConfigSectionValue(logBuilder, section, key, providersOrdered, padRight);
            }
        }
    }

    private static void AppendConfigSectionValue(StringBuilder logBuilder, IConfigurationSection section, string key, List<IConfigurationProvider> providersOrdered, int padRight)
    {
        var value = section.Value;
        // Turns the display key back into a colon path for TryGet, e.g. Logging__LogLevel__Default
        // becomes Logging:LogLevel:Default; the value printed is the merged one from the section.
        var keyToSearch = key.Replace("__", ":");

        var eligibleProvidersForKey = providersOrdered
            .Where(p => p.TryGet(keyToSearch, out _))
            .ToList();

        var source = GetSourceDescription(eligibleProvidersForKey);

        logBuilder.AppendLine((indentation + key + ": " + value).PadRight(padRight) + "  | Source: " + source);
    }

    private static string GetSourceDescription(List<IConfigurationProvider> providersWithKey)
    {
        if (providersWithKey.Count == 0)
            return unknownProviderName;

        // Names the first provider as the source and the rest as also set: with providers B then A
        // holding the key this gives 'B' (also set in: 'A'), and with none it gives Unknown
        // without quotes.
        var firstProvider = GetProviderName(providersWithKey.First());
        var overridingSources = providersWithKey.Skip(1).Select(GetProviderName).ToList();
        var overriddenMessage = overridingSources.Any() ? $" (also set in: '{string.Join("', '", overridingSources)}')" : string.Empty;

        return $"'{firstProvider}'{overriddenMessage}";
    }

    /// <summary>
    /// Get the provider name for given provider.
    /// </summary>
    /// <param name="provider"></param>
    /// <returns>Provider name.</returns>
    private static string GetProviderName(IConfigurationProvider provider)
    {
        return provider is JsonConfigurationProvider jsonProvider
            ? jsonProvider.Source?.Path ?? unknownProviderName
            : provider?.ToString() ?? unknownProviderName;
    }
}
