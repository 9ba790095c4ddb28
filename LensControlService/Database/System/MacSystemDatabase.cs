/*
 * Reads macOS property-list files named in configuration into a flat string map and answers the
 * system-database queries from that map. The constructor does the only load, so later lookups see
 * the files as they were at construction and never read them again. Each file is parsed on its
 * own, so a missing or unreadable file does not stop the others. Members with no macOS counterpart
 * return fixed empty or default values.
 */
namespace LensControlService.Database.System;

using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Xml.Linq;
using Interfaces.ClientContext;
using Interfaces.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Utilities.Wrappers;

public class MacSystemDatabase : ISystemDatabase
{
    private readonly ILogger<MacSystemDatabase> logger;
    private readonly IFileSystem fileSystem;
    private readonly IConfiguration configuration;
    /// <summary>
    /// Holds every key/value pair from all loaded plists in one shared namespace, so the same key
    /// name in two files or two dicts collides.
    /// </summary>
    private readonly Dictionary<string, string> registryPlistData = new();

    public MacSystemDatabase(ILogger<MacSystemDatabase> logger, IConfiguration configuration, IFileSystem fileSystem)
    {
        this.fileSystem = fileSystem;
        this.configuration = configuration;
        this.logger = logger;

        // A missing section binds to null, which LoadRegistryPlistFiles treats as an empty list,
        // leaving the map empty.
        var macPlistFileList = this.configuration.GetSection("MacRegistryPlistFiles")?.Get<List<string>>();
        this.LoadRegistryPlistFiles(macPlistFileList);

        if (logger.IsEnabled(LogLevel.Information))
        {
            // The tenant token value is replaced by *** so it never reaches the log; every other
            // pair is printed as [key, value].
            logger.LogInformation($"Loaded registry plist data: {String.Join(',', this.registryPlistData.Select(kvp => kvp.Key == "Tenant Token" ? new KeyValuePair<string, string>(kvp.Key, "***") : kvp))}");
        }
    }

    private void LoadRegistryPlistFiles(List<string>? plistFilesConfig)
    {
        IEnumerable<string> macPlistFiles = plistFilesConfig ?? Enumerable.Empty<string>();
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation($"Loading registry plist files: {String.Join(',', macPlistFiles)}");
        }
        // Files are processed in list order; a missing file only logs a warning and a parse error
        // only abandons that file.
        foreach (var file in macPlistFiles)
        {
            if (this.fileSystem.FileExists(file))
            {
                try
                {
                    // Each dict's key elements are paired in order with its non-key siblings, e.g.
                    // <key>Version</key><string>2.1</string> gives (Version, 2.1). Descendants
                    // also yields nested dicts, so their pairs are flattened into the same map.
                    foreach (var kvp in XDocument
                            .Parse(this.fileSystem.ReadAllText(file))
                            .Descendants("dict")
                            .SelectMany(d => d
                                .Elements("key")
                                .Zip(d.Elements().Where(e => e.Name != "key"), (k, v) => new { Key = k, Value = v })))
                    {
                        // Elements with no text, such as <true/> or an empty string, are skipped;
                        // a whitespace-only value passes this check and is stored as an empty
                        // string after Trim.
                        if (!String.IsNullOrEmpty(kvp.Value.Value))
                        {
                            // Add throws on a duplicate key; the catch below logs it and skips the
                            // rest of that file, while pairs added before it stay in the map.
                            this.registryPlistData.Add(kvp.Key.Value, kvp.Value.Value.Trim());
                        }
                    }
                }
                catch (Exception e)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(e, $"Error reading file {file}");
                    }
                    continue;
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"File {file} does not exist.");
                }
            }
        }
    }

    public string GetDeviceId()
    {
        // STUB. Not used in OSX
        return string.Empty;
    }

    public Dictionary<string, string> GetInstalledCalveBex()
    {
        // STUB. Not used in OSX
        return new Dictionary<string, string>();
    }

    public string GetLensDesktopProductVersion()
    {
        // Returns null when no loaded plist had a Version key.
        return this.registryPlistData.GetValueOrDefault("Version");
    }

    public string GetMachineGuid()
    {
        // STUB. Not used in OSX
        return string.Empty;
    }

    public Context GetRoomContext()
    {
        // STUB. Not used in OSX
        return Context.Unknown;
    }

    public bool IsLensDesktopInstalledInNoDataMode()
    {
        var noData = this.registryPlistData.GetValueOrDefault("noData");
        // Only the exact text 1 counts; a missing key gives null and therefore false.
        return "1" == noData;
    }

    public bool IsLensDesktopInstalledInNoUserInfoMode()
    {
        var noUserInfo = this.registryPlistData.GetValueOrDefault("noUserInfo");
        return "1" == noUserInfo;
    }

    public bool IsLensDesktopInstalledLoginless()
    {
        // A whitespace-only token was trimmed to empty at load, so it reports false just like a
        // missing key.
        return !(String.IsNullOrEmpty(this.registryPlistData.GetValueOrDefault("Tenant Token")));
    }

    public string GetRoomLoginlessToken()
    {
        return string.Empty;
    }

    public void RemoveMtrLogPath(string path)
    {
        // STUB. Not used in OSX
        return;
    }

    public void SetMtrLogPath(string path)
    {
        // STUB. Not used in OSX
        return;
    }

    public string? GetLDCombinedProductVersion()
    {
        return this.registryPlistData.GetValueOrDefault("LDCombinedInstallerVersion");
    }
}
