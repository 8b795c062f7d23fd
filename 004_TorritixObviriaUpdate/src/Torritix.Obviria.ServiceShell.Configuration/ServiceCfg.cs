using System;
using Torritix.Obviria.Configuration;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// Settings of the update engine, bound to a storage by ConfigManager.Configure.
    /// </summary>
    public static class ServiceCfg
    {
        public static ConfigValue<bool> DisableProxyCheck { get; set { field.Value = value; } } = new ConfigValue<bool>(false);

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
