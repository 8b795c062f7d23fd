using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;

namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// One update package of the catalog. Sorting orders by ReleaseID, then by VendorVersion.
    /// </summary>
    public class SoftwareComponent : IComparable<SoftwareComponent>
    {
        [XmlAttribute]
        public string ReleaseID { get; set; }

        [XmlAttribute]
        public string Identifier { get; set; }

        [XmlAttribute]
        public string VendorVersion { get; set; }

        /// <summary>
        /// The package architecture: LW64 (64-bit) or LWXP (32-bit).
        /// </summary>
        [XmlAttribute]
        public string PackageType { get; set; }

        /// <summary>
        /// The package file, relative to the catalog's location.
        /// </summary>
        [XmlAttribute("Path")]
        public string ManifestPath { get; set; }

        /// <summary>
        /// The MD5 hash of the package file, in hexadecimal.
        /// </summary>
        [XmlAttribute]
        public string HashMD5 { get; set; }

        /// <summary>
        /// The severity: Security, Critical, Recommended or Optional.
        /// </summary>
        [XmlAttribute]
        public string Criticality { get; set; }

        public ComponentName Name { get; set; }

        public ComponentCode ComponentType { get; set; }

        public ComponentCode Category { get; set; }

        public SupportedDevices SupportedDevices { get; set; } = new SupportedDevices();

        /// <summary>
        /// The system IDs of the models the package is for; empty means every model.
        /// </summary>
        [XmlArray("SupportedSystems"), XmlArrayItem("SystemID")]
        public List<string> SupportedSystems { get; set; } = new List<string>();

        /// <summary>
        /// The OS architectures (x64, x86) the package is for; empty means every one.
        /// </summary>
        [XmlArray("SupportedOperatingSystems"), XmlArrayItem("Architecture")]
        public List<string> SupportedOperatingSystems { get; set; } = new List<string>();

        /// <summary>
        /// Set only on ISV-certified packages; an array, so that XmlSerializer leaves it null
        /// when the element is absent.
        /// </summary>
        [XmlArray("ISVCertifications"), XmlArrayItem("Certification")]
        public string[] ISVCertifications { get; set; }

        [XmlIgnore]
        public List<ISVDataReport> ISVDataReports { get; set; } = new List<ISVDataReport>();

        /// <summary>
        /// Set on packages read from an ISV catalog.
        /// </summary>
        [XmlIgnore]
        public bool IsvUpdate { get; set; }

        /// <summary>
        /// Set by the analysis on a dock package whose device reports version "0".
        /// </summary>
        [XmlIgnore]
        public bool StagedDockComponent { get; set; }

        public int CompareTo(SoftwareComponent other)
        {
            if (other == null)
            {
                return 1;
            }

            int result = string.Compare(ReleaseID, other.ReleaseID, StringComparison.OrdinalIgnoreCase);
            if (result != 0)
            {
                return result;
            }

            switch (Versioning.VersionCompare(VendorVersion, other.VendorVersion))
            {
                case VersionCompareResult.VersionLesser:
                    return -1;
                case VersionCompareResult.VersionGreater:
                    return 1;
                default:
                    return 0;
            }
        }
    }

    /// <summary>
    /// A text element; cast to string for its value.
    /// </summary>
    public class DisplayText
    {
        [XmlText]
        public string Value { get; set; }

        public static explicit operator string(DisplayText text)
        {
            return text?.Value;
        }
    }

    /// <summary>
    /// The package's name: a Display element.
    /// </summary>
    public class ComponentName
    {
        public DisplayText Display { get; set; }
    }

    /// <summary>
    /// A coded value with its display text, as the component type (BIOS, FRMW, DRVR, APAC) and
    /// the category (BI, NI, VI, AU, IN, SY ...) are given.
    /// </summary>
    public class ComponentCode
    {
        [XmlAttribute]
        public string Value { get; set; }

        public DisplayText Display { get; set; }
    }

    /// <summary>
    /// The devices the package updates.
    /// </summary>
    public class SupportedDevices
    {
        [XmlElement("Device")]
        public List<ComponentDevice> Devices { get; set; } = new List<ComponentDevice>();
    }

    /// <summary>
    /// A device the package updates: matched by ComponentID, else by one of its PCI entries; its
    /// dependencies name the packages needed first.
    /// </summary>
    public class ComponentDevice
    {
        [XmlAttribute]
        public string ComponentID { get; set; }

        [XmlElement("PCIInfo")]
        public List<ComponentDevicePciInfo> PCI { get; set; } = new List<ComponentDevicePciInfo>();

        [XmlElement("Dependency")]
        public List<ComponentDependency> Dependencies { get; set; } = new List<ComponentDependency>();
    }

    /// <summary>
    /// PCI IDs of a device; blank or "*" sub IDs match any.
    /// </summary>
    public class ComponentDevicePciInfo
    {
        [XmlAttribute]
        public string VendorID { get; set; }

        [XmlAttribute]
        public string DeviceID { get; set; }

        [XmlAttribute]
        public string SubVendorID { get; set; }

        [XmlAttribute]
        public string SubDeviceID { get; set; }
    }

    /// <summary>
    /// The package with identifier PrerequisiteID must be installed first when the version that
    /// the package updates on device ComponentID is below Version and the device has a
    /// ComponentType application. RebootFlag ("true") asks for a reboot after the prerequisite.
    /// </summary>
    public class ComponentDependency
    {
        [XmlAttribute]
        public string PrerequisiteID { get; set; }

        [XmlAttribute]
        public string ComponentID { get; set; }

        [XmlAttribute]
        public string ComponentType { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string RebootFlag { get; set; }
    }
}
