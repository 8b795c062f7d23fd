using System;
using Torritix.Obviria.Configuration;

namespace Torritix.App.Core.Configuration
{
    /// <summary>
    /// Settings of the RALTARIO programs, bound to a storage by ConfigManager.Configure.
    /// </summary>
    public static class RALTARIOCfg
    {
        /// <summary>
        /// The last boot time of the computer when installed updates asked for a reboot; empty when
        /// no reboot is pending.
        /// </summary>
        public static ConfigValue<string> RequiredRebootPending { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

        /// <summary>
        /// The vendor's catalog, scanned when no catalog location is given or stored.
        /// </summary>
        public static ConfigValue<string> DefaultCatalogLocation { get; set { field.Value = value; } } = new ConfigValue<string>("https://downloads.torritix.example/catalog/CatalogPC.xml");
    }
}
