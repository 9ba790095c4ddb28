using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.MacLegacyDatabase;

/// <summary>
/// What the earlier desktop app left in its folder under Application Support, in the form of the
/// service's own key-value database: one file per key, whose contents are the value as that app
/// wrote it (possibly in double quotes, or "undefined").
/// </summary>
public interface IMacLegacyRepository
{
    /// <summary>
    /// The device id stored there, or an empty string where there is none.
    /// </summary>
    string LegacyDeviceId { get; }
}

public class MacLegacyRepository : IMacLegacyRepository
{
    private readonly ILogger<MacLegacyRepository> logger;
    private readonly IFileSystem fileSystem;

    public MacLegacyRepository(ILogger<MacLegacyRepository> logger, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
    }

    public string LegacyDeviceId
    {
        get
        {
            var path = Path.Combine(GlobalConstants.MacOSLibraryApplicationSupportLegacyPath, GlobalConstants.DeviceIdDatabaseKey);
            try
            {
                return fileSystem.FileExists(path) ? fileSystem.ReadAllText(path) : string.Empty;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(e, "Could not read the legacy device id from {Path}", path);
                }
                return string.Empty;
            }
        }
    }
}
