/*
 * Resolves a device's product id to a relative image path under images/Devices, for use as an
 * image source. The constructor fills a pid-to-file-name map once from a text resource. Name
 * lookups fall back to a placeholder file name. The path step checks that the file exists under
 * the app's wwwroot folder and falls back to the placeholder path when it is missing.
 */
using System.IO;
using ValviFen.Resources;
using LensControlService.Utilities.Wrappers;

namespace ValviFen.Resources;

public class ResourcesManager : IResourcesManager
{
    public ILogger<ResourcesManager> Logger { get; }

    public IFileSystem FileSystem { get; }

    /// <summary>
    /// Filled only by the constructor; keys are parsed pids and values are the file names as
    /// written.
    /// </summary>
    public Dictionary<int, string> DevicePidImageFileNamePairs { get; } = new();

    private readonly string placeholderImageFileName = "placeholder.png";

    private readonly string imagesFolderName = "images";

    private readonly string wwwrootFolderName = "wwwroot";

    private readonly string devicesFolderName = "Devices";

    public ResourcesManager(ILogger<ResourcesManager> logger, IFileSystem fileSystem)
    {
        Logger = logger;
        FileSystem = fileSystem;

        ReadPidImagePairs();
    }

    private void ReadPidImagePairs()
    {
        try
        {
            var pairs = TextFilesResources.pidImagePairs;
            // Each non-blank line is read as "pid,fileName"; for example, "1234,foo.png" adds 1234
            // → foo.png. Fields after the second are ignored, the name is not trimmed, and lines
            // whose first field is not an integer are skipped.
            var lines = pairs.Split(Environment.NewLine, StringSplitOptions.None);
            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var data = line.Split(",", StringSplitOptions.None);
                    if (data.Length >= 2 && int.TryParse(data[0], out var pid))
                    {
                        // Add throws on a repeated pid; the catch below then logs it and stops
                        // reading, keeping the pairs already added.
                        DevicePidImageFileNamePairs.Add(pid, data[1]);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError($"Error reading pidImagePairs: {ex}");
            }
        }
    }

    public string GetDeviceImageFilePath(int? pid)
    {
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace($"GetDeviceImageFilePath(int), received pid: {pid}");
        }

        string imageName = GetDeviceImageName(pid);
        return FormatResourceFilePath(imageName);
    }

    public string GetDeviceImageFilePath(string pid)
    {
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("GetDeviceImageFilePath(string), received pid: " + pid);
        }

        // A failed parse leaves ret at 0, so null or text such as "abc" looks up pid 0 and gets
        // the placeholder unless 0 is in the map.
        _ = int.TryParse(pid, out var ret);
        string? imageName = GetDeviceImageName(ret);
        return FormatResourceFilePath(imageName);
    }

    public string GetDeviceImageName(int? pid)
    {
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace($"GetDeviceImageName(int), received pid: {pid}");
        }

        if (pid.HasValue)
        {
            var fileName = DevicePidImageFileNamePairs.GetValueOrDefault(pid.Value);
            // A pid missing from the map yields null from GetValueOrDefault, and so the
            // placeholder name.
            var result = fileName ?? placeholderImageFileName;
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace($"GetDeviceImageName(int), for pid: {pid} we got image {fileName} and final image will be {result}");
            }

            return result;
        }

        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace($"GetDeviceImageName(int), for pid: {pid}, pid has no value, so image will be placeholder");
        }

        return placeholderImageFileName;
    }

    private string FormatResourceFilePath(string relativePath)
    {
        // Path.Combine uses the platform separator; on Windows, foo.png becomes
        // images\Devices\foo.png and is checked at <base>\wwwroot\images\Devices\foo.png.
        string rel = Path.Combine(imagesFolderName, devicesFolderName, relativePath);
        string basePath = AppContext.BaseDirectory;
        string abs = Path.Combine(basePath, wwwrootFolderName, rel);
        if (FileSystem.FileExists(abs))
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Image for " + relativePath + " exists in " + abs);
            }

            return rel;
        }

        if (Logger.IsEnabled(LogLevel.Error))
        {
            Logger.LogError("Image for " + relativePath + " doesn't exists in " + abs);
        }

        // The placeholder path is returned without checking that its file exists.
        return Path.Combine(imagesFolderName, devicesFolderName, placeholderImageFileName);
    }
}
