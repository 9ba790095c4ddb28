/*
 * Stores and loads objects as JSON files, one object per file, with default System.Text.Json
 * settings. Each call builds its path from an optional directory and a file name, and a blank
 * directory falls back to the program data path from the options. Saves overwrite the whole file.
 * Reads never fail for a missing file or bad JSON and give a new T() instead; only the text read
 * itself can throw.
 */
using System.Text.Json;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

public class JsonObjectDatabase : IObjectDatabase
{
    private readonly ILogger<JsonObjectDatabase> logger;

    /// <summary>
    /// Read once from the options at construction; every call with a blank directory uses it.
    /// </summary>
    private readonly string programDataPath;

    // Dedicated lock object for file write operations.
    private readonly object fileWriteLock = new();

    public JsonObjectDatabase(ILogger<JsonObjectDatabase> logger, IOptions<ConstantsOptions> constantsOptions)
    {
        this.logger = logger;
        programDataPath = constantsOptions.Value.ProgramDataPath;
    }

    /// <summary>
    /// Serializes the instance and overwrites any existing file whole. The lock lets only one
    /// synchronous Save on this instance run at a time.
    /// </summary>
    public void Save<T>(T instance, string fileName, string directory = "") where T : class
    {
        lock (fileWriteLock)
        {
            // An empty directory falls back to the program data path for saves and reads.
            if (string.IsNullOrWhiteSpace(directory))
                directory = programDataPath;
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            var filePath = Path.Combine(directory, fileName);
            var jsonString = JsonSerializer.Serialize(instance);
            // The IsEnabled check avoids building the concatenated message when trace logging is
            // off.
            if (logger.IsEnabled(LogLevel.Trace))
                logger.LogTrace("Saving " + typeof(T).Name + " to " + filePath);
            File.WriteAllText(filePath, jsonString);
        }
    }

    /// <summary>
    /// Uses the same directory fallback and serialization as Save. The token reaches only the file
    /// write, and a second trace entry marks completion.
    /// </summary>
    public async Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory = "") where T : class
    {
        if (string.IsNullOrWhiteSpace(directory))
            directory = programDataPath;

        if (!Directory.Exists(directory)) 
            Directory.CreateDirectory(directory);

        var filePath = Path.Combine(directory, fileName);

        var jsonString = JsonSerializer.Serialize(instance);

        if (logger.IsEnabled(LogLevel.Trace))
            logger.LogTrace("Asynchronously saving {TypeName} to {FilePath}", typeof(T).Name, filePath);

        await File.WriteAllTextAsync(filePath, jsonString, cancellationToken).ConfigureAwait(false);

        if (logger.IsEnabled(LogLevel.Trace))
            logger.LogTrace("Successfully saved {TypeName} to {FilePath}", typeof(T).Name, filePath);
    }

    /// <summary>
    /// Returns new T() when the file is missing, when the JSON is the literal null, or when
    /// deserialization throws, which is logged. For example, a file holding just null gives a fresh
    /// T. ReadAllText sits outside the try, so I/O errors reach the caller.
    /// </summary>
    public T Read<T>(string fileName, string directory = "") where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
            directory = programDataPath;
        var filePath = Path.Combine(directory, fileName);
        if (!File.Exists(filePath))
            return new T();

        var jsonString = File.ReadAllText(filePath);
        if (logger.IsEnabled(LogLevel.Trace))
            logger.LogTrace("Reading " + typeof(T).Name + " from " + filePath);

        T obj;
        try
        {
            obj = JsonSerializer.Deserialize<T>(jsonString) ?? new T();
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(e, "Error reading " + typeof(T).Name + " from " + filePath);
            obj = new T();
        }

        return obj;
    }

    /// <summary>
    /// Follows the same rules as Read, but the file text is read asynchronously and the token can
    /// cancel that read.
    /// </summary>
    public async Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory = "") where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
            directory = programDataPath;
        var filePath = Path.Combine(directory, fileName);

        if (!File.Exists(filePath))
            return new T();

        var jsonString = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);

        if (logger.IsEnabled(LogLevel.Trace))
            logger.LogTrace("Reading " + typeof(T).Name + " from " + filePath);

        try
        {
            var obj = JsonSerializer.Deserialize<T>(jsonString) ?? new T();
            return obj;
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(e, "Error reading " + typeof(T).Name + " from " + filePath);
            return new T();
        }
    }
}
