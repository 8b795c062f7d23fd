using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects
{
    /// <summary>
    /// A device found by the inventory collector: its component ID (for system devices such as the
    /// BIOS), its PCI IDs and the applications (driver, firmware ...) installed for it.
    /// </summary>
    public class InvColDevice
    {
        [XmlAttribute]
        public string ComponentID { get; set; }

        [XmlAttribute]
        public string VendorID { get; set; }

        [XmlAttribute]
        public string DeviceID { get; set; }

        [XmlAttribute]
        public string SubVendorID { get; set; }

        [XmlAttribute]
        public string SubDeviceID { get; set; }

        [XmlElement("Application")]
        public List<InvColApplication> DeviceApplications { get; set; } = new List<InvColApplication>();
    }
}
