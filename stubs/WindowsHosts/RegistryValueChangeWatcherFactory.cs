// Stand-in for WMI's RegistryValueChangeEvent (System.Management, missing off Windows), which 030's filter watchdog watches through IManagementEventWatcherFactory; it follows the writes to a JsonRegistryTool file (README).
using System.Text.RegularExpressions;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Utilities.Wrappers.EventWatcher;

namespace WindowsHosts;

/// <summary>
/// Watchers of "SELECT * FROM RegistryValueChangeEvent WHERE Hive='..' AND KeyPath='..' AND ValueName='..'"
/// (backslashes doubled in KeyPath) on the HKEY_LOCAL_MACHINE of a JsonRegistryTool file.
/// </summary>
public partial class RegistryValueChangeWatcherFactory(string keyFile) : IManagementEventWatcherFactory
{
    [GeneratedRegex(@"^SELECT \* FROM RegistryValueChangeEvent WHERE Hive='(?<Hive>[^']*)' AND KeyPath='(?<KeyPath>[^']*)' AND ValueName='(?<ValueName>[^']*)'$", RegexOptions.IgnoreCase)]
    private static partial Regex Query();

    public IManagementEventWatcher CreateManagementEventWatcher(string wqlEventQueryString)
    {
        var query = Query().Match(wqlEventQueryString);
        if (!query.Success || !query.Groups["Hive"].Value.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Not a RegistryValueChangeEvent query on HKEY_LOCAL_MACHINE: " + wqlEventQueryString);
        return new Watcher(keyFile, query.Groups["Hive"].Value, query.Groups["KeyPath"].Value.Replace(@"\\", @"\"), query.Groups["ValueName"].Value);
    }

    /// <summary>
    /// Raises EventArrived on the thread pool, as WMI does on its own threads, for each write of the value
    /// while started.
    /// </summary>
    private sealed class Watcher(string keyFile, string hive, string keyPath, string valueName) : IManagementEventWatcher, IManagementBaseObject
    {
        public event EventHandler<ManagementEventArgs>? EventArrived;

        public void Start() => JsonRegistryKey.ValueChanged += OnValueChanged;

        public void Stop() => JsonRegistryKey.ValueChanged -= OnValueChanged;

        public void Dispose() => Stop();

        private void OnValueChanged(string file, string path, string name)
        {
            if (file == keyFile && path.Equals(keyPath, StringComparison.OrdinalIgnoreCase) && name.Equals(valueName, StringComparison.OrdinalIgnoreCase))
                ThreadPool.QueueUserWorkItem(_ => EventArrived?.Invoke(this, new ManagementEventArgs(this)));
        }

        public string GetPropertyValue(string propertyName) => propertyName switch
        {
            "Hive" => hive,
            "KeyPath" => keyPath,
            "ValueName" => valueName,
            _ => throw new ArgumentException("No property " + propertyName)
        };

        public IManagementBaseObject GetPropertyBaseObject(string propertyName) => throw new ArgumentException("No object property " + propertyName);
    }
}
