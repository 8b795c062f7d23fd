// Stand-in for a Torritix computer and its Windows host: reads and writes the simulated
// computer's XML file (stubs/computer/Computer.xml; a copy named by RALTARIO_COMPUTER).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Stubs
{
    /// <summary>
    /// The simulated computer: manufacturer, model, system ID, OS architecture, last boot time, BitLocker state
    /// and devices with their installed applications. Writes edit the file in place, so that the
    /// rest of it (power adapter, BIOS password, comments) is kept.
    /// </summary>
    [XmlRoot("Computer")]
    public sealed class SimulatedComputer
    {
        public const string EnvironmentVariable = "RALTARIO_COMPUTER";

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SystemID { get; set; }

        public string OSArchitecture { get; set; }

        public DateTime LastBootTime { get; set; }

        /// <summary>
        /// On, Off or Suspended.
        /// </summary>
        public string BitLocker { get; set; }

        [XmlArray("Devices"), XmlArrayItem("Device")]
        public List<InvColDevice> Devices { get; set; } = new List<InvColDevice>();

        /// <summary>
        /// The computer file named by RALTARIO_COMPUTER.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new InvalidOperationException(string.Format("{0} does not name the simulated computer's file (a copy of stubs/computer/Computer.xml).", EnvironmentVariable));
                }
                return path;
            }
        }

        public static SimulatedComputer Load(string filePath)
        {
            return XmlSerialized.LoadFromFile<SimulatedComputer>(filePath);
        }

        /// <summary>
        /// Sets the text of a child element of the root and saves the file.
        /// </summary>
        public static void SetValue(string filePath, string elementName, string value)
        {
            XDocument document = XDocument.Load(filePath, LoadOptions.PreserveWhitespace);
            document.Root.SetElementValue(elementName, value);
            document.Save(filePath, SaveOptions.DisableFormatting);
        }
    }
}
