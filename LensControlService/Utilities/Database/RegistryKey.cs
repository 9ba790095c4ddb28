/*
 * Wraps a Windows registry key behind IRegistryKey, forwarding reads and writes and wrapping each
 * opened subkey in a new instance. Each wrapper owns its key and Dispose closes it, so every
 * wrapper returned by OpenSubKey or GetSubKey is the caller's to dispose.
 */
using Microsoft.Win32;
using LensControlService.Interfaces.Database;
using System;

namespace LensControlService.Utilities.Database;

public class RegistryKey : IRegistryKey, IDisposable
{
    public RegistryKey(Microsoft.Win32.RegistryKey registryKey)
    {
        SystemRegistryKey = registryKey;
    }

    public Microsoft.Win32.RegistryKey? SystemRegistryKey { get; private set; }

    /// <summary>
    /// Opens writable by default and returns null, not an exception, when the subkey does not
    /// exist.
    /// </summary>
    public IRegistryKey? OpenSubKey(string name, bool writable = true)
    {
        var subKey = SystemRegistryKey!.OpenSubKey(name, writable);

        if (subKey == null) return null;

        IRegistryKey key = new RegistryKey(subKey);
        return key;
    }

    public object? GetValue(string keyName)
    {
        return SystemRegistryKey!.GetValue(keyName);
    }

    public void SetValue(string valueName, object value, RegistryValueKind valueKind)
    {
        SystemRegistryKey!.SetValue(valueName, value, valueKind);
    }

    public IRegistryKey? GetSubKey(Func<IRegistryKey, bool> predicate)
    {
        // Opens each subkey writable, tests it and closes it; the first match is opened again so
        // the caller gets a live handle, and null means none matched.
        foreach (var subKey in SystemRegistryKey!.GetSubKeyNames())
            using (var subKeyReference = OpenSubKey(subKey))
            {
                if (predicate(subKeyReference!))
                    return OpenSubKey(subKey);
            }

        return null;
    }

    public void Dispose()
    {
        SystemRegistryKey?.Dispose();
        GC.SuppressFinalize(this);
    }
}
