/*
 * Reads and writes Windows registry values. The instance methods act on a key the caller already
 * holds, while the static lookup opens a path under HKEY_LOCAL_MACHINE read-only and returns a
 * string value.
 */
using Microsoft.Win32;
using System;

namespace LensControlService.Database
{
    class WindowsRegistryTool
    {
        public const string MACHINE_GUID_KEY = @"SOFTWARE\Microsoft\Cryptography";
        public const string MACHINE_GUID_VALUE = "MachineGuid";

        public const string DESKTOP1_KEY = @"Software\Northwind Devices\Northwind Monitor";
        public const string DEVICEID_VALUE = "IOT_DEVICE_ID";

        public RegistryKey OpenSubKey(RegistryKey key, string keyName)
        {
            // Passing true opens the subkey writable, so SetValue can then be used on the returned
            // key; a missing subkey yields null.
            return key.OpenSubKey(keyName, true);
        }

        public object GetValue(RegistryKey key, string keyName)
        {
            return key.GetValue(keyName);
        }

        public void SetValue(RegistryKey key, string valueName, object value, RegistryValueKind valueKind)
        {
            key.SetValue(valueName, value, valueKind);
        }

        public static string GetKeyValueFromRegistyPath(string registryPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath)
                ?? throw new Exception("Registry key not found."))
            {
                // The "as string" cast gives null for an absent value and also for a non-string
                // one such as a DWORD, so both cases throw below.
                var resultValue = key.GetValue(valueName) as string;

                if (resultValue == null)
                {
                    throw new Exception("Version value not found.");
                }

                return resultValue;
            }
        }
    }
}
