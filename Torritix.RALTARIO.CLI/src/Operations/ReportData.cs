using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Torritix.Obviria.Update.Client;
using Torritix.RALTARIO.CLI.Log;

namespace Torritix.RALTARIO.CLI.Operations
{
    /// <summary>
    /// The report of a scan: an XML file that lists the applicable updates.
    /// </summary>
    public class ReportData
    {
        /// <summary>
        /// The name of the report file in the -report folder.
        /// </summary>
        public const string REPORT_FILE = "ApplicableUpdates.xml";

        /// <summary>
        /// Writes the updates to REPORT_FILE in the folder (created if missing), replacing an
        /// earlier report, and logs the file's path.
        /// </summary>
        public void GenerateReport(List<TorritixUpdatePackageInfo> updates, string folder)
        {
            string filePath = Path.Combine(Path.GetFullPath(folder), REPORT_FILE);
            XDocument report = new XDocument(
                new XElement("ApplicableUpdates",
                    new XAttribute("Created", DateTime.Now.ToString("s")),
                    new XAttribute("Count", updates.Count),
                    updates.Select(update => new XElement("Update",
                        new XAttribute("ReleaseID", update.ReleaseId),
                        new XElement("Name", update.Name),
                        new XElement("Version", update.Version),
                        new XElement("Type", new XAttribute("Value", update.ComponentType.Value ?? string.Empty), update.ComponentType.Name),
                        new XElement("Criticality", update.Criticality),
                        new XElement("Category", new XAttribute("Value", update.Category.Value ?? string.Empty), update.Category.Name),
                        new XElement("IsInventoryComponent", update.IsInventoryComponent)))));

            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            report.Save(filePath);
            CliLog.LogInfo(string.Format("The report was written to '{0}'.", filePath), true, true);
        }
    }
}
