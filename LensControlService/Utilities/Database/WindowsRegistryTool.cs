/*
 * Gives interface-based access to registry reads, writes and subkey opening by wrapping raw keys
 * in RegistryKey.
 */
using LensControlService.Interfaces.Database;
using Microsoft.Win32;

namespace LensControlService.Utilities.Database;

public class WindowsRegistryTool : IWindowsRegistryTool
{
    public IRegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey key, string keyName)
    {
        // The temporary wrapper is not disposed, so key stays open for its owner; only the
        // returned subkey, or null when it is missing, needs disposing.
        IRegistryKey registryKey = new RegistryKey(key);
        return registryKey.OpenSubKey(keyName);
    }

    public object? GetValue(IRegistryKey key, string keyName)
    {
        return key.GetValue(keyName);
    }

    public void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind)
    {
        key.SetValue(valueName, value, valueKind);
    }
}
