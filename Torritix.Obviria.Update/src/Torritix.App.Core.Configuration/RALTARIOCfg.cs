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

        /// <summary>
        /// The RALTARIO web page, where the desktop program sends the user for the service.
        /// </summary>
        public static ConfigValue<string> TorritixCommandURL { get; set { field.Value = value; } } = new ConfigValue<string>("https://www.torritix.example/support/raltario");

        /// <summary>
        /// Milliseconds the desktop program waits at the end of its start.
        /// </summary>
        public static ConfigValue<int> StartupDelay { get; set { field.Value = value; } } = new ConfigValue<int>(0);

        /// <summary>
        /// Whether the desktop program opens its setup dialog; cleared once the dialog is closed.
        /// </summary>
        public static ConfigValue<bool> ShowSetupPopup { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

        /// <summary>
        /// When a scan last gave its result (Update.GetLastCheck); MinValue before the first.
        /// </summary>
        public static ConfigValue<DateTime> LastCheck { get; set { field.Value = value; } } = new ConfigValue<DateTime>(DateTime.MinValue);
    }
}
