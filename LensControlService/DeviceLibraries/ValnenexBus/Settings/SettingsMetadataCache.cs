/*
 * Caches each device's setting metadata by setting name, so repeated metadata lookups and name
 * checks need not go back to the device. Each device gets its own entry holding a name-to-setting
 * map, an initialization flag and a one-slot semaphore. The first metadata request loads through
 * the given provider under that semaphore, fills the map (compound settings also under each child
 * name) and remembers the provider for later loads. Requests that include values always bypass the
 * cache, ContainsSettingAsync answers from the map, and ClearCache or Dispose drop entries and
 * dispose their semaphores.
 */
using System.Collections.Concurrent;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.ValnenexBus.Settings;

public sealed class SettingsMetadataCache : ISettingsMetadataCache, IDisposable
{
    private class DeviceSettingsCache : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Set only after the map is filled, while the lock is held; readers check it once without
        /// the lock and again after taking the lock, so only one load runs per device.
        /// </summary>
        public bool IsInitialized { get; set; }
        public ConcurrentDictionary<string, Setting> SettingNameSettingPairs { get; } = new();
        public SemaphoreSlim InitializationLock { get; } = new(1, 1);
        /// <summary>
        /// Assigned together with IsInitialized after a successful metadata load, and forgotten
        /// when ClearCache removes the entry.
        /// </summary>
        public Func<string, bool, CancellationToken, Task<List<Setting>>>? LoadSettingsFunction { get; set; }

        public void Dispose()
        {
            if (!_disposed)
            {
                InitializationLock.Dispose();
                _disposed = true;
            }
        }
    }

    private readonly ILogger logger;
    private readonly ConcurrentDictionary<string, DeviceSettingsCache> deviceCache = new();
    private bool disposed;

    public SettingsMetadataCache(ILogger<SettingsMetadataCache> logger)
    {
        this.logger = logger;
    }

    public async Task<List<Setting>> GetSettingsMetadataByDeviceIdAsync(string deviceId, bool includeValues,
        IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken)
    {
        // The entry is created even when values are requested and the cache is not used.
        var deviceCache = GetOrCreateDeviceCache(deviceId);

        // If we need values, always fetch fresh data (don't use cache)
        if (includeValues)
        {
            return await loadSettings.LoadSettingsFromDeviceAsync(deviceId, includeValues, cancellationToken);
        }

        // Only cache metadata (includeValues = false)
        if (deviceCache.IsInitialized)
        {
            // A compound setting sits under its own name and each child name, so Distinct
            // collapses the repeats; the order follows the dictionary, not the order of the
            // original load.
            return deviceCache.SettingNameSettingPairs.Values.Distinct().ToList();
        }

        await deviceCache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            if (deviceCache.IsInitialized)
            {
                return deviceCache.SettingNameSettingPairs.Values.Distinct().ToList();
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Loading settings metadata for device {DeviceId}", deviceId);
            }

            var settings = await loadSettings.LoadSettingsFromDeviceAsync(deviceId, false, cancellationToken);

            // Build caches
            deviceCache.SettingNameSettingPairs.Clear();
            
            foreach (var setting in settings)
            {
                // TryAdd keeps the first mapping for a name. For example, if compound "Zoom" with
                // child "Level" is loaded before a plain setting named "Level", then "Level" stays
                // mapped to Zoom.
                deviceCache.SettingNameSettingPairs.TryAdd(setting.Name, setting);

                // If this is a compound setting, also add mappings for child setting names
                if (setting.Meta?.Type == "compound" && setting.Meta.Compound is { Length: > 0 })
                {
                    foreach (var childMeta in setting.Meta.Compound)
                    {
                        // Child settings are accessed by their own names, but should map to the parent
                        if (!string.IsNullOrEmpty(childMeta.Name))
                        {
                            deviceCache.SettingNameSettingPairs.TryAdd(childMeta.Name, setting);
                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug("Added compound child mapping: {ChildName} → {ParentName}", 
                                    childMeta.Name, setting.Name);
                            }
                        }
                    }
                }
            }

            deviceCache.IsInitialized = true;
            deviceCache.LoadSettingsFunction = (id, includeVals, ct) =>
                loadSettings.LoadSettingsFromDeviceAsync(id, includeVals, ct);

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(
                    "Settings metadata cache initialized for device {DeviceId} with {Count} unique settings", deviceId,
                    settings.Count);
            }

            // The first call returns the list as loaded, while later calls rebuild the list from
            // the map.
            return settings;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed to load and cache settings metadata for device {DeviceId}", deviceId);
            }

            // On failure the flag stays false, so the next call retries the load; the semaphore is
            // still released in the finally block.
            throw;
        }
        finally
        {
            deviceCache.InitializationLock.Release();
        }
    }

    public async Task<bool> ContainsSettingAsync(string deviceId, string settingName,
        CancellationToken cancellationToken)
    {
        var deviceCache = GetOrCreateDeviceCache(deviceId);

        if (deviceCache.IsInitialized)
        {
            return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
        }

        await deviceCache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            if (deviceCache.IsInitialized)
            {
                return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // Try to initialize the cache if we have a load function
            if (deviceCache.LoadSettingsFunction != null)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug(
                        "Initializing settings metadata cache for device {DeviceId} during ContainsSettingAsync",
                        deviceId);
                }

                var settings = await deviceCache.LoadSettingsFunction(deviceId, false, cancellationToken);

                // Build caches
                deviceCache.SettingNameSettingPairs.Clear();
                
                foreach (var setting in settings)
                {
                    deviceCache.SettingNameSettingPairs.TryAdd(setting.Name, setting);
                }

                deviceCache.IsInitialized = true;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation(
                        "Settings metadata cache initialized for device {DeviceId} during ContainsSettingAsync with {Count} settings",
                        deviceId, deviceCache.SettingNameSettingPairs.Count);
                }

                return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // If we can't initialize the cache, return true to let the device handle the setting
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug(
                    "Cannot initialize settings metadata cache for device {DeviceId} - no load function available",
                    deviceId);
            }

            // With no way to load metadata, the name is reported as present, leaving the device to
            // reject it.
            return true;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed to check if setting {SettingName} exists for device {DeviceId}",
                    settingName, deviceId);
            }

            throw;
        }
        finally
        {
            deviceCache.InitializationLock.Release();
        }
    }

    public void ClearCache(string deviceId)
    {
        // The next call for this device creates a fresh entry, so both the metadata and the
        // remembered provider have to be supplied again.
        if (deviceCache.TryRemove(deviceId, out var cache))
        {
            cache.Dispose();
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Cleared settings metadata cache for device {DeviceId}", deviceId);
            }
        }
    }

    private DeviceSettingsCache GetOrCreateDeviceCache(string deviceId)
    {
        // Under contention the factory can run more than once, but GetOrAdd stores one entry and
        // returns that same entry to every caller.
        return deviceCache.GetOrAdd(deviceId, _ => new DeviceSettingsCache());
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing.
        if (disposed)
        {
            return;
        }

        foreach (var cache in deviceCache.Values)
        {
            cache.Dispose();
        }

        deviceCache.Clear();

        disposed = true;
    }
}
