/*
 * Checks that a configuration file exists and parses as JSON, adding a message to the caller's
 * list for each failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class JsonConfigValidator
{
    /// <summary>
    /// Returns false with one message for a missing file or for any read or parse exception.
    /// Trailing commas are allowed, but comments still make Parse throw, since comment handling
    /// stays at its default. The parsed document is only checked, then disposed.
    /// </summary>
    public static bool IsValid(string fileName, string path, List<string> configFilesErrorMessages)
    {
        try
        {
            var filePath = Path.Combine(path, fileName);
            if (!File.Exists(filePath))
            {
                configFilesErrorMessages.Add($"Configuration file: {fileName} does not exist.");
                return false;
            }

            var json = File.ReadAllText(filePath);

            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true
            });

            return true;
        }
        catch (Exception ex)
        {
            configFilesErrorMessages.Add($"Configuration file: {fileName} at path {path} failed to load with exception: {ex.Message}");
            return false;
        }
    }
}
