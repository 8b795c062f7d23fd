using System;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Client
{
    /// <summary>
    /// An applicable update as the clients list and report it.
    /// </summary>
    public class TorritixUpdatePackageInfo
    {
        /// <summary>
        /// Takes the update's details from a scan result.
        /// </summary>
        public TorritixUpdatePackageInfo(ComponentInfo component)
        {
            SoftwareComponent softwareComponent = component.SoftwareComponent;
            ReleaseId = component.ReleaseID;
            Name = softwareComponent.Name?.Display?.Value;
            Version = component.Version;
            ComponentType = new UpdateCode(softwareComponent.ComponentType?.Value, softwareComponent.ComponentType?.Display?.Value);
            Criticality = softwareComponent.Criticality;
            Category = new UpdateCode(softwareComponent.Category?.Value, softwareComponent.Category?.Display?.Value);
            IsInventoryComponent = component.SystemApplicability == SystemApplicabilityType.Inventory;
        }

        public string ReleaseId { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }

        /// <summary>
        /// BIOS, FRMW (firmware), DRVR (driver), APAC (application), ...
        /// </summary>
        public UpdateCode ComponentType { get; private set; }

        /// <summary>
        /// Security, Critical, Recommended or Optional.
        /// </summary>
        public string Criticality { get; private set; }

        /// <summary>
        /// The device category: BI (BIOS), NI (network), VI (video), AU (audio), ...
        /// </summary>
        public UpdateCode Category { get; private set; }

        /// <summary>
        /// True when the update is for a device found on the computer; false when the catalog
        /// offers it for the model without a device match.
        /// </summary>
        public bool IsInventoryComponent { get; private set; }
    }
}
