/*
 * Declares the system-database queries that the service needs, along with a thin layer over the
 * Windows registry. IWindowsRegistryTool opens subkeys of a raw Microsoft.Win32 key and reads and
 * writes values through the wrapper. IRegistryKey wraps one key, exposes the underlying
 * Microsoft.Win32 key when there is one, and is disposable, so whoever opens a key should dispose
 * it.
 */
using LensControlService.Interfaces.ClientContext;
using Microsoft.Win32;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// What the operating system records about the installed applications and this machine: the
/// registry on Windows, plist files on macOS.
/// </summary>
public interface ISystemDatabase
{
    Dictionary<string, string> GetInstalledCalveBex();
    string? GetLensDesktopProductVersion();
    string? GetLDCombinedProductVersion();
    void SetMtrLogPath(string path);
    void RemoveMtrLogPath(string path);
    string GetDeviceId();
    string GetMachineGuid();
    bool IsLensDesktopInstalledInNoDataMode();
    bool IsLensDesktopInstalledInNoUserInfoMode();
    bool IsLensDesktopInstalledLoginless();
    Context GetRoomContext();
    string GetRoomLoginlessToken();
}

public interface IWindowsRegistryTool
{
    IRegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey key, string keyName);
    object? GetValue(IRegistryKey key, string keyName);
    void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind);
}

public interface IRegistryKey : IDisposable
{
    Microsoft.Win32.RegistryKey? SystemRegistryKey { get; }
    /// <summary>
    /// writable defaults to true, so a plain OpenSubKey(name) call asks for write access.
    /// </summary>
    IRegistryKey? OpenSubKey(string name, bool writable = true);
    object? GetValue(string keyName);
    void SetValue(string valueName, object value, RegistryValueKind valueKind);
    IRegistryKey? GetSubKey(Func<IRegistryKey, bool> predicate);
}
