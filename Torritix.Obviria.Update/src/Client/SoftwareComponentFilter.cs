using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Client
{
    /// <summary>
    /// What an update filter tests of a catalog package: its update type, severity and device
    /// category, in the names the update filter settings use.
    /// </summary>
    public class SoftwareComponentFilter
    {
        /// <summary>
        /// The name of every type or category that has no name of its own.
        /// </summary>
        public const string OTHERS = "others";

        private static readonly Dictionary<string, string> _updateTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BIOS", "bios" }, { "FRMW", "firmware" }, { "DRVR", "driver" }, { "ISVDRVR", "driver" }, { "APAC", "application" }, { "UTIL", "utility" }
        };

        private static readonly Dictionary<string, string> _severities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Security", "critical" }, { "Critical", "critical" }, { "Recommended", "recommended" }, { "Optional", "optional" }
        };

        private static readonly Dictionary<string, string> _deviceCategories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AU", "audio" }, { "CS", "chipset" }, { "IN", "input" }, { "NI", "network" }, { "ST", "storage" }, { "VI", "video" }
        };

        public SoftwareComponentFilter(SoftwareComponent component)
        {
            UpdateType = NameOf(_updateTypes, component.ComponentType?.Value, OTHERS);
            Severity = NameOf(_severities, component.Criticality, "optional");
            DeviceCategory = NameOf(_deviceCategories, component.Category?.Value, OTHERS);
        }

        /// <summary>
        /// bios, firmware, driver, application, utility or others.
        /// </summary>
        public string UpdateType { get; private set; }

        /// <summary>
        /// critical (Security and Critical), recommended or optional.
        /// </summary>
        public string Severity { get; private set; }

        /// <summary>
        /// audio, chipset, input, network, storage, video or others.
        /// </summary>
        public string DeviceCategory { get; private set; }

        /// <summary>
        /// A filter that passes the packages whose update type, severity and device category are
        /// each among the names given (any case).
        /// </summary>
        public static Expression<Predicate<SoftwareComponentFilter>> Create(IEnumerable<string> updateTypes, IEnumerable<string> severities, IEnumerable<string> deviceCategories)
        {
            HashSet<string> types = new HashSet<string>(updateTypes, StringComparer.OrdinalIgnoreCase);
            HashSet<string> levels = new HashSet<string>(severities, StringComparer.OrdinalIgnoreCase);
            HashSet<string> categories = new HashSet<string>(deviceCategories, StringComparer.OrdinalIgnoreCase);
            return filter => types.Contains(filter.UpdateType) && levels.Contains(filter.Severity) && categories.Contains(filter.DeviceCategory);
        }

        private static string NameOf(Dictionary<string, string> names, string code, string otherwise)
        {
            string name;
            return code != null && names.TryGetValue(code, out name) ? name : otherwise;
        }
    }
}
