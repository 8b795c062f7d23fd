using System;
using System.IO;
using Torritix.Obviria.Configuration;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// Settings of the update engine, bound to a storage by ConfigManager.Configure.
    /// </summary>
    public static class ServiceCfg
    {
        public static ConfigValue<bool> DisableProxyCheck { get; set { field.Value = value; } } = new ConfigValue<bool>(false);

        /// <summary>
        /// The engine's activity log file (UTF-16 XML), where apply writes an entry per update and
        /// the update history is read from. Default: Torritix/RALTARIO/ActivityLog.xml in the
        /// user's local application data, the command-line program's default settings folder.
        /// </summary>
        public static ConfigValue<string> ActivityLogPathName { get; set { field.Value = value; } } = new ConfigValue<string>(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torritix", "RALTARIO", "ActivityLog.xml"));

        public static class DemoMode
        {
            public static ConfigValue<bool> IsEnabled { get; set { field.Value = value; } } = new ConfigValue<bool>(false);
        }

        public static class IgnoreList
        {
            public static ConfigValue<string> IsvLocksJson { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

            public static ConfigValue<string> InstalledUpdateJson { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);
        }
    }
}
