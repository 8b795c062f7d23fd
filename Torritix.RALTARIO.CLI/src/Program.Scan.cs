using System;
using System.IO;
using Torritix.App.Core.Configuration;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.RALTARIO.CLI.Operations;

namespace Torritix.RALTARIO.CLI
{
    public static partial class Program
    {
        /// <summary>
        /// Runs /scan with the catalog location, filter and report folder from its options.
        /// </summary>
        private static void RunScan(CommandInfo command)
        {
            ScanUpdatesConsole scan = new ScanUpdatesConsole(
                UpdateCliModel.CreateFilter(
                    GetOptionValue(command, Arguments.OPTION_UPDATE_TYPE),
                    GetOptionValue(command, Arguments.OPTION_UPDATE_SEVERITY),
                    GetOptionValue(command, Arguments.OPTION_UPDATE_DEVICE_CATEGORY)),
                GetCatalogPath(command),
                false,
                GetOptionValue(command, Arguments.OPTION_REPORT));
            scan.Run();
        }

        /// <summary>
        /// The catalog of -catalogLocation, else the stored catalog location, else the default
        /// catalog. Of several locations (';'-separated) the first is used.
        /// </summary>
        private static Uri GetCatalogPath(CommandInfo command)
        {
            string catalogLocation = GetOptionValue(command, Arguments.OPTION_CATLOC);
            if (string.IsNullOrEmpty(catalogLocation))
            {
                catalogLocation = Settings.General.CatalogLocation;
            }

            if (string.IsNullOrEmpty(catalogLocation))
            {
                catalogLocation = RALTARIOCfg.DefaultCatalogLocation;
            }

            catalogLocation = catalogLocation.Split(';')[0].Trim();
            Uri catalogPath;
            if (!Uri.TryCreate(catalogLocation, UriKind.Absolute, out catalogPath))
            {
                catalogPath = new Uri(Path.GetFullPath(catalogLocation));
            }

            return catalogPath;
        }
    }
}
