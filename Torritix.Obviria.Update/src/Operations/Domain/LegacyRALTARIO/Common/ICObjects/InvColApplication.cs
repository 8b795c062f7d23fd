using System.Xml.Serialization;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects
{
    /// <summary>
    /// An application installed for a device: its component type (BIOS, FRMW, DRVR, APAC), display
    /// name, version and, when known, the version of the package that installed it.
    /// </summary>
    public class InvColApplication
    {
        [XmlAttribute]
        public string ComponentType { get; set; }

        [XmlAttribute]
        public string Display { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string PackageVersion { get; set; }
    }
}
