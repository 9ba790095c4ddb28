/*
 * Persists known devices as one list of device IDs plus one file per device, named with a fixed
 * prefix followed by the ID, and reads them back. Saving goes through the object database, while
 * loading reads the ID list from that database but opens each per-device file directly through the
 * file system abstraction under the same data path. When the ID list is missing or empty, loading
 * falls back to migration. It first looks for older list files holding whole device arrays and
 * writes a per-device file for each entry; failing that, it scans the data directory for prefixed
 * files whose content parses as device data, and either way it records the found IDs as a new ID
 * list. Per-device files are accepted in both single-object and array form, and most failures are
 * logged and turned into empty or null results, with only the historical load rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Wrappers;

namespace LensControlService.Devices
{
    /// <summary>
    /// Holds no cached device data: each call reads or writes storage, so callers pass the full
    /// current device collection when saving.
    /// </summary>
    internal sealed class DevicesDatabase : IDevicesDatabase
    {
        /// <summary>
        /// A per-device file name is this prefix followed by the ID, so "cam01" is stored as
        /// "device_cam01". The same prefix with a wildcard drives the directory scan, which strips
        /// it off again to recover the ID.
        /// </summary>
        private const string DevicePropertiesFileNamePrefix = "device_";
        /// <summary>
        /// Name of the ID list in the object database. Migration also probes a file of this name
        /// directly in the data path, expecting an array of full device objects there.
        /// </summary>
        private const string DevicesFileName = "devicesList";

        private readonly ILogger<DevicesDatabase> logger;
        /// <summary>
        /// Used for every write and for reading the ID list, but not for reading per-device files.
        /// </summary>
        private readonly IObjectDatabase database;
        /// <summary>
        /// Used directly for existence checks, file reads, directory enumeration and the copy and
        /// delete steps of migration.
        /// </summary>
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Read once in the constructor; every file name in this class is resolved under this
        /// directory.
        /// </summary>
        private readonly string serviceProgramDataPath;

        public DevicesDatabase(
            ILogger<DevicesDatabase> logger,
            IObjectDatabase database,
            IFileSystem fileSystem,
            IOptions<ConstantsOptions> constantsOptions)
        {
            this.logger = logger;
            this.database = database;
            this.fileSystem = fileSystem;
            this.serviceProgramDataPath = constantsOptions.Value.ServiceProgramDataPath;
        }

        /// <summary>
        /// Loads devices one at a time in the order given, so the result keeps the input order. It
        /// leaves out any ID that is null or empty, has no file, or fails to read or parse. A null
        /// or empty input gives an empty list, never null.
        /// </summary>
        public async Task<List<DeviceData>> LoadDevicePropertiesAsync(List<string> deviceIds, CancellationToken cancellationToken)
        {
            if (deviceIds == null || !deviceIds.Any())
            {
                return new List<DeviceData>();
            }

            var deviceProperties = new List<DeviceData>();
            foreach (string deviceId in deviceIds)
            {
                // An empty ID would build a file name equal to the bare prefix, so it is skipped.
                if (string.IsNullOrEmpty(deviceId))
                {
                    continue;
                }

                // LoadSingleDeviceAsync already catches read and parse errors. This catch covers
                // anything thrown outside that, such as the existence check, which runs before
                // that method's own try, so one failing ID does not stop the remaining ones.
                try
                {
                    DeviceData deviceData = await LoadSingleDeviceAsync(deviceId, cancellationToken);
                    if (deviceData != null)
                    {
                        deviceProperties.Add(deviceData);
                    }
                }
                catch (Exception ex)
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError(ex, "Error loading device file for ID {DeviceId}", deviceId);
                    }
                }
            }
            return deviceProperties;
        }

        /// <summary>
        /// Writes the ID list first and then every device file concurrently. Any exception is
        /// logged and swallowed, so the caller cannot tell whether all files were written. If the
        /// ID list write throws, no device file is written in that call.
        /// </summary>
        public async Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, CancellationToken cancellationToken)
        {
            using PerformanceLogger methodPerf = new(this.logger, nameof(this.SaveDevicesToDatabaseAsync), LogLevel.Trace);
            try
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Saving devices to database \"{DevicesFileName}\"", DevicesFileName);
                }

                // Save the list of device IDs
                var deviceIds = deviceProperties.Select(x => x.DeviceId).ToList();
                await this.database.SaveAsync(deviceIds, DevicesFileName, cancellationToken, this.serviceProgramDataPath);

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Saved {DevicesCount} devices to database \"{DevicesFileName}\"", deviceProperties.Count, DevicesFileName);
                }

                // Save each device's properties to a separate file
                await Task.WhenAll(deviceProperties.Select(oneDeviceProperties =>
                    this.database.SaveAsync(oneDeviceProperties, DevicePropertiesFileNamePrefix + oneDeviceProperties.DeviceId, cancellationToken, this.serviceProgramDataPath)
                ).ToList());
            }
            catch (Exception e)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(e, "Failed to save devices to database: \"{DevicesFileName}\"", DevicesFileName);
                }
            }
        }

        /// <summary>
        /// Rewrites the full ID list from the given collection, then writes only the device whose
        /// ID equals deviceId. The ID list therefore always mirrors the collection passed in, even
        /// when the target device is absent from it. The IDs are gathered before the try, so a null
        /// collection throws to the caller instead of being logged.
        /// </summary>
        public async Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, string deviceId, CancellationToken cancellationToken)
        {
            using PerformanceLogger methodPerf = new(this.logger, "SaveDeviceToDatabase", LogLevel.Trace);
            var allDeviceIds = deviceProperties.Select(p => p.DeviceId).ToList();
            try
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Saving one device to database \"{DevicesFileName}\"", DevicesFileName);
                }

                // The ID list is serialized only when trace logging is on. This is why these calls
                // are guarded by IsEnabled instead of relying on the logger's own filtering.
                if (this.logger.IsEnabled(LogLevel.Trace))
                {
                    string serializedDeviceIds = JsonSerializer.Serialize(allDeviceIds, DefaultJsonOptions.SerializeForLogs);
                    this.logger.LogTrace("Saving device ids to file \"{DevicesFileName}\": {SerializedDeviceIds}", DevicesFileName, serializedDeviceIds);
                }

                // Save the updated list of device IDs
                await this.SaveDeviceIdsListAsync(allDeviceIds, cancellationToken);

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Saved {DevicesCount} device ids to file \"{DevicesFileName}\"", allDeviceIds.Count, DevicesFileName);
                }

                // Matching is an exact, case-sensitive string comparison. With duplicate IDs, only
                // the first matching entry is saved.
                var deviceToSave = deviceProperties.FirstOrDefault(d => d.DeviceId == deviceId);

                if (deviceToSave != null)
                {
                    await this.database.SaveAsync(deviceToSave, DevicePropertiesFileNamePrefix + deviceId, cancellationToken, this.serviceProgramDataPath);
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug("Saved device properties for {DeviceId}", deviceId);
                    }
                }
                else if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning("Device data not found for {DeviceId} in provided device properties", deviceId);
                }
            }
            catch (Exception e)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(e, "Failed to save device {DeviceId} to database", deviceId);
                }
            }
        }

        /// <summary>
        /// Returns the devices named by the stored ID list, or found by migration when that list is
        /// missing or empty. Unlike the other public methods, it rethrows after logging any
        /// exception.
        /// </summary>
        public async Task<List<DeviceData>> LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
        {
            using PerformanceLogger methodPerf = new(this.logger, nameof(this.LoadHistoricalDevicesAsync), LogLevel.Trace);
            try
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Reading historical devices from database \"{DevicesFileName}\"", DevicesFileName);
                }

                // Try to load the list of device IDs
                var deviceIds = await this.LoadDeviceIdsListAsync(cancellationToken);

                // A null here means the read failed or produced nothing, and it is treated like an
                // empty list. Either way the legacy scan runs, and that scan writes a new ID list
                // when it finds devices, so later calls normally take the direct path.
                if (deviceIds == null || !deviceIds.Any())
                {
                    // Fallback: scan for existing device files (backward compatibility)
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("No device IDs found in database \"{DevicesFileName}\", scanning for individual device files (backward compatibility)", DevicesFileName);
                    }

                    deviceIds = await this.ScanAndMigrateLegacyDevicesAsync(cancellationToken);

                    if (deviceIds.Count > 0)
                    {
                        if (this.logger.IsEnabled(LogLevel.Information))
                        {
                            this.logger.LogInformation("Found {Count} device files using legacy format scanning", deviceIds.Count);
                        }
                    }
                }

                // The scan returns a list rather than null on every path, so reaching this branch
                // means neither the stored list nor migration found any ID.
                if (deviceIds == null || !deviceIds.Any())
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                    {
                        this.logger.LogWarning("No device IDs found in database \"{DevicesFileName}\" or legacy files", DevicesFileName);
                    }
                    return new List<DeviceData>();
                }

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    string displayList = string.Join(", ", deviceIds.Select(id => $"\"{id}\""));
                    this.logger.LogDebug("Raw device IDs list: [{RawDeviceIdsList}]", displayList);
                }

                // Filter out null/empty entries
                var validDeviceIds = deviceIds.Where(id => !string.IsNullOrEmpty(id)).ToList();

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Found {TotalCount} device IDs, {ValidCount} valid IDs after filtering",
                        deviceIds.Count, validDeviceIds.Count);
                }

                if (validDeviceIds.Count == 0)
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                    {
                        this.logger.LogWarning("No valid device IDs found in database \"{DevicesFileName}\"", DevicesFileName);
                    }
                    return new List<DeviceData>();
                }

                // Load each device's properties
                var devices = await this.LoadDevicePropertiesAsync(validDeviceIds, cancellationToken);

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Loaded {Count} device properties from {ValidCount} valid device IDs", devices.Count, validDeviceIds.Count);
                }

                return devices;
            }
            catch (Exception e)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(e, "An error occurred while loading historical devices");
                }
                throw;
            }
        }

        /// <summary>
        /// Returns null on any read failure instead of throwing. An unreadable ID list therefore
        /// sends the caller down the migration path rather than failing the whole load.
        /// </summary>
        private async Task<List<string>?> LoadDeviceIdsListAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await this.database.ReadAsync<List<string>>(DevicesFileName, cancellationToken, this.serviceProgramDataPath);
            }
            catch (Exception e)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(e, "Failed to load device IDs list from {FileName}", DevicesFileName);
                }
                return null;
            }
        }

        /// <summary>
        /// The IDs are materialized so the stored object is a List&lt;string&gt;, the same type
        /// LoadDeviceIdsListAsync reads back. Failures are only logged as warnings and never reach
        /// the caller.
        /// </summary>
        private async Task SaveDeviceIdsListAsync(IEnumerable<string> deviceIds, CancellationToken cancellationToken)
        {
            try
            {
                await this.database.SaveAsync(deviceIds.ToList(), DevicesFileName, cancellationToken, this.serviceProgramDataPath);
            }
            catch (Exception e)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(e, "Failed to save device IDs list to {FileName}", DevicesFileName);
                }
            }
        }

        /// <summary>
        /// Builds the path itself as data path plus prefix plus ID, rather than asking the object
        /// database, so it finds only files stored under exactly that name. A missing file gives
        /// null with a warning, and a read or parse error gives null with an error log.
        /// </summary>
        private async Task<DeviceData?> LoadSingleDeviceAsync(string deviceId, CancellationToken cancellationToken)
        {
            string fileName = DevicePropertiesFileNamePrefix + deviceId;
            string filePath = Path.Combine(this.serviceProgramDataPath, fileName);

            if (!this.fileSystem.FileExists(filePath))
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning("Device file does not exist: {FilePath}", filePath);
                }
                return null;
            }

            try
            {
                string jsonContent;
                using (Stream stream = this.fileSystem.OpenFile(filePath))
                using (StreamReader reader = new StreamReader(stream))
                {
                    jsonContent = await reader.ReadToEndAsync();
                }

                // The whole text is read before parsing because it may be tried twice, first as an
                // object and then as an array.
                return this.DeserializeDeviceData(jsonContent, deviceId);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Error reading device file for ID {DeviceId}", deviceId);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the file text, or null when the file is absent or reading throws. Callers treat
        /// null and empty text alike.
        /// </summary>
        private async Task<string?> ReadFileContentAsync(string filePath, CancellationToken cancellationToken)
        {
            try
            {
                if (this.fileSystem.FileExists(filePath))
                {
                    using (Stream stream = this.fileSystem.OpenFile(filePath))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug(ex, "Error reading file {FilePath}", filePath);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes one migrated device to its per-device file unless that file already exists, so
        /// migration never replaces a file already in the current format. Serialization and copy
        /// errors are not caught here; they reach the caller's catch.
        /// </summary>
        private async Task SaveDeviceFileAtomicallyAsync(DeviceData device, CancellationToken cancellationToken)
        {
            string targetFilePath = Path.Combine(this.serviceProgramDataPath, DevicePropertiesFileNamePrefix + device.DeviceId);

            // Don't overwrite existing new format files
            if (this.fileSystem.FileExists(targetFilePath))
            {
                return;
            }

            // Write to a temporary file first
            string tempFilePath = Path.GetTempFileName();

            try
            {
                string json = JsonSerializer.Serialize(device);
                using (FileStream tempStream = new FileStream(tempFilePath, FileMode.Create))
                using (StreamWriter writer = new StreamWriter(tempStream))
                {
                    await writer.WriteAsync(json);
                }

                // Copy the temporary file to the target location
                this.fileSystem.CopyFile(tempFilePath, targetFilePath, overwrite: false);

                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("Migrated legacy device {DeviceId} to new format", device.DeviceId);
                }
            }
            finally
            {
                // Clean up temporary file
                try
                {
                    // The temp file is removed whether or not the copy succeeded. A failed delete
                    // is only logged, so an exception here cannot replace the one already
                    // propagating from the try block.
                    if (this.fileSystem.FileExists(tempFilePath))
                    {
                        this.fileSystem.DeleteFile(tempFilePath);
                    }
                }
                catch (Exception ex)
                {
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug(ex, "Failed to delete temporary file during migration: {TempFile}", tempFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Tries the single-object form first and the array form second. A JSON array fails the
        /// object attempt with a JsonException and then succeeds as an array.
        /// </summary>
        private DeviceData? DeserializeDeviceData(string jsonContent, string deviceId)
        {
            // Modern format: single device object
            var singleDevice = this.TryDeserializeSingleObject(jsonContent, deviceId);
            if (singleDevice != null)
            {
                return singleDevice;
            }

            // Legacy format: array of devices
            return this.TryDeserializeFromArray(jsonContent, deviceId);
        }

        /// <summary>
        /// Returns null both when the JSON is not an object and when it is the literal null, and
        /// either case moves on to the array attempt. Only JsonException is caught here; other
        /// exceptions propagate to LoadSingleDeviceAsync, which logs them and returns null.
        /// </summary>
        private DeviceData? TryDeserializeSingleObject(string jsonContent, string deviceId)
        {
            try
            {
                var deviceData = JsonSerializer.Deserialize<DeviceData>(jsonContent);
                if (deviceData != null)
                {
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug("Successfully loaded device {DeviceId} using single object format", deviceId);
                    }
                    return deviceData;
                }
            }
            catch (JsonException)
            {
                // Continue to next format attempt
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Failed to deserialize as single object, trying array format for {DeviceId}", deviceId);
                }
            }
            return null;
        }

        /// <summary>
        /// A null or empty array gives null. Otherwise the entry whose DeviceId equals the
        /// requested ID is returned, and if none matches, the first entry is used instead. For
        /// example, the file for "cam01" holding devices cam02 and cam03 yields cam02, with a
        /// warning.
        /// </summary>
        private DeviceData? TryDeserializeFromArray(string jsonContent, string deviceId)
        {
            try
            {
                var deviceArray = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);
                if (deviceArray == null || deviceArray.Count == 0)
                {
                    return null;
                }

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Successfully loaded device {DeviceId} using legacy array format with {Count} devices", deviceId, deviceArray.Count);
                }

                // Find the matching device by device ID, or use the first device if no exact match
                DeviceData? matchingDevice = deviceArray.FirstOrDefault(d => d.DeviceId == deviceId);
                if (matchingDevice != null)
                {
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug("Found matching device {DeviceId} in legacy array format", deviceId);
                    }
                    return matchingDevice;
                }

                // Fall back to first device if no exact match (for backward compatibility)
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning("No exact device ID match found in legacy array format for {DeviceId}, using first device from array", deviceId);
                }
                return deviceArray[0];
            }
            catch (JsonException ex)
            {
                // Reaching here means both formats failed, so this is the only place the parse
                // failure is logged as an error.
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Failed to deserialize device data for {DeviceId} in any format", deviceId);
                }
                return null;
            }
        }

        /// <summary>
        /// Used only by the directory scan. Any non-empty array passes, even if its entries carry
        /// no ID, but a single object must have a non-empty DeviceId. An empty array "[]" passes
        /// neither check: it is too short as a list and throws as an object.
        /// </summary>
        private bool IsValidDeviceData(string jsonContent)
        {
            try
            {
                // Try to deserialize as array
                var devices = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);
                if (devices != null && devices.Count > 0)
                {
                    return true;
                }
            }
            catch (JsonException)
            {
                // Not an array, try single object
            }

            try
            {
                // Try to deserialize as single device
                var device = JsonSerializer.Deserialize<DeviceData>(jsonContent);
                return device != null && !string.IsNullOrEmpty(device.DeviceId);
            }
            catch (JsonException)
            {
                // Not a valid single device either
            }

            return false;
        }

        /// <summary>
        /// Scans for legacy device files and attempts to migrate them to the new format.
        /// </summary>
        private async Task<List<string>> ScanAndMigrateLegacyDevicesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A missing data directory means there is nothing to migrate, so an empty list is
                // returned before any enumeration is attempted.
                if (!this.fileSystem.DirectoryExists(this.serviceProgramDataPath))
                {
                    if (this.logger.IsEnabled(LogLevel.Debug))
                    {
                        this.logger.LogDebug("Service program data path does not exist: {Path}", this.serviceProgramDataPath);
                    }
                    return new List<string>();
                }

                // List-file migration takes priority; the per-file scan runs only when it yields
                // no ID.
                var deviceIds = await this.TryMigrateLegacyDeviceListFileAsync(cancellationToken);
                if (deviceIds.Count > 0)
                {
                    return deviceIds;
                }

                return await this.ScanForIndividualDeviceFilesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // Any failure, including one from directory enumeration, yields an empty list, so
                // the caller returns no devices instead of throwing.
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Error scanning for legacy device files in {Path}", this.serviceProgramDataPath);
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// Attempts to migrate legacy device list files to the new format.
        /// </summary>
        private async Task<List<string>> TryMigrateLegacyDeviceListFileAsync(CancellationToken cancellationToken)
        {
            // The two candidates are probed in order: a file named "devices", then one named like
            // the ID list. Each is expected to hold a JSON array of full device objects, and the
            // first candidate that yields at least one ID ends the search.
            string[] legacyFilePaths =
            [
                Path.Combine(this.serviceProgramDataPath, "devices"),
                Path.Combine(this.serviceProgramDataPath, DevicesFileName)
            ];
            // Shared across both candidates. IDs added before an exception in the first file stay
            // in the list and are returned together with any from the second, and a non-empty
            // result still stops the per-file scan in the caller.
            var deviceIds = new List<string>();

            foreach (string legacyFilePath in legacyFilePaths)
            {
                string? jsonContent = await this.ReadFileContentAsync(legacyFilePath, cancellationToken);
                if (string.IsNullOrEmpty(jsonContent))
                {
                    continue;
                }

                try
                {
                    // A plain ID list of strings does not fit this shape and throws. That
                    // exception lands in the catch below, and the loop moves on to the next
                    // candidate.
                    List<DeviceData>? oldDevices = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);
                    if (oldDevices == null || oldDevices.Count == 0)
                    {
                        continue;
                    }

                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("Found legacy device list file with {Count} devices", oldDevices.Count);
                    }

                    foreach (DeviceData device in oldDevices)
                    {
                        // Entries without an ID have no file name to migrate to, so they are
                        // skipped.
                        if (!string.IsNullOrEmpty(device.DeviceId))
                        {
                            deviceIds.Add(device.DeviceId);
                            // An existing per-device file is left untouched, but its ID has
                            // already been added to the list above.
                            await this.SaveDeviceFileAtomicallyAsync(device, cancellationToken);
                        }
                    }

                    // Save the device IDs list in new format
                    if (deviceIds.Count > 0)
                    {
                        await this.SaveDeviceIdsListToNewFormatAsync(deviceIds, cancellationToken);
                        return deviceIds;
                    }
                }
                catch (Exception ex)
                {
                    if (this.logger.IsEnabled(LogLevel.Warning))
                    {
                        this.logger.LogWarning(ex, "Error processing potential legacy file: {FilePath}", legacyFilePath);
                    }
                }
            }

            return deviceIds;
        }

        /// <summary>
        /// Scans for individual device files and builds device ID list.
        /// </summary>
        private async Task<List<string>> ScanForIndividualDeviceFilesAsync(CancellationToken cancellationToken)
        {
            var deviceIds = new List<string>();
            // The wildcard pattern narrows the enumeration to prefixed names. The StartsWith check
            // below repeats the test case-insensitively on the bare file name before the prefix is
            // cut off.
            var deviceFiles = this.fileSystem.EnumerateFiles(this.serviceProgramDataPath, DevicePropertiesFileNamePrefix + "*");

            foreach (string deviceFile in deviceFiles)
            {
                string fileName = this.fileSystem.GetFileName(deviceFile);
                if (fileName.StartsWith(DevicePropertiesFileNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the prefix becomes the ID, extension included, so
                    // "device_cam01.json" gives "cam01.json". LoadSingleDeviceAsync later rebuilds
                    // exactly the same file name from that ID.
                    string deviceId = fileName[DevicePropertiesFileNamePrefix.Length..];
                    // A file named only by the prefix yields an empty ID and is ignored.
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        // Verify the file is actually a device file by checking its content
                        if (await this.IsValidDeviceFileAsync(deviceFile, cancellationToken))
                        {
                            deviceIds.Add(deviceId);
                            if (this.logger.IsEnabled(LogLevel.Debug))
                            {
                                this.logger.LogDebug("Found legacy device file: {FileName} -> Device ID: {DeviceId}", fileName, deviceId);
                            }
                        }
                    }
                }
            }

            // Create the device IDs list file if we found any devices
            if (deviceIds.Count > 0)
            {
                // IDs keep the enumeration order, and saving them as the ID list lets later loads
                // skip this scan.
                await this.SaveDeviceIdsListToNewFormatAsync(deviceIds, cancellationToken);
            }

            return deviceIds;
        }

        /// <summary>
        /// Saves the device IDs list in the new format.
        /// </summary>
        private async Task SaveDeviceIdsListToNewFormatAsync(List<string> deviceIds, CancellationToken cancellationToken)
        {
            try
            {
                // An empty list is never written, so this step cannot create an empty ID list
                // file.
                if (deviceIds.Count > 0)
                {
                    await this.SaveDeviceIdsListAsync(deviceIds, cancellationToken);
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("Migrated device IDs list to new format with {Count} devices", deviceIds.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(ex, "Failed to migrate device IDs list to new format");
                }
            }
        }

        /// <summary>
        /// Validates whether a file is a valid legacy device file.
        /// </summary>
        private async Task<bool> IsValidDeviceFileAsync(string filePath, CancellationToken cancellationToken)
        {
            // Any read or validation error counts as "not a device file", so one bad file only
            // drops itself from the scan.
            try
            {
                string? content = await this.ReadFileContentAsync(filePath, cancellationToken);
                if (string.IsNullOrEmpty(content))
                {
                    return false;
                }

                return this.IsValidDeviceData(content);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug(ex, "Could not validate device file: {FilePath}", filePath);
                }
                return false;
            }
        }
    }
}
