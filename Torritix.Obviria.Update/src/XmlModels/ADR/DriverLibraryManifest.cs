using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels.ADR
{
    /// <summary>
    /// The Manifest.xml of a driver library: per computer model, the folder of its drivers and the
    /// driver releases in it. Paths are relative to the extracted library.
    /// </summary>
    [XmlRoot("DriverLibraryManifest")]
    public class DriverLibraryManifest
    {
        [XmlAttribute]
        public DateTime Timestamp { get; set; }

        [XmlElement("System")]
        public List<DriverLibrarySystem> Systems { get; set; } = new List<DriverLibrarySystem>();

        /// <summary>
        /// The driver releases of the model whose devices are present (releases without PCI entries
        /// always are), with full DriverFilePath; rootDriverPath is the model's folder. Null when
        /// the library has no entry for the model.
        /// </summary>
        public List<ReleaseDriverInfo> GetDriverReleases(string packagePath, Inventory inventory, string modelId, out string rootDriverPath)
        {
            rootDriverPath = null;
            DriverLibrarySystem system = Systems.FirstOrDefault(s => string.Equals(s.Model, modelId, StringComparison.OrdinalIgnoreCase));
            if (system == null)
            {
                return null;
            }

            rootDriverPath = Path.Combine(packagePath, system.Path);
            List<ReleaseDriverInfo> releases = system.Drivers.Where(driver => driver.PCI.Count == 0
                || driver.PCI.Any(pci => inventory.Devices.Any(device =>
                    string.Equals(device.VendorID, pci.VendorID, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(device.DeviceID, pci.DeviceID, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(pci.SubVendorID) || string.Equals(device.SubVendorID, pci.SubVendorID, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrEmpty(pci.SubDeviceID) || string.Equals(device.SubDeviceID, pci.SubDeviceID, StringComparison.OrdinalIgnoreCase)))))
                .ToList();
            releases.ForEach(driver => driver.DriverFilePath = Path.Combine(packagePath, driver.DriverFilePath));
            return releases;
        }
    }

    /// <summary>
    /// One computer model of a driver library.
    /// </summary>
    public class DriverLibrarySystem
    {
        [XmlAttribute]
        public string Model { get; set; }

        [XmlAttribute]
        public string Path { get; set; }

        [XmlElement("Driver")]
        public List<ReleaseDriverInfo> Drivers { get; set; } = new List<ReleaseDriverInfo>();
    }
}
