using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels.ADR
{
    /// <summary>
    /// One driver release of a driver library: the folder of its .inf files, the order it is
    /// installed in, and whether all its drivers are pre-installed in an extra pass.
    /// </summary>
    public class ReleaseDriverInfo
    {
        [XmlAttribute]
        public string ReleaseID { get; set; }

        [XmlAttribute]
        public string DeviceDescription { get; set; }

        /// <summary>
        /// Relative in the manifest; GetDriverReleases makes it a full path.
        /// </summary>
        [XmlAttribute("Path")]
        public string DriverFilePath { get; set; }

        [XmlAttribute]
        public int SortOrder { get; set; }

        [XmlAttribute]
        public bool InstallAll { get; set; }

        [XmlElement("PCIInfo")]
        public List<ComponentDevicePciInfo> PCI { get; set; } = new List<ComponentDevicePciInfo>();
    }
}
