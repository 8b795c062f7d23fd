/*
 * Picks which catalog software packages apply to the scanned machine, then links the chosen
 * packages into prerequisite trees. GetSystemUpdates filters the catalog manifest by the inventory
 * and splits the work by catalog type: PDK types drop installed packages and older duplicates, and
 * the ISV type gets per-device data reports. It also splits by whether one release ID is being
 * forced, then merges the catalog-level and device-level results. It stores the filtered system
 * components in a static list that GetDependencyInformation later combines with the catalog
 * prerequisites, so GetSystemUpdates is expected to run first. Device matching runs through
 * IsComponentADeviceUpdate, which tries a component ID match before PCI IDs.
 */
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.XmlModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer
{
    /// <summary>
    /// Holds one inventory, one catalog and one catalog type for its lifetime. Most results are
    /// returned to the caller, while two static lists carry state between calls and between
    /// instances.
    /// </summary>
    public class DupCatalogAnalyzer
    {
        /// <summary>
        /// Catalog whose manifest GetSystemUpdates extends with priority components, and whose
        /// prerequisite section and identifier lookup feed the dependency steps.
        /// </summary>
        private readonly CatalogInfo _catalog;
        /// <summary>
        /// Scanned machine inventory. Each matching method calls GetSystemDevices on it again
        /// rather than caching the device list in a field.
        /// </summary>
        private readonly ScanInventory _inventory;
        /// <summary>
        /// Selects the branch in GetCatalogTypeComponents and GetUpdateDeviceComponents. A value
        /// other than Pdk, CustomPdk or Isv makes both throw ArgumentOutOfRangeException.
        /// </summary>
        private readonly ClientCatalogType _catalogType;
        /// <summary>
        /// Package type treated as the 32-bit build. It wins an equal-version tie for the same
        /// release in RemovePreviousVersions, and it is picked on an x86 system when a forced
        /// release has both builds.
        /// </summary>
        private const string PACKAGETYPE_32BIT = "LWXP";
        /// <summary>
        /// The 64-bit package type, chosen for a forced release on any non-blank architecture other
        /// than x86 when both builds exist.
        /// </summary>
        private const string PACKAGETYPE_64BIT = "LW64";
        /// <summary>
        /// An inventory application of this type counts as matching a catalog package of type
        /// ISVDRVR, with both compared upper-cased, in the PCI install check and in
        /// IsComponentApplicable.
        /// </summary>
        private const string COMPONENT_TYPE_DRIVER = "DRVR";
        private const string COMPONENT_TYPE_ISVDRIVER = "ISVDRVR";
        /// <summary>
        /// Compared with the OS architecture after it is lower-cased, so a reported "X86" also
        /// selects the 32-bit package.
        /// </summary>
        private const string OS_ARCH_32BIT = "x86";
        private const string LINUX_PKGCODE = "LLXP";
        private readonly StringBuilder _report = new StringBuilder();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DupCatalogAnalyzer));
        /// <summary>
        /// Filtered system components from the latest GetSystemUpdates call on any instance, since
        /// the field is static. GetDependencyInformation reads it to build its dependency filter.
        /// </summary>
        private static List<SoftwareComponent> _systemComponents = new List<SoftwareComponent>();
        /// <summary>
        /// Dependency filter used by GetComponentDependencies. Each GetDependencyInformation call
        /// rebuilds it from the stored system components plus the catalog prerequisites. If no
        /// system components are stored it stays empty, and then every dependency is filtered out.
        /// </summary>
        private static readonly List<SoftwareComponent> SystemComponentsAndCatalogPrereqs = new();
        /// <summary>
        /// Components of the current GetDependencyInformation call. The tree builders search it by
        /// identifier to find the ComponentInfo for a prerequisite, so only prerequisites inside
        /// this set become tree nodes.
        /// </summary>
        private List<ComponentInfo> _componentsToProcess = new List<ComponentInfo>();

        /// <summary>
        /// Stores the arguments as given; nothing is checked until a method dereferences them.
        /// </summary>
        public DupCatalogAnalyzer(ScanInventory inventory, CatalogInfo catalog, ClientCatalogType catalogType)
        {
            _inventory = inventory;
            _catalog = catalog;
            _catalogType = catalogType;
        }

        /// <summary>
        /// Returns the device-level updates first, each marked Inventory, followed by the
        /// catalog-level updates not among them, marked Catalog. A non-blank singleUpdateReleaseId
        /// switches to the forced path, where only packages with that release ID are catalog
        /// updates and the device check ignores installed versions. If either list comes back null,
        /// the result is an empty list even when the other list has entries.
        /// </summary>
        public List<ComponentInfo> GetSystemUpdates(string singleUpdateReleaseId, List<SoftwareComponent> priorityComponents)
        {
            _report.Clear();
            try
            {
                // Priority components are added to the catalog manifest object itself, so they
                // remain there for later calls on the same catalog. A release ID already present,
                // compared upper-cased, is not added twice.
                if (priorityComponents?.Count > 0)
                {
                    foreach (var component in priorityComponents)
                    {
                        if (!_catalog.Manifest.SoftwareComponents.Any(x => x.ReleaseID.ToUpperInvariant().Equals(component.ReleaseID.ToUpperInvariant())))
                        {
                            _catalog.Manifest.SoftwareComponents.Add(component);
                        }
                    }
                }

                // Narrows the manifest to packages for this system, model and OS; every later step
                // works on this result.
                var filteredComponents = _catalog.Manifest.GetSystemComponents(_inventory);
                if (filteredComponents != null)
                {
                    Logger.Info(string.Format("Packages for current system/model/OS: {0}", filteredComponents.Count));
                    LogSoftwareComponentList(filteredComponents);
                }

                // Stored in the static field for GetDependencyInformation even when the filter
                // returned null.
                _systemComponents = filteredComponents;
                List<ComponentInfo> listCatalogTypeUpdates;
                List<SoftwareComponent> listUpdateDeviceComponents;
                if (string.IsNullOrWhiteSpace(singleUpdateReleaseId))
                {
                    listCatalogTypeUpdates = GetCatalogTypeUpdates(filteredComponents);
                    listUpdateDeviceComponents = GetUpdateDeviceComponents(filteredComponents);
                }
                else
                {
                    listCatalogTypeUpdates = GetForcedUpdates(singleUpdateReleaseId, filteredComponents);
                    // Forced path: device matching runs without version comparison and without the
                    // no-device fallback, so a device whose installed version is equal or newer
                    // still counts.
                    listUpdateDeviceComponents = GetForcedUpdateDeviceComponents(filteredComponents, false, false);
                }
                if (listCatalogTypeUpdates == null || listUpdateDeviceComponents == null)
                {
                    return new List<ComponentInfo>();
                }

                var updatesWithUpdatedApplicability = GetUpdatesWithUpdatedApplicability(listCatalogTypeUpdates, listUpdateDeviceComponents);
                // The applicability list reuses the same ComponentInfo objects for catalog updates
                // that also match a device, so Union does not add those objects a second time.
                // Catalog updates without a device match follow, still marked Catalog.
                return (updatesWithUpdatedApplicability ?? new List<ComponentInfo>()).Union(listCatalogTypeUpdates).ToList();
            }
            catch (Exception ex)
            {
                // Traced and rethrown with throw, so the caller sees the original exception and
                // stack trace.
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Gets list of software component that is applicable for the system
        /// </summary>
        /// <param name="componentList">List of software components</param>
        /// <returns>List of applicable update components</returns>
        public List<SoftwareComponent> GetApplicableSoftwareComponents(List<SoftwareComponent> componentList)
        {
            try
            {
                // An empty input returns a new empty list before any inventory work. The same
                // happens, with a log line, when the system filter or the device match leaves
                // nothing.
                if (componentList?.Count <= 0)
                {
                    return new List<SoftwareComponent>();
                }
                // Same two stages as the normal device path of GetSystemUpdates: first the
                // system/model/OS filter, then device matching with version comparison and, for
                // PDK catalogs, removal of older duplicates. Unlike GetSystemUpdates, this leaves
                // the stored static system components unchanged.
                var listSystemComponents = componentList.GetSystemComponents(_inventory);
                if (listSystemComponents?.Count <= 0)
                {
                    Logger.Info("No system components found.");
                    return new List<SoftwareComponent>();
                }

                var listUpdateDeviceComponents = GetUpdateDeviceComponents(listSystemComponents);
                if (listUpdateDeviceComponents?.Count <= 0)
                {
                    Logger.Info("No applicable system components found.");
                    return new List<SoftwareComponent>();
                }

                Logger.Info(string.Format("Applicable updates for current system/model/OS: {0}", listUpdateDeviceComponents.Count));
                LogSoftwareComponentList(listUpdateDeviceComponents);
                return listUpdateDeviceComponents;
            }
            catch (Exception ex)
            {
                Logger.Info("An exception occurred while checking for applicable update components.", ex);
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces components with missing dependencies with the dependency
        /// </summary>
        /// <param name="components">List of components with dependencies</param>
        /// <returns>List of components with prerequisites replaced as necessary</returns>
        public List<ComponentInfo> GetPrerequisiteComponents(List<ComponentInfo> components)
        {
            // A null list gives null rather than an empty list.
            if (components == null)
            {
                return null;
            }
            var result = new List<ComponentInfo>();
            AddReportMessage("Checking packages for prerequisites ...");
            try
            {
                // Each input component yields one replacement for each device that needs a new
                // prerequisite, or the component itself when no replacement was added. Example:
                // update U matches devices D1 and D2, which need prerequisites P and Q, giving two
                // entries whose PrerequisiteFor is U. If P was already added for an earlier
                // component, D1 adds nothing, and with only D1 matching, U itself is kept.
                foreach (var catalogUpdate in components)
                {
                    var prereqAdded = false;
                    foreach (var dev in _inventory.GetSystemDevices())
                    {
                        // Version comparison is on, so only devices whose installed application is
                        // older than the package are searched for prerequisites. The match also
                        // supplies the device entry's component ID and the installed version that
                        // SearchDependencies compares against.
                        var comparisonResult = IsComponentADeviceUpdate(dev, catalogUpdate.SoftwareComponent, true);
                        if (!comparisonResult.IsUpdate)
                        {
                            continue;
                        }
                        var prereqComponent = SearchDependencies(catalogUpdate.SoftwareComponent,
                            comparisonResult.CatalogComponentDeviceId, comparisonResult.ICVersion, dev);
                        // The duplicate check compares SoftwareComponent references, so a
                        // prerequisite shared by several updates is added once.
                        if (prereqComponent == null || result.Any(info => info.SoftwareComponent == prereqComponent))
                        {
                            continue;
                        }
                        // The replacement inherits the applicability of the update it stands in
                        // for and links back to it through PrerequisiteFor.
                        var replacementCatalogUpdate = new ComponentInfo(prereqComponent)
                        {
                            SystemApplicability = catalogUpdate.SystemApplicability,
                            PrerequisiteFor = catalogUpdate
                        };
                        AddReportMessage("Replace {0} (version {1}) with prerequisite {2} (version {3})",
                            catalogUpdate.ReleaseID, catalogUpdate.Version, replacementCatalogUpdate.ReleaseID,
                            replacementCatalogUpdate.Version);
                        result.Add(replacementCatalogUpdate);
                        prereqAdded = true;
                    }

                    //Make sure we don't lose the component we already have
                    if (!prereqAdded)
                    {
                        result.Add(catalogUpdate);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Remove components from the list of components that have dependency(s) that are not part of the list of components
        /// </summary>
        /// <param name="componentList">List of software components</param>
        /// <returns>List of software components that are not dependent on other components</returns>
        public List<ComponentInfo> RemoveComponentsWithMissingDependencies(List<ComponentInfo> componentList)
        {
            // An empty list is returned as given.
            if (componentList?.Count <= 0)
            {
                return componentList;
            }

            // Candidates are components with any listed dependency, including dependencies the
            // machine already satisfies. Satisfied dependencies are excluded from the check below,
            // so a component whose only dependencies are installed is kept.
            var listComponentsWithDependencies = GetComponentsWithDependencies(componentList);
            if (listComponentsWithDependencies?.Count <= 0)
            {
                return componentList;
            }

            var listComponentToRemove = new List<ComponentInfo>();
            // Identifiers are lower-cased here and in GetPrerequisiteIdentifiers, so the
            // membership test ignores case. The match is on Identifier, not on ReleaseID.
            var identifierList = componentList?.Select(e => e.SoftwareComponent.Identifier.ToLowerInvariant()).ToList();
            foreach (var componentInfo in listComponentsWithDependencies)
            {
                var prerequisiteIdentifierList = GetPrerequisiteIdentifiers(componentInfo);
                // A component stays when all of its outstanding prerequisite identifiers are in
                // the list, including when none are outstanding; otherwise it is marked for
                // removal. Example: A needs b and c, and the list holds a and b; c is missing, so
                // A is removed.
                if (identifierList?.Count > 0)
                {
                    //Check if the dependency ID(s) are missing from the list of IDs for other components in the list
                    if (!prerequisiteIdentifierList.Any(prereq => identifierList?.Contains(prereq) == false))
                    {
                        continue;
                    }
                }
                listComponentToRemove.Add(componentInfo);
            }

            //Check if component has dependency and the dependency package does not exist in the list of applicable components and remove from list
            var listResult = componentList?.Except(listComponentToRemove).ToList();
            // Removing a component can strand others that depended on it, so the method repeats on
            // the shorter list until a pass removes nothing. Example: C needs b, B needs x, and x
            // is absent. The first pass removes B, the second removes C, and the third removes
            // nothing and returns.
            return listResult?.Count == componentList?.Count ? listResult : RemoveComponentsWithMissingDependencies(listResult);
        }

        /// <summary>
        /// Get list of dependency IDs from the component
        /// </summary>
        /// <param name="component">Component to validate</param>
        /// <returns>List of dependency IDs</returns>
        private List<string> GetPrerequisiteIdentifiers(ComponentInfo component)
        {
            var list = new List<string>();
            // Collects from every supported device, so an identifier can appear more than once;
            // the caller only tests membership, so repeats have no effect.
            foreach (var device in component.SoftwareComponent.SupportedDevices.Devices)
            {
                // A dependency that the computer already meets needs no package in the list.
                var listDependencyIds = device.Dependencies.Where(update => !IsDependencyInstalled(update)).Select(update => update.PrerequisiteID.ToLowerInvariant()).ToList();
                if (listDependencyIds?.Count > 0)
                {
                    list.AddRange(listDependencyIds);
                }
            }
            return list;
        }

        /// <summary>
        /// True when the dependency's device has an application of its type at its version or newer.
        /// </summary>
        private bool IsDependencyInstalled(ComponentDependency dependency)
        {
            // Needs a device with the dependency's component ID that has an application of the
            // dependency's type. That application's effective version (package version, else
            // version) must not be older than the dependency's version. Component ID and type
            // compare ignoring case.
            return _inventory.GetSystemDevices().Any(device => string.Equals(device.ComponentID, dependency.ComponentID, StringComparison.OrdinalIgnoreCase)
                && device.DeviceApplications.Any(application => string.Equals(application.ComponentType, dependency.ComponentType, StringComparison.OrdinalIgnoreCase)
                    && Versioning.VersionCompare(GetIcAppVersion(application), dependency.Version) != VersionCompareResult.VersionLesser));
        }

        /// <summary>
        /// Component that has list of dependency IDs
        /// </summary>
        /// <param name="componentList">List of software components</param>
        /// <returns>List of software components that have dependency IDs</returns>
        private List<ComponentInfo> GetComponentsWithDependencies(List<ComponentInfo> componentList)
        {
            var listComponentWithDependencies = new List<ComponentInfo>();
            // A component is added on its first device entry that lists any dependency. The
            // ReleaseID check, which ignores case, stops it being added again for its other
            // devices, or for another component with the same release ID.
            foreach (var component in componentList)
            {
                foreach (var device in component.SoftwareComponent.SupportedDevices.Devices)
                {
                    var listDependencyIds = device.Dependencies.Select(update => update.PrerequisiteID.ToLowerInvariant()).ToList();
                    if (listDependencyIds?.Count <= 0)
                    {
                        continue;
                    }
                    if (listComponentWithDependencies.Any(e => e.ReleaseID.ToLowerInvariant().Equals(component.ReleaseID.ToLowerInvariant())))
                    {
                        continue;
                    }
                    listComponentWithDependencies.Add(component);
                }
            }
            return listComponentWithDependencies;
        }

        /// <summary>
        /// Validates software component for system compatibility and returns list of valid components.
        /// </summary>
        /// <param name="updates">List of software component to be validated for system compatibility.</param>
        /// <param name="isVersionConsidered">tells whether the version is to be validated.</param>
        /// <param name="checkNonIcDevice">Tells whether the component should be checked with non ic devices.</param>
        /// <returns>List of valid software components for system.</returns>
        public List<SoftwareComponent> ApplicableSystemUpdates(List<SoftwareComponent> updates, bool isVersionConsidered = true, bool checkNonIcDevice = false)
        {
            // Unlike GetSystemUpdates, this does no system/model/OS filtering and no version
            // deduplication. With checkNonIcDevice set, components that match no inventory device
            // at all, by ID or PCI, are also returned. A null result from the helper becomes an
            // empty list.
            return GetForcedUpdateDeviceComponents(updates, isVersionConsidered, checkNonIcDevice) ?? new List<SoftwareComponent>();
        }

        /// <summary>
        /// Builds the catalog-level updates. For PDK types, packages with ISV certifications and
        /// packages already installed at the same or a newer version are dropped, then older
        /// duplicates per device are removed. For ISV, packages only get device data reports
        /// attached. Each survivor is wrapped as a ComponentInfo.
        /// </summary>
        private List<ComponentInfo> GetCatalogTypeUpdates(List<SoftwareComponent> components)
        {
            if (_catalogType == ClientCatalogType.Pdk || _catalogType == ClientCatalogType.CustomPdk)
            {
                components = RemoveIsvFromPdkComponents(components);
            }
            return GetCatalogTypeComponents(components).ToComponentInfo();
        }

        /// <summary>
        /// Keeps only components whose ISVCertifications is null, then drops those already
        /// installed. After GetNotInstalledComponents, the order no longer follows the input.
        /// </summary>
        private List<SoftwareComponent> RemoveIsvFromPdkComponents(List<SoftwareComponent> components)
        {
            // Filter out the ISV certifications for PDK catalog
            components = components.Where(component => component.ISVCertifications == null).ToList();

            // Remove any packages already installed.
            components = GetNotInstalledComponents(components);

            if (components != null)
            {
                AddReportMessage("Packages not already installed: {0}", components.Count);
            }
            return components;
        }

        /// <summary>
        /// Checks components in parallel against one snapshot of the system devices. The lock
        /// guards the shared result list, and the order of results depends on thread timing. An
        /// exception thrown in a worker surfaces from Parallel.ForEach wrapped in an
        /// AggregateException, which is traced and rethrown.
        /// </summary>
        private List<SoftwareComponent> GetNotInstalledComponents(List<SoftwareComponent> listComponents)
        {
            var result = new List<SoftwareComponent>();
            var sync = new object();
            try
            {
                Logger.Info("Determining packages that are not already installed..");
                // Read once and shared by all workers, which only read it.
                var inventoryDevices = _inventory.GetSystemDevices();
                Parallel.ForEach(listComponents, (catalogComponent) =>
                {
                        if (!IsComponentOrNewerInstalled(catalogComponent, inventoryDevices))
                        {
                            // thread safe appending.
                            lock (sync)
                            {
                                result.Add(catalogComponent);
                            }
                        }
                        else
                        {
                            var message = $" Package [{catalogComponent.ReleaseID}] ({catalogComponent.Name.Display.Value} ; version : {catalogComponent.VendorVersion}) or better is already installed";
                            AddReportMessage(message);
                            Logger.Info(message);
                        }
                });

                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Checks if the software component or a newer version is already installed on the system.
        /// </summary>
        ///<param name="catalogComponent">Software component information.</param>
        /// <param name="inventoryDevices">The System Inventory</param>
        /// <returns>Comparison result.</returns>
        private static bool IsComponentOrNewerInstalled(SoftwareComponent catalogComponent, List<InvColDevice> inventoryDevices)
        {
            // Returns true on the first installed application found to be the same or newer,
            // checking each pair of catalog device entry and inventory device. On the component ID
            // path, once the device has an application of the package's type, every application on
            // that device is version-checked, whatever its type. Otherwise the PCI path is tried,
            // where applications must match the type or be DRVR against an ISVDRVR package.
            foreach (var device in catalogComponent.SupportedDevices.Devices)
            {
                foreach (var inventoryDevice in inventoryDevices)
                {
                    //Is this an ISV or SOC component?
                    var componentIdMatches = string.Equals(inventoryDevice.ComponentID, device.ComponentID, StringComparison.CurrentCultureIgnoreCase);
                    bool hasValidApplication = inventoryDevice.DeviceApplications.Any(application => string.Equals(application.ComponentType, catalogComponent.ComponentType.Value, StringComparison.InvariantCultureIgnoreCase));
                    if (componentIdMatches && hasValidApplication)
                    {
                        foreach (var application in inventoryDevice.DeviceApplications)
                        {
                            if (IsInventoryDeviceInstalled(catalogComponent, application))
                                return true;
                        }
                    }
                    else
                    {
                        foreach (var pciInfo in device.PCI)
                        {
                            if (IsPciMatch(inventoryDevice, pciInfo))
                            {
                                // for each app
                                foreach (var application in inventoryDevice.DeviceApplications)
                                {
                                    // Skipping applications with no type also keeps
                                    // ToUpperInvariant below from running on a null type.
                                    if (string.IsNullOrEmpty(application.ComponentType)) continue;
                                    bool isAppEqual = string.Equals(application.ComponentType, catalogComponent.ComponentType.Value, StringComparison.CurrentCultureIgnoreCase);
                                    bool bothDriver = application.ComponentType.ToUpperInvariant() == COMPONENT_TYPE_DRIVER && catalogComponent.ComponentType.Value.ToUpperInvariant() == COMPONENT_TYPE_ISVDRIVER;
                                    if ((isAppEqual || bothDriver) && IsInventoryDeviceInstalled(catalogComponent, application))
                                        return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the installed application version is the same as or newer than the software component.
        /// </summary>
        /// <param name="catalogComponent">Software component information.</param>
        /// <param name="application">The Application Inventory</param>
        /// <returns>Comparison result.</returns>
        private static bool IsInventoryDeviceInstalled(SoftwareComponent catalogComponent, InvColApplication application)
        {
            // Equal counts as installed; only an installed version older than VendorVersion gives
            // false. Example: installed 2.1 against catalog 2.1 gives true.
            var icAppVersion = GetIcAppVersion(application);
            var versionResult = Versioning.VersionCompare(icAppVersion, catalogComponent.VendorVersion);

            return versionResult != VersionCompareResult.VersionLesser;
        }

        /// <summary>
        /// Get package version from application.
        /// </summary>
        /// <param name="application">Verification information</param>
        /// <returns>package version as string</returns>
        private static string GetIcAppVersion(InvColApplication application)
        {
            // The package version is preferred, and a blank value or "0" falls back to the
            // application version. Example: PackageVersion "0" with Version "4.1" gives "4.1",
            // while PackageVersion "5.0" gives "5.0" whatever Version holds.
            return string.IsNullOrWhiteSpace(application.PackageVersion) || application.PackageVersion == "0"
                ? application.Version
                : application.PackageVersion;
        }

        /// <summary>
        /// PDK types keep only the newest package per device and type, without writing replace or
        /// remove messages. ISV keeps every package and attaches data reports.
        /// </summary>
        private List<SoftwareComponent> GetCatalogTypeComponents(List<SoftwareComponent> components)
        {
            List<SoftwareComponent> filteredCatalogComponents;

            switch (_catalogType)
            {
                case ClientCatalogType.Pdk:
                case ClientCatalogType.CustomPdk:
                    filteredCatalogComponents = RemovePreviousVersions(components, false);
                    break;

                case ClientCatalogType.Isv:
                    filteredCatalogComponents = GetIsvComponentDataReports(components);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (filteredCatalogComponents != null)
            {
                AddDebugModeReportMessage("Packages for system/model: {0} (latest only)", filteredCatalogComponents.Count);
            }

            return filteredCatalogComponents;
        }

        /// <summary>
        /// Among packages sharing a device component ID and a component type, the newer version
        /// wins. At equal versions, a staged dock package replaces a non-staged one, and for the
        /// same release ID a 32-bit package replaces another type; any other equal-version newcomer
        /// is dropped. Losers are removed from a copy taken before sorting, so the returned list
        /// keeps input order. Example: X 1.0 and Y 2.0, both DRVR for component C, leave only Y.
        /// </summary>
        private List<SoftwareComponent> RemovePreviousVersions(List<SoftwareComponent> listComponents, bool report = true)
        {
            var result = new List<SoftwareComponent>(listComponents);
            var dictCacheComponents = new Dictionary<string, List<SoftwareComponent>>();
            var listRemovedComponents = new List<SoftwareComponent>();
            var message = string.Empty;

            try
            {
                if (report)
                {
                    message = "Eliminating redundant/obsolete package versions ...";
                    AddReportMessage(message);
                    Logger.Info(message);
                }

                // Sorts the caller's list in place with SoftwareComponent's own ordering. That
                // order decides which package is seen first and so becomes the cached entry that
                // later ones are compared with.
                listComponents.Sort();
                foreach (var component in listComponents)
                {
                    foreach (var device in component.SupportedDevices.Devices)
                    {
                        // The cache maps a device component ID to the packages currently kept for
                        // it; the first package seen for an ID just starts its entry.
                        if (dictCacheComponents.ContainsKey(device.ComponentID))
                        {
                            var tempComponentList = dictCacheComponents[device.ComponentID];

                            // tempComponentList is the list being enumerated, so each change below
                            // builds a new list and swaps it into the dictionary instead of
                            // editing it. The loop carries on over the old list.
                            foreach (var componentInList in tempComponentList)
                            {
                                // A package that lists the same component ID twice meets itself
                                // here and is not compared with itself.
                                if (componentInList == component)
                                {
                                    continue;
                                }

                                // Same type: an older cached package is swapped out, equal
                                // versions go through the staged dock and 32-bit tie-breaks, and
                                // otherwise the newcomer is dropped.
                                if (componentInList.ComponentType.Value == component.ComponentType.Value)
                                {
                                    //If prev version is lesser, add current version
                                    if (Versioning.VersionCompare(componentInList.VendorVersion, component.VendorVersion) == VersionCompareResult.VersionLesser)
                                    {
                                        if (report)
                                        {
                                            message = string.Format("Replace {0} (version {1}) ", componentInList.ReleaseID, componentInList.VendorVersion)
                                                + string.Format(
                                                    "with {0} (version {1})",
                                                    component.ReleaseID,
                                                    component.VendorVersion);
                                            AddReportMessage(message);
                                            Logger.Info(message);
                                        }

                                        // The cached package is marked for removal from the
                                        // result, and the new package takes its place in the cache
                                        // for later comparisons.
                                        var existingComponentList = new List<SoftwareComponent>(tempComponentList);
                                        existingComponentList.Remove(componentInList);
                                        existingComponentList.Add(component);

                                        dictCacheComponents.Remove(device.ComponentID);
                                        dictCacheComponents.Add(device.ComponentID, existingComponentList);

                                        listRemovedComponents.Add(componentInList);
                                    }
                                    else if (Versioning.VersionCompare(componentInList.VendorVersion, component.VendorVersion) == VersionCompareResult.VersionEqual
                                        && component.StagedDockComponent && !componentInList.StagedDockComponent)
                                    {
                                        if (report)
                                        {
                                            message = string.Format("Replace {0} of category type {1}", componentInList.ReleaseID, componentInList.Category.Value)
                                                + string.Format("with {0} of category type {1}",
                                                    component.ReleaseID,
                                                    component.Category.Value);
                                            AddReportMessage(message);
                                            Logger.Info(message);
                                        }
                                        // StagedDockComponent is set by
                                        // GetInventoryDeviceComponents for DK-category packages
                                        // matched against an installed version of "0".
                                        var existingComponentList = new List<SoftwareComponent>(tempComponentList);
                                        existingComponentList.Remove(componentInList);
                                        existingComponentList.Add(component);

                                        dictCacheComponents.Remove(device.ComponentID);
                                        dictCacheComponents.Add(device.ComponentID, existingComponentList);

                                        listRemovedComponents.Add(componentInList);
                                    }
                                    else if (Versioning.VersionCompare(componentInList.VendorVersion, component.VendorVersion) == VersionCompareResult.VersionEqual)
                                    {
                                        // Only the same release in two package types is settled in
                                        // favour of the 32-bit build. If the new package is not
                                        // LWXP, or the cached one already is, the new one is
                                        // dropped.
                                        if (component.ReleaseID == componentInList.ReleaseID &&
                                            (component.PackageType == PACKAGETYPE_32BIT && componentInList.PackageType != PACKAGETYPE_32BIT)
                                            )
                                        {
                                            if (report)
                                            {
                                                message = string.Format("Replace {0} of package type {1}", componentInList.ReleaseID, componentInList.PackageType)
                                                     + string.Format(" with {0} of package type {1}",
                                                         component.ReleaseID,
                                                         component.PackageType);
                                                AddReportMessage(message);
                                                Logger.Info(message);
                                            }
                                            var existingComponentList = new List<SoftwareComponent>(tempComponentList);
                                            existingComponentList.Remove(componentInList);
                                            existingComponentList.Add(component);

                                            dictCacheComponents.Remove(device.ComponentID);
                                            dictCacheComponents.Add(device.ComponentID, existingComponentList);

                                            listRemovedComponents.Add(componentInList);
                                        }
                                        else
                                        {
                                            if (report)
                                            {
                                                message = string.Format("Remove {0} (version {1})", component.ReleaseID, component.VendorVersion)
                                                     + string.Format(" already have {0} (version {1})",
                                                         componentInList.ReleaseID,
                                                         componentInList.VendorVersion);
                                                AddReportMessage(message);
                                                Logger.Info(message);
                                            }
                                            // Dropping the newcomer leaves the cache as it was.
                                            listRemovedComponents.Add(component);
                                        }
                                    }
                                    else
                                    {
                                        // The cached package is newer, so the newcomer is dropped.
                                        // It can be marked once per device entry, so it may appear
                                        // several times in the removed list.
                                        if (report)
                                        {
                                            message = string.Format("Remove {0} (version {1})", component.ReleaseID, component.VendorVersion)
                                                + string.Format(" already have {0} (version {1})",
                                                    componentInList.ReleaseID,
                                                    componentInList.VendorVersion);
                                            AddReportMessage(message);
                                            Logger.Info(message);
                                        }
                                        listRemovedComponents.Add(component);
                                    }
                                }
                                else
                                {
                                    //Add additional devices supported device component id to the list
                                    var existingComponentList = new List<SoftwareComponent>(tempComponentList);

                                    // A package of another type joins this ID's entry unless it is
                                    // already there, or the entry already holds a package of the
                                    // newcomer's type at the same version.
                                    var checkComponentIsPresentForDifferentDevice = existingComponentList
                                                                                    .Where(
                                                                                        lisItem =>
                                                                                        lisItem.ComponentType.Value == component.ComponentType.Value &&
                                                                                        Versioning.VersionCompare(lisItem.VendorVersion, component.VendorVersion) == VersionCompareResult.VersionEqual
                                                                                        ).ToList();
                                    if (!existingComponentList.Contains(component)
                                        && checkComponentIsPresentForDifferentDevice.Count == 0
                                        )
                                    {
                                        existingComponentList.Add(component);

                                        dictCacheComponents.Remove(device.ComponentID);
                                        dictCacheComponents.Add(device.ComponentID, existingComponentList);
                                    }
                                }
                            }
                        }
                        else
                        {
                            var componentList = new List<SoftwareComponent>
                        {
                            component
                        };

                            dictCacheComponents.Add(device.ComponentID, componentList);
                        }
                    }
                }

                // Removals apply to the pre-sort copy. List.Remove takes out one occurrence per
                // call and does nothing for a package already removed.
                listRemovedComponents.ForEach(component => result.Remove(component));
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Adds an ISVDataReport to the package for each supported device found in the inventory,
        /// changing the packages in place and returning the same list. A device entry without PCI
        /// IDs is looked up by component ID alone. Otherwise each PCI ID set is tried until the
        /// inventory returns a device.
        /// </summary>
        private List<SoftwareComponent> GetIsvComponentDataReports(List<SoftwareComponent> components)
        {
            var listDevices = _inventory.GetSystemDevices();

            foreach (var component in components)
            {
                foreach (var device in component.SupportedDevices.Devices)
                {
                    InvColDevice inventoryDevice = null;
                    if (device.PCI == null || !device.PCI.Any())
                    {
                        inventoryDevice = _inventory.GetDevice(string.Empty, string.Empty, string.Empty, string.Empty, device.ComponentID);
                    }
                    else
                    {
                        foreach (var pciInfo in device.PCI)
                        {
                            inventoryDevice = _inventory.GetDevice(pciInfo.DeviceID, pciInfo.SubDeviceID, pciInfo.SubVendorID, pciInfo.VendorID, device.ComponentID);

                            if (inventoryDevice != null)
                                break;
                        }
                    }

                    if (inventoryDevice != null)
                    {
                        // The report takes the version, display name and package version of the
                        // device's first application, so a matched device needs at least one
                        // application.
                        var report = new ISVDataReport(device.ComponentID, inventoryDevice.DeviceApplications[0].Version, inventoryDevice.DeviceApplications[0].Display, inventoryDevice.DeviceApplications[0].PackageVersion);
                        component.ISVDataReports.Add(report);
                    }
                }
                // Packages with no report are still returned; they are only noted in the trace.
                if (component.ISVDataReports == null || !component.ISVDataReports.Any())
                    AddReportMessage("Compatible device not found for the update: {0}", component.ReleaseID);
            }

            return components;
        }

        /// <summary>
        /// Device-level updates for the normal path: packages whose device is present with an older
        /// installed version. For PDK types these are reduced to the newest per device, with
        /// replace and remove messages written; ISV packages pass unchanged.
        /// </summary>
        private List<SoftwareComponent> GetUpdateDeviceComponents(List<SoftwareComponent> components)
        {
            var message = string.Empty;
            var filteredComponents = GetInventoryDeviceComponents(components);

            if (filteredComponents != null)
            {
                message = string.Format("Packages for current system configuration: {0}", filteredComponents.Count);
                AddReportMessage(message);
                Logger.Info(message);
            }

            switch (_catalogType)
            {
                case ClientCatalogType.Pdk:
                case ClientCatalogType.CustomPdk:
                    filteredComponents = RemovePreviousVersions(filteredComponents);

                    if (filteredComponents != null)
                    {
                        message = string.Format("Packages for current system configuration: {0} (latest only)",
                            filteredComponents.Count);
                        AddReportMessage(message);
                        Logger.Info(message);

                        LogSoftwareComponentList(filteredComponents);
                    }

                    break;
                case ClientCatalogType.Isv:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return filteredComponents;
        }

        /// <summary>
        /// Checks every package against every system device with version comparison on. A package
        /// matching several devices is listed once, in the order of its first match, and reported
        /// for each match.
        /// </summary>
        private List<SoftwareComponent> GetInventoryDeviceComponents(List<SoftwareComponent> listComponents)
        {
            var message = string.Empty;

            message = "Determining software component updates based on current system configuration ...";
            AddReportMessage(message);
            Logger.Info(message);

            var updateDeviceComponentList = new List<SoftwareComponent>();
            try
            {
                foreach (var dev in _inventory.GetSystemDevices())
                {
                    foreach (var component in listComponents)
                    {
                        var comparisonResult = IsComponentADeviceUpdate(dev, component);
                        if (!comparisonResult.IsUpdate)
                        {
                            continue;
                        }

                        // Each match rewrites the staged dock flag, so the last matching device
                        // decides it. It is true only for a DK-category package whose matched
                        // application has an effective version of "0". Example: package version
                        // "0" and version "0" give ICVersion "0".
                        component.StagedDockComponent = comparisonResult.ICVersion == "0" && component.Category.Value.ToUpperInvariant() == "DK";
                        if (!updateDeviceComponentList.Contains(component))
                        {
                            updateDeviceComponentList.Add(component);
                        }
                        string matchType = comparisonResult.IsComponentIdMatch ? "ID" : "PCI";
                        message =
                            $"Package {component.ReleaseID} " +
                            $"({comparisonResult.CatalogName} version {comparisonResult.CatalogVersion}) {matchType} " +
                            $"match for {comparisonResult.CatalogComponentDeviceId} ({comparisonResult.ICDevName} version {comparisonResult.ICVersion})";
                        AddReportMessage(message);
                        Logger.Info(message);
                    }
                }
                return updateDeviceComponentList;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Keeps the packages whose release ID equals releaseId ignoring case; when several share
        /// it, GetSystemArchitectureComponents reduces them to one. Returns null, not an empty
        /// list, when nothing matches, which makes GetSystemUpdates return an empty list.
        /// </summary>
        private List<ComponentInfo> GetForcedUpdates(string releaseId, List<SoftwareComponent> components)
        {
            AddReportMessage("Determining if update {0} applies to the current system to perform a force update.", releaseId);

            // An empty input only adds a trace line; the filter below then finds nothing.
            if (!components.Any())
                AddReportMessage("No packages found that applies to the current system or OS");


            //Enumerate to find the component from the list of applicable components that matches the specified release ID
            components =
                components.Where(
                    component => string.Equals(component.ReleaseID, releaseId, StringComparison.InvariantCultureIgnoreCase))
                          .ToList();

            if (components.Count > 1)
            {
                components = GetSystemArchitectureComponents(releaseId, components);
            }

            List<ComponentInfo> forcedCatalogComponent = null;
            if (components.Count == 0)
            {
                AddReportMessage("No packages found that matches the release ID specified");
            }
            else
            {
                AddReportMessage("{0} package(s) found for the specified release ID", components.Count.ToString());
                forcedCatalogComponent = components.ToComponentInfo();
            }
            return forcedCatalogComponent;
        }

        /// <summary>
        /// Reduces the list to at most one package. If both LWXP and LW64 builds are present, an
        /// x86 OS takes the first LWXP, any other non-blank architecture takes the first LW64, and
        /// a blank architecture yields an empty list. Without both builds, the first package is
        /// taken.
        /// </summary>
        private List<SoftwareComponent> GetSystemArchitectureComponents(string releaseId, List<SoftwareComponent> components)
        {
            var message = string.Empty;
            //There is more than one package type. Let us filter back based on system architecture
            message = string.Format("Multiple packages found for the specified release ID {0}", releaseId);
            AddReportMessage(message);
            Logger.Info(message);

            var listSoftwareComponents = new List<SoftwareComponent>();
            //Check for valid package types
            if (components.Any(item => item.PackageType == PACKAGETYPE_32BIT) && components.Any(c => c.PackageType == PACKAGETYPE_64BIT))
            {
                //Get the system information.
                var archType = _inventory.GetOperatingSystemInfo().Arch.ToLower();
                if (!string.IsNullOrWhiteSpace(archType))
                {
                    listSoftwareComponents.Add(archType == OS_ARCH_32BIT
                        ? components.First(item => item.PackageType == PACKAGETYPE_32BIT)
                        : components.First(item => item.PackageType == PACKAGETYPE_64BIT));
                    components = listSoftwareComponents;
                }
                else
                {
                    AddDebugModeReportMessage("Invalid architecture reported, cannot determine applicable package");
                    message = "No packages found that applies to the current OS architecture";
                    AddReportMessage(message);
                    Logger.Info(message);
                    components = new List<SoftwareComponent>();
                }
            }
            else
            {
                //Currently only windows and ASF need to apply LWXP to 32-bit systems.
                //Linux 32-bit convention has changed to LLXP after OS version support for update packages.
                listSoftwareComponents.Add(components.First());
                components = listSoftwareComponents;
            }
            return components;
        }

        /// <summary>
        /// Keeps each package that is an update for at least one system device. With
        /// checkNonIcDevice, a package that matches no device by ID or PCI is kept too, but one
        /// that matches a device without qualifying is not. Returns null, not an empty list, when
        /// nothing is kept, and also for a null input.
        /// </summary>
        private List<SoftwareComponent> GetForcedUpdateDeviceComponents(List<SoftwareComponent> components, bool isVersionConsidered = true, bool checkNonIcDevice = false)
        {
            var message = string.Empty;
            if (components == null)
            {
                return null;
            }
            List<SoftwareComponent> updateDeviceComponentList = null;

            foreach (var component in components)
            {
                var result = CheckComponentCompliesToIcDevices(component, isVersionConsidered);

                // The index restarts at 1 for each package. After each addition the whole list so
                // far is logged again, so the log repeats earlier entries.
                var compIndex = 0;
                if (result)
                {
                    if (updateDeviceComponentList == null)
                    {
                        updateDeviceComponentList = new List<SoftwareComponent>();
                    }

                    updateDeviceComponentList.Add(component);

                    message = string.Format("Package for current system configuration: {0}", updateDeviceComponentList.Count);
                    AddReportMessage(message);
                    Logger.Info(message);

                    foreach (var temp in updateDeviceComponentList)
                    {
                        LogSoftwareComponentInfo(++compIndex, temp);
                    }
                    continue;
                }
                if (checkNonIcDevice)
                {
                    if (CheckComponentHasNoIcDeviceMatch(component))
                    {
                        if (updateDeviceComponentList == null)
                        {
                            updateDeviceComponentList = new List<SoftwareComponent>();
                        }

                        updateDeviceComponentList.Add(component);

                        message = string.Format("Package for current system configuration: {0}", updateDeviceComponentList.Count);
                        AddReportMessage(message);
                        Logger.Info(message);

                        foreach (var temp in updateDeviceComponentList)
                        {
                            LogSoftwareComponentInfo(++compIndex, temp);
                        }
                        continue;
                    }
                    message = string.Format("Update {0} does not apply to current system ", component.ReleaseID);
                    AddReportMessage(message);
                    Logger.Info(message);
                }
                else
                {
                    message = string.Format("Update {0} does not apply to current system ", component.ReleaseID);
                    AddReportMessage(message);
                    Logger.Info(message);
                }
            }
            return updateDeviceComponentList;
        }

        /// <summary>
        /// True as soon as one system device makes IsComponentADeviceUpdate report an update. With
        /// isVersionConsidered false, a matching type is enough whatever the installed version.
        /// </summary>
        private bool CheckComponentCompliesToIcDevices(SoftwareComponent component, bool isVersionConsidered = true)
        {
            AddReportMessage("Validating update against current system devices ...");
            var result = false;
            try
            {
                foreach (var device in _inventory.GetSystemDevices())
                {
                    var comparisonResult = IsComponentADeviceUpdate(device, component, isVersionConsidered);
                    if (comparisonResult.IsUpdate)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Checks whether the component has no Ic device
        /// </summary>
        /// <param name="component"> Software component</param>
        /// <returns>Retuens whether the component has no Ic device or not </returns>
        private bool CheckComponentHasNoIcDeviceMatch(SoftwareComponent component)
        {
            // Versions are ignored. Only the match flags are read, and IsComponentADeviceUpdate
            // sets them on an ID or PCI match even when no application qualifies. An empty device
            // list gives true.
            var result = false;
            var resultComponents = new List<ComponentDeviceUpdateResult>();
            try
            {
                foreach (var device in _inventory.GetSystemDevices())
                {
                    var comparisonResult = IsComponentADeviceUpdate(device, component, false);
                    resultComponents.Add(comparisonResult);
                }
                if (!resultComponents.Any(x => x.IsComponentIdMatch || x.IsPciInfoMatch))
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Determines if the catalog component is an update based on comparison with the system device
        /// </summary>
        /// <param name="component">Software component information</param>
        /// <param name="inventoryDevice">Inventory for the device</param>
        /// <param name="compareVersion">Set to compare version</param>
        /// <returns>PCI information matches the system device</returns>
        private ComponentDeviceUpdateResult IsComponentADeviceUpdate(InvColDevice inventoryDevice, SoftwareComponent component, bool compareVersion = true)
        {
            try
            {
                // Walks the package's device entries in order and returns at the first application
                // that qualifies, with names and versions filled in. A component ID match is tried
                // first; if it finds no qualifying application, that entry's PCI IDs are skipped
                // and the next entry is checked. The ID and PCI match flags stay set on the
                // returned result even when IsUpdate is false.
                var result = new ComponentDeviceUpdateResult();

                foreach (var device in component.SupportedDevices.Devices)
                {
                    if (string.Equals(inventoryDevice.ComponentID, device.ComponentID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        result.IsComponentIdMatch = true;
                        result.ComponentID = inventoryDevice.ComponentID;
                        foreach (var application in inventoryDevice.DeviceApplications)
                        {
                            // As in the PCI path, applications without a ComponentType are
                            // skipped.
                            if (string.IsNullOrEmpty(application.ComponentType)) continue;

                            if (IsComponentApplicable(compareVersion, application, component))
                            {
                                var DUPAppVersion = GetIcAppVersion(application);
                                result.IsUpdate = true;
                                result.CatalogComponentDeviceId = device.ComponentID;
                                result.ICDevName = application.Display;
                                result.ICVersion = DUPAppVersion;
                                result.CatalogName = (string)component.Name.Display;
                                result.CatalogVersion = component.VendorVersion;
                                return result;
                            }
                        }

                        continue;
                    }

                    // Any matching PCI entry sets IsPciInfoMatch. If no application on the device
                    // qualifies, the search continues through the remaining PCI entries and device
                    // entries.
                    foreach (var pciInfo in device.PCI)
                    {
                        if (IsPciMatch(inventoryDevice, pciInfo))
                        {
                            result.IsPciInfoMatch = true;
                            foreach (var application in inventoryDevice.DeviceApplications)
                            {
                                if (string.IsNullOrEmpty(application.ComponentType)) continue;

                                if (IsComponentApplicable(compareVersion, application, component))
                                {
                                    var DUPAppVersion = GetIcAppVersion(application);
                                    result.IsUpdate = true;
                                    result.CatalogComponentDeviceId = device.ComponentID;
                                    result.ICDevName = application.Display;
                                    result.ICVersion = DUPAppVersion;
                                    result.CatalogName = (string)component.Name.Display;
                                    result.CatalogVersion = component.VendorVersion;
                                    // This path sets ComponentID to the catalog's device ID. The
                                    // ID path uses the inventory's value, which equals it apart
                                    // from case.
                                    result.ComponentID = device.ComponentID;
                                    return result;
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Device and vendor IDs must be present on the inventory side and equal the catalog's,
        /// ignoring case. Sub-device and sub-vendor IDs are checked only when the catalog gives one
        /// that is neither empty nor "*". Example: a catalog SubDeviceID of "*" matches any
        /// sub-device, including an inventory device that reports none.
        /// </summary>
        private static bool IsPciMatch(InvColDevice inventoryDevice, ComponentDevicePciInfo pciInfo)
        {
            if (string.IsNullOrEmpty(inventoryDevice.DeviceID) || !string.Equals(inventoryDevice.DeviceID, pciInfo.DeviceID, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrEmpty(inventoryDevice.VendorID) || !string.Equals(inventoryDevice.VendorID, pciInfo.VendorID, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            //Validate the sub-device if present in the qualification clause
            if (!string.IsNullOrEmpty(pciInfo.SubDeviceID) && pciInfo.SubDeviceID != "*" && !string.Equals(inventoryDevice.SubDeviceID, pciInfo.SubDeviceID, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            //Validate the sub-vendor if present in the qualification clause
            if (!string.IsNullOrEmpty(pciInfo.SubVendorID) && pciInfo.SubVendorID != "*" && !string.Equals(inventoryDevice.SubVendorID, pciInfo.SubVendorID, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks every catalog update Catalog, then walks the device-level packages. A package
        /// whose ReleaseID exactly equals a catalog update's reuses that ComponentInfo, copies in
        /// the device-level ISV certifications and data reports, and is re-marked Inventory. Any
        /// other package gets a new ComponentInfo marked Inventory. The returned list holds only
        /// device-level entries, in device-list order.
        /// </summary>
        private List<ComponentInfo> GetUpdatesWithUpdatedApplicability(List<ComponentInfo> catalogComponents, List<SoftwareComponent> inventoryComponents)
        {
            var result = new List<ComponentInfo>();

            catalogComponents.ForEach(component => component.SystemApplicability = SystemApplicabilityType.Catalog);

            inventoryComponents.ForEach(component =>
           {
               var catalogUpdate = catalogComponents.FirstOrDefault(update => update.ReleaseID == component.ReleaseID);
               if (catalogUpdate != null)
               {
                   //Replace the catalog component with the inventory component
                   catalogUpdate.ISVCertifications = component.ISVCertifications;
                   catalogUpdate.ISVDataReports = component.ISVDataReports;
                   catalogUpdate.SystemApplicability = SystemApplicabilityType.Inventory;
                   result.Add(catalogUpdate);
                   AddDebugModeReportMessage("Change {0} to system configuration update", catalogUpdate.ReleaseID);
               }
               else
               {
                   ComponentInfo inventoryUpdate = new ComponentInfo(component)
                   {
                       SystemApplicability = SystemApplicabilityType.Inventory
                   };
                   result.Add(inventoryUpdate);
                   AddDebugModeReportMessage("Add {0} as system configuration update", component.ReleaseID);
               }
           });

            return result;
        }

        /// <summary>
        /// A type match ignoring case, or an inventory DRVR application against an ISVDRVR package,
        /// makes the package applicable. With version checking on, the installed effective version
        /// must also be older than VendorVersion. Example: installed 1.0 against 1.1 qualifies, but
        /// 1.1 against 1.1 does not. invApp.ComponentType must not be null; both callers skip
        /// applications with an empty type.
        /// </summary>
        private bool IsComponentApplicable(bool isVersionConsidered, InvColApplication invApp, SoftwareComponent catalogComp)
        {
            var icAppVersion = GetIcAppVersion(invApp);
            var componentTypeMatches = string.Equals(invApp.ComponentType, catalogComp.ComponentType.Value, StringComparison.InvariantCultureIgnoreCase);
            //Check if inventory component is a driver and catalog is an ISV driver
            bool bothDriver = invApp.ComponentType.ToUpperInvariant() == COMPONENT_TYPE_DRIVER && catalogComp.ComponentType.Value.ToUpperInvariant() == COMPONENT_TYPE_ISVDRIVER;
            bool isComponentApplicable = componentTypeMatches || bothDriver;
            if (!isVersionConsidered)
            {
                return isComponentApplicable;
            }

            var versionResult = Versioning.VersionCompare(icAppVersion, catalogComp.VendorVersion);

            return isComponentApplicable && versionResult == VersionCompareResult.VersionLesser;
        }

        /// <summary>
        /// Finds the prerequisite package a device still needs for this package, following the
        /// chain to its deepest member. Uses the first dependency on the same component ID whose
        /// type is among the device's applications. Returns null if the installed version already
        /// reaches the dependency's version or the catalog has no package with that prerequisite
        /// identifier. Example: A needs B at 2.0, B needs C at 1.5, installed 1.0; B is found, then
        /// C, which needs nothing, so C is returned.
        /// </summary>
        private SoftwareComponent SearchDependencies(SoftwareComponent component, string componentId, string localVersion, InvColDevice invColDevice)
        {
            try
            {
                // componentId is compared with == here, so its case must match the catalog entry
                // exactly.
                var componentDevice = component.SupportedDevices.Devices.Find(device => device.ComponentID == componentId);

                var dependency = componentDevice?.Dependencies?.FirstOrDefault(dependency => dependency.ComponentID == componentDevice.ComponentID
                    && invColDevice.DeviceApplications.Where(
                            application => application.ComponentType == dependency.ComponentType).ToList().Count > 0);
                if (dependency == null)
                {
                    return null;
                }

                if (Versioning.VersionCompare(localVersion, dependency.Version) != VersionCompareResult.VersionLesser)
                {
                    return null;
                }

                var result = _catalog.GetComponentByIdentifier(dependency.PrerequisiteID);
                if (result == null)
                {
                    return null;
                }

                // The recursion keeps the same device and installed version, so every step of the
                // chain is judged against what is installed now. A null deeper result keeps the
                // current prerequisite.
                var secondaryResult = SearchDependencies(result, componentId, localVersion, invColDevice);
                if (secondaryResult != null)
                {
                    result = secondaryResult;
                }

                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes a message to the debug trace 
        /// </summary>
        /// <param name="message">Message to write</param>
        /// <param name="values">Values to include in the message</param>
        private void AddReportMessage(string message, params object[] values)
        {
            // The message is always run through string.Format, so braces in it are read as format
            // items even when no values are passed.
            Trace.WriteLine(string.Format(message, values));
        }

        /// <summary>
        /// Formats a debug mode message; debug mode messages are not written to the trace
        /// </summary>
        /// <param name="message">Message to format</param>
        /// <param name="values">Values to include in the message</param>
        private void AddDebugModeReportMessage(string message, params object[] values)
        {
            string.Format(message, values);
        }

        /// <summary>
        /// This method removes the nodes that are not part of catalog such as applicable system prerequisites
        /// and catalog prerequisites.
        /// </summary>
        /// <param name="updates"> List of component information</param>
        /// <param name="unwantedIds"> List of software component ids </param>
        public static void RemoveNodesStartingAtRoot(List<ComponentInfo> updates, List<string> unwantedIds)
        {
            // Edits each update's root node list in place, replacing it with a filtered copy.
            // Updates that are null, have no dependency tree or have an empty root list are left
            // alone. Release IDs are compared exactly, case included.
            foreach (ComponentInfo update in updates)
            {
                if (update?.Dependency?.RootComponentNode != null)
                {
                    List<DependencyTreeNode> rootNodes = update.Dependency.RootComponentNode;
                    if (rootNodes.Count > 0)
                    {
                        List<DependencyTreeNode> rootNodesWithNoNonCatalogPrereqs = RemoveNodesFromDependencyGraph(rootNodes, unwantedIds);
                        update.Dependency.RootComponentNode = rootNodesWithNoNonCatalogPrereqs;
                    }
                }
            }
        }

        /// <summary>
        /// This methos will remove the nodes that are not part of list of component ids passed as parameter.
        /// This method is recurisive.
        /// </summary>
        /// <param name="nodes"> List of dependenecy tree nodes</param>
        /// <param name="unwantedIds"> List of software component ids</param>
        /// <returns> Returns updated list of depenency tree nodes</returns>
        private static List<DependencyTreeNode> RemoveNodesFromDependencyGraph(List<DependencyTreeNode> nodes, List<string> unwantedIds)
        {
            // At this level, drops the nodes whose release ID is in unwantedIds; kept nodes and
            // their subtrees are not visited. For each dropped node, the child list, and the
            // parent list when children exist, are filtered the same way first. The input list is
            // left unchanged and a new list is returned.
            var nodesToRemove = new List<DependencyTreeNode>();
            foreach (var node in nodes)
            {
                var componentReleaseId = node.Component.SoftwareComponent.ReleaseID;
                if (unwantedIds.Contains(componentReleaseId))
                {
                    nodesToRemove.Add(node);
                    var childNodes = node.ChildDependencyComponents;
                    if (childNodes is not null)
                    {
                        List<DependencyTreeNode> modifiedChildNodes = RemoveNodesFromDependencyGraph(childNodes, unwantedIds);
                        node.ChildDependencyComponents = modifiedChildNodes;

                        var parentNodes = node.ParentDependencyComponent;
                        if (parentNodes is not null)
                        {
                            List<DependencyTreeNode> modifiedParentNodes = RemoveNodesFromDependencyGraph(parentNodes, unwantedIds);
                            node.ParentDependencyComponent = modifiedParentNodes;
                        }
                    }
                }
            }
            return nodes.Except(nodesToRemove).ToList();
        }

        /// <summary>
        /// GetDependencyInformation Analyzes the dependency of device in catalog
        /// Updates the dependency information built for components
        /// </summary>
        /// <param name="applicableComponents">List of applicableComponents.</param>
        /// <returns> List of component information with dependency information</returns>
        public List<ComponentInfo> GetDependencyInformation(List<ComponentInfo> applicableComponents)
        {
            // Null or empty input throws before any state is touched.
            if (applicableComponents is null)
            {
                throw new ArgumentNullException(nameof(applicableComponents), "Components list to process is null");
            }
            if (applicableComponents.Count == 0)
            {
                throw new ArgumentException("No components found to process", nameof(applicableComponents));
            }

            AddReportMessage($"Building dependency information for the components ...");

            // Copied so tree building searches a fixed set of candidates. The ComponentInfo
            // objects are still shared with the caller, and their Dependency, reboot and flag
            // fields get set.
            _componentsToProcess = new List<ComponentInfo>(applicableComponents);

            // Emptied first, so a later call does not keep the components of an earlier one.
            SystemComponentsAndCatalogPrereqs.Clear();

            // The filter list is filled only when system components are stored; catalog
            // prerequisites alone are not added. Example: with no earlier GetSystemUpdates call
            // the filter stays empty, so GetComponentDependencies drops every dependency and no
            // trees are built.
            if (_systemComponents is not null && _systemComponents.Count > 0)
            {
                SystemComponentsAndCatalogPrereqs.AddRange(_systemComponents);

                if (_catalog.Manifest?.Prerequisites?.SoftwareComponents is not null && _catalog.Manifest.Prerequisites.SoftwareComponents.Count > 0)
                {
                    SystemComponentsAndCatalogPrereqs.AddRange(_catalog.Manifest.Prerequisites.SoftwareComponents);
                }
            }

            var processedComponentsList = new List<ComponentInfo>();

            if (applicableComponents.Count > 0)
            {
                // Trees are built in input order. A component already built as another's
                // prerequisite gets a new Dependency on its own turn if it has prerequisites in
                // the set, and otherwise keeps that child node.
                foreach (ComponentInfo applicableComponent in applicableComponents)
                {
                    BuildDependencyTree(applicableComponent);
                    processedComponentsList.Add(applicableComponent);
                }
                return ResolveComponentRelationships(processedComponentsList);
            }
            else
            {
                throw new ArgumentNullException(nameof(applicableComponents), "Components unavailable to process dependency information");
            }
        }

        /// <summary>
        /// Merges each component's tree with the nodes other trees hold for it.
        /// MergeDependencyInformation updates the component in place, and when it returns null the
        /// processed object itself is added, so the list keeps the same instances in the same
        /// order.
        /// </summary>
        private List<ComponentInfo> ResolveComponentRelationships(List<ComponentInfo> processedComponents)
        {
            if (processedComponents == null)
            {
                throw new ArgumentNullException(nameof(processedComponents), "Components list is null");
            }
            if (processedComponents.Count == 0)
            {
                throw new ArgumentException(nameof(processedComponents), "No components found to update dependency data");
            }

            List<ComponentInfo> updatedComponents = new List<ComponentInfo>();
            foreach (ComponentInfo processedComponent in processedComponents)
            {
                ComponentInfo updatedComponent = MergeDependencyInformation(processedComponent, processedComponents);
                if (updatedComponent is not null)
                {
                    updatedComponents.Add(updatedComponent);
                }
                else
                {
                    updatedComponents.Add(processedComponent);
                }
            }
            return updatedComponents;
        }

        /// <summary>
        /// Searches the flattened tree of every processed component, its own included, for nodes
        /// carrying this component's release ID, and gathers those nodes' root and parent lists.
        /// Each group is joined with the component's existing lists, reduced to the first node per
        /// release ID, and set on its tree, created if missing. HasDependency is set when the tree
        /// has children and IsDependency when it has parents; neither flag is cleared here.
        /// </summary>
        private ComponentInfo MergeDependencyInformation(ComponentInfo currentComponent, List<ComponentInfo> processedComponents)
        {

            if (currentComponent == null)
            {
                throw new ArgumentNullException(nameof(currentComponent), "Invalid component data found");
            }
            if (processedComponents == null)
            {
                throw new ArgumentNullException(nameof(processedComponents), "Invalid components list");
            }
            if (processedComponents.Count == 0)
            {
                throw new ArgumentException(nameof(processedComponents), "No components found to process");
            }

            List<DependencyTreeNode> combinedDepdenencyRootNodes = new List<DependencyTreeNode>();
            List<DependencyTreeNode> combinedDepdenencyParentNodes = new List<DependencyTreeNode>();

            foreach (var otherComponents in processedComponents)
            {
                var flattenedTreeChildren = otherComponents.Dependency?.GetFlattenedTreeNodes()?.ToList();
                if (flattenedTreeChildren is not null && flattenedTreeChildren.Count > 0)
                {
                    List<DependencyTreeNode> depenencyRootNodes = flattenedTreeChildren
                            .Where(component => component.Component.ReleaseID == currentComponent.ReleaseID)
                            .ToList();
                    if (depenencyRootNodes.Count > 0)
                    {
                        if (currentComponent.Dependency is null)
                        {
                            // A component with no tree of its own but found inside another tree
                            // gets a bare node, so the gathered roots and parents have somewhere
                            // to attach.
                            currentComponent.Dependency = new DependencyTreeNode(currentComponent, currentComponent.ReleaseID);
                        }

                        List<DependencyTreeNode> allRootNodes = depenencyRootNodes.SelectMany(component => component.RootComponentNode).ToList();

                        if (allRootNodes.Any())
                        {
                            if (currentComponent.Dependency.RootComponentNode is null)
                            {
                                currentComponent.Dependency.RootComponentNode = new List<DependencyTreeNode>();
                            }

                            // The component's existing root nodes come first in the join, so they
                            // win the first-per-release-ID choice.
                            combinedDepdenencyRootNodes.AddRange(currentComponent.Dependency.RootComponentNode.Concat(allRootNodes)
                                                                                                                                                                          .GroupBy(component => component.Component.ReleaseID)
                                                                                                                                                                          .Select(compPerReleaseId => compPerReleaseId.FirstOrDefault())
                                                                                                                                                                          .ToList());
                        }

                        // Distinct compares node references; duplicates by release ID are removed
                        // by the grouping below.
                        List<DependencyTreeNode> allParentNodes = depenencyRootNodes.SelectMany(component => component.ParentDependencyComponent)
                            .Distinct()
                            .ToList();

                        if (allParentNodes.Any())
                        {
                            if (currentComponent.Dependency.ParentDependencyComponent is null)
                            {
                                currentComponent.Dependency.ParentDependencyComponent = new List<DependencyTreeNode>();
                            }

                            combinedDepdenencyParentNodes.AddRange(
                                currentComponent.Dependency.ParentDependencyComponent.Concat(allParentNodes)
                                                                                                                                                           .GroupBy(component => component.Component.ReleaseID)
                                                                                                                                                           .Select(compPerReleaseId => compPerReleaseId.FirstOrDefault())
                                                                                                                                                           .ToList());
                        }
                    }
                }
            }

            // A component found in no tree keeps a null Dependency, and its flags are left as they
            // were.
            if (currentComponent.Dependency is null)
            {
                return null;
            }

            // Repeats the per-release-ID reduction over everything gathered, because the existing
            // lists were joined again for each tree that held the component.
            currentComponent.Dependency.RootComponentNode = combinedDepdenencyRootNodes
                                                                .GroupBy(component => component.Component.ReleaseID)
                                                                .Select(compPerReleaseId => compPerReleaseId.FirstOrDefault())
                                                                .ToList();

            currentComponent.Dependency.ParentDependencyComponent = combinedDepdenencyParentNodes
                                                                .GroupBy(component => component.Component.ReleaseID)
                                                                .Select(compPerReleaseId => compPerReleaseId.FirstOrDefault())
                                                                .ToList();

            if (currentComponent.Dependency.ChildDependencyComponents is not null && currentComponent.Dependency.ChildDependencyComponents.Count > 0)
            {
                currentComponent.HasDependency = true;
            }
            if (currentComponent.Dependency.ParentDependencyComponent is not null && currentComponent.Dependency.ParentDependencyComponent.Count > 0)
            {
                currentComponent.IsDependency = true;
            }
            return null;
        }

        /// <summary>
        /// Creates a root node for the component. For each filtered dependency present among the
        /// components being processed, builds that prerequisite's subtree first, then attaches it
        /// as a child with this root as its parent. The component's Dependency is set only when at
        /// least one prerequisite was found.
        /// </summary>
        private void BuildDependencyTree(ComponentInfo applicableComponent)
        {
            if (applicableComponent == null)
            {
                throw new ArgumentNullException(nameof(applicableComponent), "Invalid component data found");
            }
            if (_componentsToProcess == null)
            {
                throw new NullReferenceException("Invalid component data found");
            }


            DependencyTreeNode componentRootNode = new(applicableComponent, applicableComponent.SoftwareComponent.Identifier);

            List<ComponentDependency> listComponentDependencies = GetComponentDependencies(applicableComponent);
            if (listComponentDependencies is null || listComponentDependencies.Count <= 0)
            {
                return;
            }
            foreach (var dependency in listComponentDependencies)
            {
                // Matches Identifier to PrerequisiteID exactly; a prerequisite outside the
                // processed set is ignored here.
                var prerequisiteComponent = _componentsToProcess.Find(component => component.SoftwareComponent.Identifier == dependency.PrerequisiteID);
                if (prerequisiteComponent is not null)
                {
                    // The reboot flag is stored on the prerequisite itself, so a prerequisite
                    // needed by several components keeps the flag from the last dependency
                    // processed.
                    prerequisiteComponent.RequiresRebootToContinue = ConvertToBool(dependency.RebootFlag);
                    // Runs before AddChild so that the prerequisite's own Dependency, and with it
                    // its child list, exists to be attached.
                    BuildChildDependencyTree(currentComponentRootNode: componentRootNode, parentComponent: componentRootNode, childComponent: prerequisiteComponent);

                    List<DependencyTreeNode> parents = new List<DependencyTreeNode>() { componentRootNode };
                    componentRootNode.AddChild(prerequisiteComponent, prerequisiteComponent.SoftwareComponent.Identifier,
                                                                    prerequisiteComponent.Dependency?.ChildDependencyComponents, parents);
                    applicableComponent.Dependency = componentRootNode;
                }
            }
        }

        /// <summary>
        /// Builds the node for one prerequisite and then, depth first, for its own prerequisites in
        /// the processed set. Every node in the subtree gets the top component's root node as its
        /// root list.
        /// </summary>
        private void BuildChildDependencyTree(DependencyTreeNode currentComponentRootNode, DependencyTreeNode parentComponent, ComponentInfo childComponent)
        {
            if (currentComponentRootNode == null)
            {
                throw new ArgumentNullException(nameof(currentComponentRootNode), "Component root node is null");
            }
            if (parentComponent == null)
            {
                throw new ArgumentNullException(nameof(parentComponent), "Component parent node is null");
            }
            if (childComponent == null)
            {
                throw new ArgumentNullException(nameof(childComponent), "Component is null");
            }

            DependencyTreeNode childComponentRootNode = new(childComponent, childComponent.SoftwareComponent.Identifier);
            List<DependencyTreeNode> childComponentParnetRootNodeList = new List<DependencyTreeNode>() { currentComponentRootNode };

            List<ComponentDependency> listComponentDependencies = GetComponentDependencies(childComponent);
            // A prerequisite with no filtered dependencies becomes a leaf that points at the top
            // root. One whose dependencies all lie outside the processed set gets neither a root
            // list nor a new Dependency here.
            if (listComponentDependencies is null || listComponentDependencies.Count <= 0)
            {
                childComponentRootNode.RootComponentNode = childComponentParnetRootNodeList;
                childComponent.Dependency = childComponentRootNode;
                return;
            }
            foreach (var dependency in listComponentDependencies)
            {
                var prerequisiteComponent = _componentsToProcess.Find(component => component.SoftwareComponent.Identifier == dependency.PrerequisiteID);
                if (prerequisiteComponent is not null)
                {
                    prerequisiteComponent.RequiresRebootToContinue = ConvertToBool(dependency.RebootFlag);
                    childComponentRootNode.RootComponentNode = childComponentParnetRootNodeList;

                    BuildChildDependencyTree(currentComponentRootNode: currentComponentRootNode, parentComponent: childComponentRootNode, childComponent: prerequisiteComponent);

                    childComponentRootNode.AddChild(prerequisiteComponent, prerequisiteComponent.SoftwareComponent.Identifier,
                                            prerequisiteComponent.Dependency?.ChildDependencyComponents, childComponentParnetRootNodeList);
                    childComponent.Dependency = childComponentRootNode;
                }
            }
        }

        /// <summary>
        /// Gets the dependency information for a component
        /// </summary>
        /// <param name="currentComponent">The current component</param>
        /// <returns>The list of all dependencies</returns>
        private List<ComponentDependency> GetComponentDependencies(ComponentInfo currentComponent)
        {
            if (currentComponent == null)
            {
                throw new ArgumentNullException(nameof(currentComponent), "Current component is null");
            }

            List<ComponentDependency> listDependency = new List<ComponentDependency>();
            try
            {
                // Gathers dependencies from every supported device and keeps those whose
                // PrerequisiteID is the Identifier of a stored system component or catalog
                // prerequisite. Then keeps the first dependency per PrerequisiteID. Example:
                // devices listing P, Q and P yield P and Q when both are in the filter, or just P
                // when Q is not.
                var listSupportedDevices = currentComponent.SoftwareComponent.SupportedDevices.Devices;
                if (listSupportedDevices is not null && listSupportedDevices.Count > 0)
                {
                    foreach (ComponentDevice device in listSupportedDevices)
                    {
                        if (device.Dependencies is not null && device.Dependencies.Count > 0)
                        {
                            listDependency.AddRange(device.Dependencies);
                        }
                    }
                    if (listDependency.Count > 0)
                    {
                        //Keep only dependencies that are system components or catalog prereqs
                        if (SystemComponentsAndCatalogPrereqs is not null)
                        {
                            listDependency = listDependency
                                                   .Where(softwareComponent => SystemComponentsAndCatalogPrereqs.Any(dependency => dependency.Identifier == softwareComponent.PrerequisiteID))
                                                   .ToList();
                        }

                        //It is possible that there are multiple devices but the same dependency so we cannot take shortcut by checking device count
                        listDependency = listDependency.GroupBy(component => component.PrerequisiteID).Select(group => group.First()).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }

            return listDependency;
        }

        private bool ConvertToBool(string value)
        {
            // "true" or "false" in any letter case parse as such; null, empty or anything else,
            // such as "1", gives false.
            return bool.TryParse(value, out bool parseResult) ? parseResult : false;
        }

        private void LogSoftwareComponentInfo(int index, SoftwareComponent softwareComponent)
        {
            Logger.Info($"[{index}] {softwareComponent.ReleaseID}, {softwareComponent.Name}, {softwareComponent.VendorVersion}");
        }

        private void LogSoftwareComponentList(IReadOnlyList<SoftwareComponent> softwareComponentList)
        {
            // An empty list logs nothing; entries are numbered from 1 in list order.
            if (softwareComponentList is not null && softwareComponentList.Count == 0)
            {
                return;
            }

            int index = 0;
            foreach (var component in softwareComponentList)
            {
                LogSoftwareComponentInfo(++index, component);

            }
        }
    }
}
