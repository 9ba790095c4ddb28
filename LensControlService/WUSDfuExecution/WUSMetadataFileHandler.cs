/*
 * Reads a firmware metadata JSON file through the file-system abstraction and deserializes it,
 * skipping JSON comments; malformed JSON makes the deserializer throw.
 */
using LensControlService.Utilities.Wrappers;
using System.Text.Json;

namespace LensControlService.WUSDfuExecution;

public static class WUSMetadataFileHandler
{
    public static WUSFirmwareFileMetadata ReadDfuMetadataFromFile(IFileSystem fileSystem, string fullPath) =>
        JsonSerializer.Deserialize<WUSFirmwareFileMetadata>(fileSystem.ReadAllText(fullPath),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
}
