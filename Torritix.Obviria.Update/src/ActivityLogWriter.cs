using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Torritix.Obviria.ServiceShell.Logger;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// Appends entries to the activity log file in the shape that ActivityLog and
    /// ActivityLogStream read: a UTF-16 XML file whose LogEntries root holds LogEntry elements
    /// (appname, data, level, message, source, timestamp).
    /// </summary>
    internal static class ActivityLogWriter
    {
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Adds one entry, creating the file when it does not exist. The timestamp is written as
        /// given, without a zone: ActivityLog takes such timestamps as local time.
        /// </summary>
        /// <param name="type">The data Type: Install or Download.</param>
        /// <param name="status">The data Status: Success, Failure or Skipped.</param>
        public static void Append(string activityLogPathName, string appName, string source, CustomLevel level, string message, DateTime timestamp,
                                  string type, string status, string name, string updateType, string vendorVersion)
        {
            lock (_fileLock)
            {
                XDocument document = File.Exists(activityLogPathName)
                    ? XDocument.Load(activityLogPathName)
                    : new XDocument(new XDeclaration("1.0", "utf-16", null), new XElement("LogEntries"));
                document.Root.Add(new XElement("LogEntry",
                    new XElement("appname", appName),
                    new XElement("data",
                        new XElement("Type", type),
                        new XElement("Status", status),
                        new XElement("Name", name),
                        new XElement("UpdateType", updateType),
                        new XElement("VendorVersion", vendorVersion)),
                    new XElement("level", level.Name),
                    new XElement("message", message),
                    new XElement("source", source),
                    new XElement("timestamp", timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture))));

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(activityLogPathName)));
                // The declaration's encoding (UTF-16) is the one the file is saved in.
                document.Save(activityLogPathName);
            }
        }
    }
}
