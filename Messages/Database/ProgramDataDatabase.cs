/*
 * Acts as a string key-value store where each key is a file name in the service program data
 * directory and each value is that file's whole text. The synchronous calls go through Retry, and
 * the asynchronous ones use their own loops with the same limits. A missing key reads as an empty
 * string. Enums are stored by name.
 */
using LensControlService.Database;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

public class ProgramDataDatabase : IKeyValueDatabase
{
    /// <summary>
    /// Allows ten attempts with a 500 ms pause after each failed one, so giving up takes nine
    /// pauses, about 4.5 seconds.
    /// </summary>
    private const int Retries = 10;
    private const int RetryInterval = 500;
    private readonly string databasePath;

    private readonly ILogger<ProgramDataDatabase> logger;

    public ProgramDataDatabase(ILogger<ProgramDataDatabase> logger, IOptions<ConstantsOptions> constantsOptions)
    {
        this.logger = logger;
        databasePath = constantsOptions.Value.ServiceProgramDataPath;
        // The directory is created at construction, so later writes do not fail for a missing
        // folder.
        if (!Directory.Exists(databasePath)) Directory.CreateDirectory(databasePath);
    }

    /// <summary>
    /// The existence check runs inside the retried action, so a missing file leaves the result
    /// empty and does not count as a failure.
    /// </summary>
    public string Read(string key)
    {
        var keyFilePath = Path.Combine(databasePath, key);
        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Reading {key} from {keyFilePath}", key, keyFilePath);

        var result = string.Empty;
        Retry(Retries, $"Could not read from {key}, retrying...", $"Could not read from {key}, giving up", () =>
        {
            if (File.Exists(keyFilePath)) result = File.ReadAllText(keyFilePath);
        });

        return result;
    }

    public void Save(string key, string value)
    {
        if (logger.IsEnabled(LogLevel.Debug)) logger.LogDebug("Saving into " + key);

        Retry(Retries, $"Could not save into {key}, retrying...", $"Could not save into {key}, giving up", () =>
        {
            File.WriteAllText(Path.Combine(databasePath, key), value);
        });
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so deleting an absent key succeeds on the
    /// first try.
    /// </summary>
    public void Delete(string key)
    {
        if (logger.IsEnabled(LogLevel.Debug)) logger.LogDebug("Removing " + key);

        Retry(Retries, $"Could not remove {key}, retrying...", $"Could not remove {key}, giving up", () =>
        {
            File.Delete(Path.Combine(databasePath, key));
        });
    }

    /// <summary>
    /// A blank or missing value gives default(T). Otherwise Enum.Parse must recognise the stored
    /// text, or it throws.
    /// </summary>
    public T Read<T>(string key) where T : struct, Enum
    {
        return !string.IsNullOrWhiteSpace(Read(key)) ? Enum.Parse<T>(Read(key)) : default;
    }

    /// <summary>
    /// Writes the enum's ToString text, normally the member name, which Read&lt;T&gt; parses back.
    /// </summary>
    public void Save<T>(string key, T value) where T : struct, Enum
    {
        Save(key, value.ToString());
    }

    /// <summary>
    /// Each failed attempt logs a warning. When the last allowed attempt fails, it logs the error
    /// and rethrows that exception. For example, with times 10 the action runs at most ten times.
    /// </summary>
    private void Retry(int times, string warningMessage, string errorMessage, Action action)
    {
        while (times > 0)
        {
            try
            {
                action();
                break;
            }
            catch
            {
                if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning(warningMessage);

                if (times <= 1)
                {
                    if (logger.IsEnabled(LogLevel.Error)) logger.LogError(errorMessage);

                    throw;
                }
            }

            times--;

            Task.Delay(RetryInterval).Wait();
        }
    }

    /// <summary>
    /// The filter lets the first nine failures retry. The tenth is caught by the second handler,
    /// logged and rethrown.
    /// </summary>
    public async Task SaveAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        if (logger.IsEnabled(LogLevel.Debug)) logger.LogDebug("Saving into {key}", key);

        var remainingRetries = Retries;
        while (remainingRetries > 0)
            try
            {
                await File.WriteAllTextAsync(Path.Combine(databasePath, key), value, cancellationToken);
                break;
            }
            catch (Exception) when (remainingRetries > 1)
            {
                if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning("Could not save into {key}, retrying...", key);

                remainingRetries--;
                // A cancelled token throws from this delay and ends the loop at once.
                await Task.Delay(RetryInterval, cancellationToken);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "Could not save into {key}, giving up", key);

                throw;
            }
    }
    
    
    /// <summary>
    /// Follows SaveAsync's retry rules. A missing file returns an empty string without a retry.
    /// </summary>
    public async Task<string> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        if (logger.IsEnabled(LogLevel.Debug)) logger.LogDebug("Reading {key} asynchronously", key);

        var remainingRetries = Retries;
        while (remainingRetries > 0)
        {
            try
            {
                var keyFilePath = Path.Combine(databasePath, key);
                if (File.Exists(keyFilePath)) return await File.ReadAllTextAsync(keyFilePath, cancellationToken);
                return string.Empty;
            }
            catch (Exception) when (remainingRetries > 1)
            {
                if (logger.IsEnabled(LogLevel.Warning)) logger.LogWarning("Could not read {key}, retrying...", key);

                remainingRetries--;
                await Task.Delay(RetryInterval, cancellationToken);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "Could not read {key}, giving up", key);

                throw;
            }
        }

        return string.Empty;
    }
}
