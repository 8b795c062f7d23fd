/*
 * Stores string settings by name in an XML file, loading the whole file again on every call. Read
 * returns the text of the first Value element whose Name matches, or null when none does. Write
 * loads the file, updates or appends that element, creates the folder and saves the whole document
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Torritix.Obviria.Configuration.Storage
{
    /// <summary>
    /// Keeps configuration values in an XML file: one element "Value" with a "Name" attribute per
    /// key, under a root element "Configuration". A missing file reads as no stored values.
    /// </summary>
    public class XmlFileStorage : IConfigStorage
    {
        /// <summary>
        /// The lock is static, so it is shared by every instance whatever its file, and reads and
        /// writes in this process never overlap.
        /// </summary>
        private static readonly object _fileLock = new object();

        private readonly string _filePath;

        public XmlFileStorage(string filePath)
        {
            _filePath = filePath;
        }

        public string Read(string key)
        {
            lock (_fileLock)
            {
                XElement element = FindValue(Load(), key);
                return element == null ? null : element.Value;
            }
        }

        public void Write(string key, string value)
        {
            lock (_fileLock)
            {
                XDocument document = Load();
                XElement element = FindValue(document, key);
                if (element == null)
                {
                    element = new XElement("Value", new XAttribute("Name", key));
                    document.Root.Add(element);
                }
                // A null value is stored as empty text, so a later Read returns an empty string
                // rather than null.
                element.Value = value ?? string.Empty;

                string folder = Path.GetDirectoryName(Path.GetFullPath(_filePath));
                Directory.CreateDirectory(folder);
                document.Save(_filePath);
            }
        }

        private XDocument Load()
        {
            if (!File.Exists(_filePath))
            {
                // A missing file yields an empty Configuration root; nothing reaches the disk
                // until Write saves it.
                return new XDocument(new XElement("Configuration"));
            }

            return XDocument.Load(_filePath);
        }

        private static XElement FindValue(XDocument document, string key)
        {
            // Keys are compared case-sensitively, and the first match wins if the file repeats a
            // name.
            return document.Root.Elements("Value").FirstOrDefault(e => (string)e.Attribute("Name") == key);
        }
    }
}
