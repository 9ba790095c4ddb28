/*
 * Builds the local firmware catalog by scanning the configured ProductCatalogPath on every call;
 * nothing is cached between calls. Only subfolders named as hex numbers are considered. Each one
 * must contain both dfu.zip and a rules.json that deserializes to a non-null value, and only then
 * is it stored under its folder name in a case-insensitive dictionary. Folders missing either file
 * are silently left out.
 */
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

public class LocalProductCatalogReader : ILocalProductCatalogReader
{
	private readonly ILogger<LocalProductCatalogReader> logger;
	private readonly IFileSystem fileSystem;
	private readonly string localProductCatalogPath = string.Empty;

	public LocalProductCatalogReader(ILogger<LocalProductCatalogReader> logger, IFileSystem fileSystem, IOptions<LensOptions> lensOptions)
	{
		this.logger = logger;
		this.fileSystem = fileSystem;
		this.localProductCatalogPath = lensOptions.Value.ProductCatalogPath;
	}

	/// <summary>
	/// Returns a new dictionary on each call, and an empty one when the catalog path has no
	/// subfolders.
	/// </summary>
	public ConcurrentDictionary<string, LocalProductCatalogEntry> ReadAllFirmwareAvailable()
	{
		var foundPidFirmwaresCatalog = new ConcurrentDictionary<string, LocalProductCatalogEntry>(StringComparer.OrdinalIgnoreCase);

		var pidFolders = fileSystem.GetDirectories(localProductCatalogPath);
		if (!pidFolders.Any())
		{
			if (logger.IsEnabled(LogLevel.Warning))
			{
					logger.LogWarning("No PID folder available for path " + localProductCatalogPath);
			}

			return foundPidFirmwaresCatalog;
		}

		// make sure all folders have some hex number
		var hexRegex = new Regex("^(0x[a-fA-F0-9]+|[a-fA-F0-9]+)$");
		// Only the folder's last name segment is tested. For example, "0x1A2B" and "1a2b" pass,
		// while "firmware" or "12-34" are dropped.
		pidFolders = pidFolders.Where(x => hexRegex.IsMatch(fileSystem.GetFileName(x))).ToArray();

		// for each folder read rules.json file and check if dfu.zip exists next to it
		foreach (var pidFolder in pidFolders)
		{
			// Path.Combine returns pidFolder unchanged when it is already rooted, so full paths
			// from GetDirectories still resolve to the right folder.
			var pidFolderChildren = fileSystem.GetFiles(Path.Combine(localProductCatalogPath, pidFolder));

			if (pidFolderChildren.Any())
			{
				LocalProductCatalogEntry localProductCatalogEntry = new();

				foreach (var pidFolderChild in pidFolderChildren)
				{
					var fileName = fileSystem.GetFileName(pidFolderChild);
					// The match is exact and case-sensitive, so "DFU.zip" or "Rules.JSON" are
					// ignored along with every other file.
					switch (fileName)
					{
						case LocalProductCatalogFileNames.Firmware:
							localProductCatalogEntry.PathToFirmwareFile = pidFolderChild;
							break;
						case LocalProductCatalogFileNames.RulesJson:
							// Only JsonException is caught below. An error while reading the file
							// propagates out of ReadAllFirmwareAvailable.
							string rulesJsonString = fileSystem.ReadAllText(pidFolderChild);
							// A malformed rules.json leaves Rules unset, so only this folder is skipped.
							try
							{
								// A document that is the literal JSON null also leaves Rules null,
								// so that folder is excluded as well.
								RulesJson rulesJson = JsonSerializer.Deserialize<RulesJson>(rulesJsonString, DefaultJsonOptions.Deserialize);
								localProductCatalogEntry.Rules = rulesJson;
							}
							catch (JsonException ex)
							{
								logger.LogWarning(ex, "Could not parse rules file " + pidFolderChild);
							}
							break;
					}
				}

				// if all the files are present, add to dictionary
				if (!string.IsNullOrWhiteSpace(localProductCatalogEntry.PathToFirmwareFile) && localProductCatalogEntry.Rules != null)
				{
					// The key is the folder name as it appears on disk. Because comparison ignores
					// case, a later folder like "1A2B" after "1a2b" is dropped by TryAdd, so the
					// first one enumerated wins.
					foundPidFirmwaresCatalog.TryAdd(fileSystem.GetFileName(pidFolder), localProductCatalogEntry);
				}
			}
		}

		return foundPidFirmwaresCatalog;
	}
}
