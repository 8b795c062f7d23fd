using System;
using Torritix.Obviria.Configuration;

namespace Torritix.Obviria.ServiceShell.Core.Configuration
{
    /// <summary>
    /// Settings that the update service and its clients share, bound to a storage by
    /// ConfigManager.Configure.
    /// </summary>
    public static class CommonCfg
    {
        /// <summary>
        /// How the clients reach the update engine; it runs in each client's process.
        /// </summary>
        public static ConfigValue<string> BindingMode { get; set { field.Value = value; } } = new ConfigValue<string>("InProcess");
    }
}
