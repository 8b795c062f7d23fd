using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// A catalog of update packages: root element "Manifest" with SoftwareComponent elements and a
    /// Prerequisites element holding the packages that other packages need first.
    /// </summary>
    [XmlRoot("Manifest")]
    public class DupCatalogManifest
    {
        [XmlElement("SoftwareComponent")]
        public List<SoftwareComponent> SoftwareComponents { get; set; } = new List<SoftwareComponent>();

        public CatalogPrerequisites Prerequisites { get; set; } = new CatalogPrerequisites();

        /// <summary>
        /// The local file the catalog was read from.
        /// </summary>
        [XmlIgnore]
        public string FilePath { get; set; }
    }

    /// <summary>
    /// The catalog's prerequisite packages; they are found by identifier only.
    /// </summary>
    public class CatalogPrerequisites
    {
        [XmlElement("SoftwareComponent")]
        public List<SoftwareComponent> SoftwareComponents { get; set; } = new List<SoftwareComponent>();
    }
}
