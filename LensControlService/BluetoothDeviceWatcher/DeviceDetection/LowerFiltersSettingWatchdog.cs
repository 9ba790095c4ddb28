/*
 * Keeps a required entry in the LowerFilters multi-string of the Bluetooth enumeration device's
 * registry key. Start finds that key from value "0" under a Bluetooth service's Enum key, builds a
 * WMI RegistryValueChangeEvent query for it, starts the watcher and then runs one check. The
 * startup check and every change event go through VerifyHpPairDriverSettings. That method returns
 * early if HpPairFilterListEntry is present or no OEM INF originates from HpPairInfFileName, and
 * otherwise appends the entry and writes the list back. Start, Stop and the event handler all run
 * under synchronizationMutex.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using LensControlService.Interfaces.Database;
    using LensControlService.Utilities.Wrappers.EventWatcher;
    using Microsoft.Extensions.Logging;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;

    // Background: whenever a bluetooth adapter is enabled/disabled, the system removes the HpPair driver from the Lower Filters list
    // and it is required for the system to be restarted for HpPair to function properly again or disable/re-enable HpPair device manually.
    // This class listens to the lower filters registry key and restores the required driver.

    // Read device info from registry and discover Bluetooth enumeration device.
    // Subscribe to device registry value changes (LowerFilters value)
    // If current settings don't match expected, restore expected settings.
    // fail silently
    public class LowerFiltersSettingWatchdog : ILowerFiltersSettingWatchdog
    {
        /// <summary>
        /// These paths are searched in order, BTHUSB first and then BtMini, and the first one whose
        /// value "0" is a non-blank string supplies the device.
        /// </summary>
        private static readonly string[] btEnumDevRegistryPaths = new[]
        {
            "SYSTEM\\CurrentControlSet\\Services\\BTHUSB\\Enum",
            "SYSTEM\\CurrentControlSet\\Services\\BtMini\\Enum"
        };

        /// <summary>
        /// This prefix is joined to the id read from value "0", so an id of X\Y yields
        /// SYSTEM\CurrentControlSet\Enum\X\Y, which is opened under HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string EnumDeviceRegPath = "SYSTEM\\CurrentControlSet\\Enum\\";

        // Registry key to monitor for changes
        private const string LowerFiltersRegHive = "HKEY_LOCAL_MACHINE";
        private const string LowerFiltersRegValue = "LowerFilters";
        private const string BtEnumDevValueName = "0";

        // Exact value of the driver we care about
        private const string HpPairFilterListEntry = "HpPair";
        /// <summary>
        /// Compared case-insensitively with each OEM INF's original name to decide whether the
        /// driver is still installed.
        /// </summary>
        private const string HpPairInfFileName = "hppair.inf";

        /// <summary>
        /// The placeholders are hive, key path and value name, and Start doubles the key path's
        /// backslashes because WQL string literals treat a backslash as an escape.
        /// </summary>
        private const string WqlQueryFormat = "SELECT * FROM RegistryValueChangeEvent WHERE Hive='{0}' AND KeyPath='{1}' AND ValueName='{2}'";

        /// <summary>
        /// Serializes Start, Stop and the change handler, so a check never runs alongside startup,
        /// tear-down or another event.
        /// </summary>
        private readonly object synchronizationMutex;
        /// <summary>
        /// Set only after the watcher has started and the first check has run, and the Started
        /// property reads it without the lock.
        /// </summary>
        private bool started;
        private readonly ILogger<LowerFiltersSettingWatchdog> logger;
        private readonly IInterop interop;
        private readonly IManagementEventWatcherFactory managementEventWatcherFactory;
        private readonly IWindowsRegistryTool registryTool;

        private string btEnumDevice = string.Empty;
        /// <summary>
        /// Null until Start runs, and Stop detaches and stops it but keeps the reference until the
        /// next Start replaces it.
        /// </summary>
        private IManagementEventWatcher? lowerFiltersRegistryWatcher;

        public LowerFiltersSettingWatchdog(ILogger<LowerFiltersSettingWatchdog> logger, IInterop interop, IManagementEventWatcherFactory managementEventWatcherFactory, IWindowsRegistryTool windowsRegistryTool)
        {
            synchronizationMutex = new object();

            this.logger = logger;
            this.interop = interop;
            this.managementEventWatcherFactory = managementEventWatcherFactory;
            this.registryTool = windowsRegistryTool;
        }

        /// <summary>
        /// Returns true at once when already started, false if discovery or watcher setup throws,
        /// and otherwise true after the initial check.
        /// </summary>
        public bool Start()
        {
            lock (synchronizationMutex)
            {
                if (started)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("HpPair lower filters watchdog already started.");
                    }
                    return started;
                }

                try
                {
                    btEnumDevice = DiscoverBluetoothEnumDevice();                                                                                     

                    // For example, SYSTEM\CurrentControlSet\Enum\X\Y becomes KeyPath
                    // 'SYSTEM\\CurrentControlSet\\Enum\\X\\Y'.
                    string query = string.Format(WqlQueryFormat, LowerFiltersRegHive, btEnumDevice.Replace("\\", "\\\\"), LowerFiltersRegValue);
                    lowerFiltersRegistryWatcher = managementEventWatcherFactory.CreateManagementEventWatcher(query);
                    lowerFiltersRegistryWatcher.EventArrived += OnLowerFiltersRegistryChanged;
                    lowerFiltersRegistryWatcher.Start();
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Failed to start LowerFilters value watchdog: " + e.Message);
                    }
                    // started stays false, so a later Start repeats discovery from scratch.
                    return false;
                }

                // verify settings on startup
                VerifyHpPairDriverSettings();

                // The check above runs after the watcher is live, so it covers removals made
                // before watching began, and an event that arrives meanwhile waits on the lock.
                started = true;
            }

            return started;
        }

        /// <summary>
        /// Only logs when not started, logs any failure to stop the watcher, and clears started
        /// anyway so Start can run again.
        /// </summary>
        public void Stop()
        {
            lock (synchronizationMutex)
            {
                if (!started)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("HpPair lower filters watchdog already stopped.");
                    }
                    return;
                }

                try
                {
                    if (lowerFiltersRegistryWatcher != null)
                    {
                        lowerFiltersRegistryWatcher.EventArrived -= OnLowerFiltersRegistryChanged;
                        lowerFiltersRegistryWatcher.Stop();
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Failed to stop LowerFilters value watchdog: " + e.Message);
                    }
                }

                started = false;
            }
        }

        public bool Started => started;

        /// <summary>
        /// Turns a missing key into an exception, so callers handle absence and access errors in
        /// one catch.
        /// </summary>
        private IRegistryKey OpenRegistrySubKey(RegistryKey? key, string keyName)
        {
            IRegistryKey? registryKey = registryTool.OpenSubKey(key, keyName);

            return registryKey ?? throw new Exception("Registry sub-key " + keyName + " not found.");
        }

        /// <summary>
        /// Does the same for absent values, and because callers cast the result, a value of the
        /// wrong registry type raises InvalidCastException.
        /// </summary>
        private object GetRegistryValue(IRegistryKey key, string registryValueName)
        {
            object? value = registryTool.GetValue(key, registryValueName);

            return value ?? throw new Exception("Registry value " + registryValueName + " not found.");
        }

        /// <summary>
        /// A missing key, missing value, non-string value or blank string moves on to the next
        /// path, and if none works the final exception makes Start return false.
        /// </summary>
        private string DiscoverBluetoothEnumDevice()
        {
            foreach (var btRegKeyPath in btEnumDevRegistryPaths)
            {
                try
                {
                    var btMini = OpenRegistrySubKey(Registry.LocalMachine, btRegKeyPath);
                    var dev = (string)GetRegistryValue(btMini, BtEnumDevValueName);

                    // reg_sz (possibly empty)
                    if (string.IsNullOrWhiteSpace(dev))
                    {
                        continue;
                    }

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"Bluetooth enumeration device: {EnumDeviceRegPath}{dev}.");
                    }

                    return EnumDeviceRegPath + dev;
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"Failed to read registry value {BtEnumDevValueName} from {btRegKeyPath}: {e.Message}");
                    }
                }

            }

            throw new Exception("Bluetooth enumeration device not found.");
        }

        /// <summary>
        /// The event data is ignored, and each change reruns the full check. The write made here
        /// raises another event, but the entry is then present, so that check returns without
        /// writing.
        /// </summary>
        private void OnLowerFiltersRegistryChanged(object sender, ManagementEventArgs e)
        {
            lock (synchronizationMutex)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Bluetooth device filter list changed.");
                }

                VerifyHpPairDriverSettings();
            }
        }

        // Verify driver options if they haven't changed
        private void VerifyHpPairDriverSettings()
        {
            // A read throws only when the enumeration device key is missing, while a missing or
            // non-list LowerFilters value arrives as an empty list.
            List<string> filterList;

            try
            {
                filterList = ReadBtEnumDeviceLowerFiltersList();
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Failed to read LowerFilters list of enumerator device. Ignoring change. Message: '" + e.Message + "'");
                }

                return;
            }

            // The comparison is case-insensitive, so an existing "hppair" entry also satisfies it.
            if (filterList.Contains(HpPairFilterListEntry, StringComparer.InvariantCultureIgnoreCase))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("HpPair driver is present in LowerFilters list. Nothing to do.");
                }

                return;
            }

            // Restoring is skipped when no OEM INF has HpPairInfFileName as its original name, so
            // the entry is not re-added for an absent driver.
            if (!IsHpPairDriverInstalled())
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Driver is not installed on the system. Ignoring removal from filters list.");
                }

                return;
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Driver was removed from LowerFilters list but is still installed on the system. Reverting LowerFilters change.");
            }

            // The entry goes after the existing ones, so [A, B] is written back as [A, B, HpPair]
            // and an empty list as [HpPair].
            filterList.Add(HpPairFilterListEntry);
            WriteBtEnumDeviceLowerFiltersList(filterList.ToArray());
        }

        /// <summary>
        /// The key is opened outside the try, so a missing key throws to the caller, while a failed
        /// value read or a value that is not a string[] is logged and yields an empty list.
        /// </summary>
        private List<string> ReadBtEnumDeviceLowerFiltersList()
        {
            IRegistryKey key = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevice);

            try
            {
                return ((string[])GetRegistryValue(key, LowerFiltersRegValue)).ToList();
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Failed to read LowerFilters list: " + e.Message + ". ");
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// Reopens the key on each write and stores the list as a multi-string, logging failures
        /// instead of throwing.
        /// </summary>
        private void WriteBtEnumDeviceLowerFiltersList(string[] filters)
        {
            try
            {
                IRegistryKey key = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevice);
                registryTool.SetValue(key, LowerFiltersRegValue, filters, RegistryValueKind.MultiString);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to write LowerFilters list. HpPair may not function. Message: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A failed name lookup returns an empty string, which never matches.
        /// </summary>
        private bool IsHpPairDriverInstalled()
        {
            foreach (string f in GetInfFilesFromSystem())
            {
                if (GetOriginalInfFileName(f).Equals(HpPairInfFileName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private string[] GetInfFilesFromSystem()
        {
            try
            {
                byte[]? buffer = null;
                uint bufferLen = 0;
                uint requiredSize = 0;

                // get the buffer size we need
                interop.CallSetupGetInfFileList(null, (uint)InfStyle.INF_STYLE_WIN4, buffer, bufferLen, out requiredSize);

                // The first call, made without a buffer, set requiredSize, which is read as UTF-16
                // characters and doubled for bytes, so 40 characters give an 80-byte buffer.
                bufferLen = (uint)(requiredSize * sizeof(char));
                buffer = new byte[bufferLen];
                interop.CallSetupGetInfFileList(null, (uint)InfStyle.INF_STYLE_WIN4, buffer, bufferLen, out requiredSize);

                // The names are NUL-separated and followed by trailing NULs, so splitting leaves
                // empty pieces that the filter drops.
                var listResult = Encoding.Unicode.GetString(buffer).Split('\0');

                // filter out oem Inf files
                var infList = listResult.Where(s => !string.IsNullOrEmpty(s) && s.Contains("oem", StringComparison.CurrentCultureIgnoreCase));

                // Keeps names that contain "oem" anywhere, case-insensitively, such as oem12.inf,
                // and only a Win32Exception is caught here.
                return infList.ToArray();
            }
            catch (Win32Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to get Inf files list: {e.Message}, 0x{e.NativeErrorCode:X}.");
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Uses two calls: the first, with a null handle and zero size, puts the needed byte count
        /// in bufferLen, and the second fills an unmanaged block of that size.
        /// </summary>
        private string GetOriginalInfFileName(string infFile)
        {
            try
            {
                uint bufferLen = 0;

                // get the buffer size we need
                interop.CallSetupGetInfInformation(infFile, (uint)SearchControl.INFINFO_DEFAULT_SEARCH, Interop.UnmanagedMemoryHandle.Null, bufferLen, out bufferLen);

                // Both handles are disposed when the try block exits, whether normally or by
                // exception.
                using var returnBuffer = new Interop.UnmanagedMemoryHandle(Marshal.AllocHGlobal((int)bufferLen));

                // get information for the given Inf file
                interop.CallSetupGetInfInformation(infFile, (uint)SearchControl.INFINFO_DEFAULT_SEARCH, returnBuffer, bufferLen, out bufferLen);

                Interop.SpOriginalFileInfo originalFileInfo = new Interop.SpOriginalFileInfo();
                // The block is sized from the struct's cbSize, and the struct is copied in first
                // so the call sees that field set.
                using var originalFileInfoHandle = new Interop.UnmanagedMemoryHandle(Marshal.AllocHGlobal((int)originalFileInfo.cbSize));

                Marshal.StructureToPtr(originalFileInfo, originalFileInfoHandle.DangerousGetHandle(), false);
                interop.CallSetupQueryInfOriginalFileInformation(returnBuffer, 0, IntPtr.Zero, originalFileInfoHandle);

                originalFileInfo = Marshal.PtrToStructure<Interop.SpOriginalFileInfo>(originalFileInfoHandle.DangerousGetHandle());

                unsafe
                {
                    // Copies originalInfName up to its first NUL into a managed string.
                    return new string(originalFileInfo.originalInfName);
                }
            }
            catch (Win32Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to get original Inf filename for {infFile}. Error: {e.Message}, 0x{e.NativeErrorCode:X}.");
                }
            }

            // Reached only after a Win32Exception, and the empty string never equals
            // HpPairInfFileName.
            return string.Empty;
        }
    }
}
