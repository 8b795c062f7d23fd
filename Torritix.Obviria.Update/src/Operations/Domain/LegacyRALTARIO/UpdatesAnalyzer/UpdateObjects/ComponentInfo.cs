using System.Collections.Generic;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// An applicable update as the analysis returns it: the catalog package, why it applies, and
    /// its place among prerequisites and dependencies.
    /// </summary>
    public class ComponentInfo
    {
        public ComponentInfo(SoftwareComponent softwareComponent)
        {
            SoftwareComponent = softwareComponent;
            ISVCertifications = softwareComponent.ISVCertifications;
            ISVDataReports = softwareComponent.ISVDataReports;
        }

        public SoftwareComponent SoftwareComponent { get; private set; }

        public string ReleaseID
        {
            get { return SoftwareComponent.ReleaseID; }
        }

        public string Version
        {
            get { return SoftwareComponent.VendorVersion; }
        }

        /// <summary>
        /// Inventory when the update matches a device of the computer, else Catalog.
        /// </summary>
        public SystemApplicabilityType SystemApplicability { get; set; }

        /// <summary>
        /// Set on a prerequisite that took the place of this update.
        /// </summary>
        public ComponentInfo PrerequisiteFor { get; set; }

        public string[] ISVCertifications { get; set; }

        public List<ISVDataReport> ISVDataReports { get; set; }

        /// <summary>
        /// This update's node in the dependency tree, when it has prerequisites or is one.
        /// </summary>
        public DependencyTreeNode Dependency { get; set; }

        /// <summary>
        /// True when other updates of the list must be installed first.
        /// </summary>
        public bool HasDependency { get; set; }

        /// <summary>
        /// True when it is a prerequisite of other updates of the list.
        /// </summary>
        public bool IsDependency { get; set; }

        /// <summary>
        /// True when a reboot is needed after it before the updates that depend on it.
        /// </summary>
        public bool RequiresRebootToContinue { get; set; }
    }
}
