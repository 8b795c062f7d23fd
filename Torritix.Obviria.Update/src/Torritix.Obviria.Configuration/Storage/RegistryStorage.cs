using System;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Torritix.Obviria.Configuration.Storage
{
    /// <summary>
    /// Keeps configuration values in a key of the Windows registry, such as
    /// HKLM\SOFTWARE\Torritix\...: a key "A.B.Name" is the value Name of the subkey A\B, kept as
    /// text. A missing key or value reads as no stored value.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class RegistryStorage : IConfigStorage
    {
        private readonly RegistryKey _hive;
        private readonly string _keyPath;

        /// <param name="keyPath">The key, starting with its hive: HKLM, HKEY_LOCAL_MACHINE, HKCU or HKEY_CURRENT_USER.</param>
        public RegistryStorage(string keyPath)
        {
            int slash = keyPath.IndexOf('\\');
            string hive = slash < 0 ? keyPath : keyPath.Substring(0, slash);
            _keyPath = slash < 0 ? string.Empty : keyPath.Substring(slash + 1);
            switch (hive.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    _hive = Registry.LocalMachine;
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    _hive = Registry.CurrentUser;
                    break;
                default:
                    throw new ArgumentException(string.Format("The registry key {0} does not start with HKLM or HKCU.", keyPath), "keyPath");
            }
        }

        public string Read(string key)
        {
            string valueName;
            using (RegistryKey registryKey = _hive.OpenSubKey(SubKeyOf(key, out valueName)))
            {
                object value = registryKey == null ? null : registryKey.GetValue(valueName);
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public void Write(string key, string value)
        {
            string valueName;
            using (RegistryKey registryKey = _hive.CreateSubKey(SubKeyOf(key, out valueName)))
            {
                registryKey.SetValue(valueName, value ?? string.Empty);
            }
        }

        private string SubKeyOf(string key, out string valueName)
        {
            int dot = key.LastIndexOf('.');
            valueName = key.Substring(dot + 1);
            return dot < 0 ? _keyPath : _keyPath + "\\" + key.Substring(0, dot).Replace('.', '\\');
        }
    }
}
