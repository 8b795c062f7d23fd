using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;

namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// Narrows catalog packages to the computer and wraps them for the analysis.
    /// </summary>
    public static class SoftwareComponentExtensions
    {
        /// <summary>
        /// The catalog's packages for the computer's model (system ID) and OS architecture.
        /// </summary>
        public static List<SoftwareComponent> GetSystemComponents(this DupCatalogManifest manifest, ScanInventory inventory)
        {
            return manifest.SoftwareComponents.GetSystemComponents(inventory);
        }

        /// <summary>
        /// The packages for the computer's model (system ID) and OS architecture; an empty list of
        /// systems or architectures restricts nothing.
        /// </summary>
        public static List<SoftwareComponent> GetSystemComponents(this List<SoftwareComponent> components, ScanInventory inventory)
        {
            string arch = inventory.GetOperatingSystemInfo().Arch;
            return components.Where(component =>
                    (component.SupportedSystems.Count == 0 || component.SupportedSystems.Contains(inventory.SystemId, StringComparer.OrdinalIgnoreCase))
                    && (component.SupportedOperatingSystems.Count == 0 || component.SupportedOperatingSystems.Contains(arch, StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }

        public static List<ComponentInfo> ToComponentInfo(this List<SoftwareComponent> components)
        {
            return components.Select(component => new ComponentInfo(component)).ToList();
        }
    }
}
