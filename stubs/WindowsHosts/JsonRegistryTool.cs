// Stand-in for the Windows registry under HKEY_LOCAL_MACHINE, which the room settings (023) and the pairing driver's filter watchdog (030) read and write through IWindowsRegistryTool; Registry.LocalMachine is null off Windows (README).
using System.Text.Json;
using System.Text.Json.Nodes;
using LensControlService.Interfaces.Database;
using Microsoft.Win32;

namespace WindowsHosts;

/// <summary>
/// The keys of HKEY_LOCAL_MACHINE in a JSON file: { "SOFTWARE\\Policies\\...": { "ValueName": value } },
/// key paths matched without case, '/' read as '\'. A JSON number is a DWORD (int), a string a
/// string, an array of strings a REG_MULTI_SZ (string[]). A key that the file does not hold opens as
/// null, as a missing registry key does. Each write raises ValueChanged.
/// </summary>
public class JsonRegistryTool(string keyFile) : IWindowsRegistryTool
{
    public IRegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey key, string keyName) => JsonRegistryKey.Open(keyFile, keyName);

    public object? GetValue(IRegistryKey key, string keyName) => key.GetValue(keyName);

    public void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind) => key.SetValue(valueName, value, valueKind);
}

public class JsonRegistryKey : IRegistryKey
{
    /// <summary>
    /// (key file, key path, value name) of each value written.
    /// </summary>
    public static event Action<string, string, string>? ValueChanged;

    private readonly string keyFile;
    private readonly string path;

    private JsonRegistryKey(string keyFile, string path)
    {
        this.keyFile = keyFile;
        this.path = path;
    }

    public Microsoft.Win32.RegistryKey? SystemRegistryKey => null;

    public static JsonRegistryKey? Open(string keyFile, string keyName)
    {
        var path = keyName.Replace('/', '\\').Trim('\\');
        return Find(Read(keyFile), path) is null ? null : new JsonRegistryKey(keyFile, path);
    }

    public IRegistryKey? OpenSubKey(string name, bool writable = true) => Open(keyFile, path + "\\" + name);

    public object? GetValue(string keyName)
    {
        var value = Find(Read(keyFile), path)?.FirstOrDefault(v => string.Equals(v.Key, keyName, StringComparison.OrdinalIgnoreCase)).Value;
        return value?.GetValueKind() switch
        {
            JsonValueKind.Number => value.GetValue<int>(),
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Array => value.AsArray().Select(s => s!.GetValue<string>()).ToArray(),
            _ => null
        };
    }

    public void SetValue(string valueName, object value, RegistryValueKind valueKind)
    {
        var keys = Read(keyFile);
        Find(keys, path)![valueName] = value is string[] strings ? new JsonArray([.. strings.Select(s => JsonValue.Create(s))])
            : valueKind == RegistryValueKind.DWord ? JsonValue.Create(Convert.ToInt32(value)) : JsonValue.Create(value.ToString());
        // Written beside and moved over the file, so that a reader never sees it half written.
        File.WriteAllText(keyFile + ".new", keys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(keyFile + ".new", keyFile, true);
        ValueChanged?.Invoke(keyFile, path, valueName);
    }

    /// <summary>
    /// The first subkey, one level down, that the predicate accepts.
    /// </summary>
    public IRegistryKey? GetSubKey(Func<IRegistryKey, bool> predicate) =>
        Read(keyFile).Select(k => k.Key.Replace('/', '\\'))
            .Where(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase) && !k[(path.Length + 1)..].Contains('\\'))
            .Select(k => new JsonRegistryKey(keyFile, k)).FirstOrDefault(predicate);

    public void Dispose()
    {
    }

    private static JsonObject Read(string keyFile) => JsonNode.Parse(File.ReadAllText(keyFile))!.AsObject();

    private static JsonObject? Find(JsonObject keys, string path) =>
        keys.FirstOrDefault(k => string.Equals(k.Key.Replace('/', '\\'), path, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
}
