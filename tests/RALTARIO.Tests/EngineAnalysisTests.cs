/*
 * Tests the update analysis inside the test process, without starting the command-line program.
 * Each test writes a small catalog and computer XML into its own folder; Analyzer loads them into
 * CatalogInfo and a ScanInventory and returns a DupCatalogAnalyzer to query. Component, Dependency
 * and Device format the XML fragments, so each test reads as a list of packages and installed
 * applications. GetSystemUpdates returns the applicable packages, and GetPrerequisiteComponents
 * and GetDependencyInformation take such a list. Analyzer overwrites both files on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.XmlModels;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// The rules the scan rests on, through CatalogInfo and DupCatalogAnalyzer as the engine joins
    /// them, on small catalogs and computers written by each test.
    /// </summary>
    [Collection("Engine")]
    public class EngineAnalysisTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-engine-" + Guid.NewGuid().ToString("N"));

        public EngineAnalysisTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Rows: a match by ComponentID; a PCI match where vendor and device IDs differ only in
        /// letter case; a catalog entry without sub IDs matching a device that has them; a
        /// different sub device ID, reported as Catalog instead of Inventory; and installed
        /// versions 2.0 and 2.0.1, equal to or above the offered 2.0, which give no update.
        /// </summary>
        [Theory]
        [InlineData("<Device ComponentID='159'/>", "ComponentID='159'", "1.0", "Inventory")]
        [InlineData("<Device ComponentID='9'><PCIInfo VendorID='8A21' DeviceID='15FB' SubVendorID='1D3A' SubDeviceID='0A7F'/></Device>", "VendorID='8a21' DeviceID='15fb' SubVendorID='1D3A' SubDeviceID='0A7F'", "1.0", "Inventory")]
        [InlineData("<Device ComponentID='9'><PCIInfo VendorID='8A21' DeviceID='15FB'/></Device>", "VendorID='8A21' DeviceID='15FB' SubVendorID='1D3A' SubDeviceID='0A7F'", "1.0", "Inventory")]
        [InlineData("<Device ComponentID='9'><PCIInfo VendorID='8A21' DeviceID='15FB' SubVendorID='1D3A' SubDeviceID='0B00'/></Device>", "VendorID='8A21' DeviceID='15FB' SubVendorID='1D3A' SubDeviceID='0A7F'", "1.0", "Catalog")]
        [InlineData("<Device ComponentID='159'/>", "ComponentID='159'", "2.0", null)]
        [InlineData("<Device ComponentID='9'><PCIInfo VendorID='8A21' DeviceID='15FB'/></Device>", "VendorID='8A21' DeviceID='15FB'", "2.0.1", null)]
        public void GetSystemUpdates_MatchesDevicesByComponentIdOrPciAndLeavesOutInstalled(string catalogDevice, string computerDevice, string installed, string expected)
        {
            // The catalog offers U1, version 2.0 of type DRVR, and the computer has one device
            // with a DRVR application at the installed version.
            DupCatalogAnalyzer analyzer = Analyzer(Component("U1", "2.0", "DRVR", catalogDevice), Device(computerDevice, "DRVR", installed));

            List<ComponentInfo> updates = analyzer.GetSystemUpdates(null, null);

            // SingleOrDefault gives null when nothing applies and throws if more than one update
            // is returned; the applicability is compared as text.
            Assert.Equal(expected, updates.SingleOrDefault()?.SystemApplicability.ToString());
        }

        [Fact]
        public void GetSystemUpdates_PassesOverAnApplicationWithoutComponentType()
        {
            // The first application has no ComponentType and is passed over; the second, DRVR at
            // 1.0, makes U1 applicable.
            DupCatalogAnalyzer analyzer = Analyzer(Component("U1", "2.0", "DRVR", "<Device ComponentID='159'/>"),
                "<Device ComponentID='159'><Application Display='Tool' Version='1.0'/><Application ComponentType='DRVR' Display='App' Version='1.0'/></Device>");

            Assert.Equal("U1", analyzer.GetSystemUpdates(null, null).Single().ReleaseID);
        }

        [Fact]
        public void GetSystemUpdates_KeepsOnlyTheNewestVersionOfAPackage()
        {
            string device = "<Device ComponentID='159'/>";
            // Three versions for the same device, listed out of order; 1.0, 1.1 and 1.2 are all
            // newer than the installed 0.9, yet only B12 at 1.2 remains.
            DupCatalogAnalyzer analyzer = Analyzer(
                Component("B10", "1.0", "BIOS", device) + Component("B12", "1.2", "BIOS", device) + Component("B11", "1.1", "BIOS", device),
                Device("ComponentID='159'", "BIOS", "0.9"));

            Assert.Equal(new[] { "B12" }, analyzer.GetSystemUpdates(null, null).Select(u => u.ReleaseID));
        }

        [Theory]
        [InlineData("40.0", "P42")]
        [InlineData("42.5", "U43")]
        public void GetPrerequisiteComponents_PutsTheNeededPrerequisiteInPlaceOfItsUpdate(string installed, string expected)
        {
            // U43 needs P42 at version 42.0 first. With 40.0 installed, the prerequisite is
            // missing, so P42 takes U43's place and points back to it through PrerequisiteFor.
            // With 42.5 installed, the requirement is met and U43 stays, with no PrerequisiteFor.
            DupCatalogAnalyzer analyzer = Analyzer(
                Component("U43", "43.0", "FRMW", "<Device ComponentID='41022'>" + Dependency("P42", "41022", "FRMW", "42.0", "true") + "</Device>"),
                Device("ComponentID='41022'", "FRMW", installed),
                Component("P42", "42.0", "FRMW", "<Device ComponentID='41022'/>"));

            ComponentInfo result = analyzer.GetPrerequisiteComponents(analyzer.GetSystemUpdates(null, null)).Single();

            Assert.Equal(expected, result.ReleaseID);
            Assert.Equal(expected == "P42" ? "U43" : null, result.PrerequisiteFor?.ReleaseID);
        }

        [Theory]
        [InlineData(true, "A B C D")]
        [InlineData(false, "D")]
        public void RemoveComponentsWithMissingDependencies_RemovesWholeChainsWhoseDependencyIsMissing(bool withC, string expected)
        {
            // A needs B and B needs C, while D stands alone. Without C in the catalog, B loses its
            // dependency and so A loses B, leaving only D.
            string components = Component("A", "1.0", "APAC", "<Device ComponentID='1'>" + Dependency("B", "2", "APAC", "1.0", "false") + "</Device>")
                + Component("B", "1.0", "APAC", "<Device ComponentID='2'>" + Dependency("C", "3", "APAC", "1.0", "false") + "</Device>")
                + (withC ? Component("C", "1.0", "APAC", "<Device ComponentID='3'/>") : string.Empty)
                + Component("D", "1.0", "APAC", "<Device ComponentID='4'/>");
            // No devices are written, because this test takes the list straight from the catalog
            // file rather than from GetSystemUpdates.
            DupCatalogAnalyzer analyzer = Analyzer(components, string.Empty);
            // Reloads the catalog that Analyzer just wrote and converts every component, so
            // applicability plays no part.
            List<ComponentInfo> list = CatalogInfo.LoadCatalogFile(Path.Combine(_folder, "catalog.xml"), null, ClientCatalogType.Pdk).SoftwareComponents.ToComponentInfo();

            Assert.Equal(expected, string.Join(" ", analyzer.RemoveComponentsWithMissingDependencies(list).Select(u => u.ReleaseID)));
        }

        [Fact]
        public void GetDependencyInformation_BuildsTheTreeOfPrerequisites()
        {
            // A needs B with a reboot and B needs C without one; D has no dependencies. Every
            // device runs 1.0 while the packages are 2.0, so all four apply.
            string components = Component("A", "2.0", "APAC", "<Device ComponentID='1'>" + Dependency("B", "2", "APAC", "1.0", "true") + "</Device>")
                + Component("B", "2.0", "APAC", "<Device ComponentID='2'>" + Dependency("C", "3", "APAC", "1.0", "false") + "</Device>")
                + Component("C", "2.0", "APAC", "<Device ComponentID='3'/>")
                + Component("D", "2.0", "APAC", "<Device ComponentID='4'/>");
            string devices = string.Concat(new[] { "1", "2", "3", "4" }.Select(id => Device("ComponentID='" + id + "'", "APAC", "1.0")));
            DupCatalogAnalyzer analyzer = Analyzer(components, devices);

            Dictionary<string, ComponentInfo> updates = analyzer.GetDependencyInformation(analyzer.GetSystemUpdates(null, null)).ToDictionary(u => u.ReleaseID);

            // HasDependency marks a package that needs another and IsDependency one that another
            // package needs; RequiresRebootToContinue follows the RebootFlag of the dependency
            // that points at it, true for B and false for C.
            Assert.True(updates["A"].HasDependency && !updates["A"].IsDependency);
            Assert.True(updates["B"].HasDependency && updates["B"].IsDependency && updates["B"].RequiresRebootToContinue);
            Assert.True(!updates["C"].HasDependency && updates["C"].IsDependency && !updates["C"].RequiresRebootToContinue);
            Assert.Null(updates["D"].Dependency);
            // A's tree has a single child, B, whose single child is C.
            DependencyTreeNode childOfA = updates["A"].Dependency.ChildDependencyComponents.Single();
            Assert.Equal("B", childOfA.Component.ReleaseID);
            Assert.Equal("C", childOfA.ChildDependencyComponents.Single().Component.ReleaseID);
            // C's node lists both A and B as roots, sorted before the comparison, and B alone as
            // its direct parent.
            Assert.Equal(new[] { "A", "B" }, updates["C"].Dependency.RootComponentNode.Select(n => n.Component.ReleaseID).OrderBy(id => id));
            Assert.Equal(new[] { "B" }, updates["C"].Dependency.ParentDependencyComponent.Select(n => n.Component.ReleaseID));
        }

        /// <summary>
        /// Rewrites catalog.xml and computer.xml in the test folder on every call and loads both as
        /// the Pdk catalog type.
        /// </summary>
        private DupCatalogAnalyzer Analyzer(string components, string devices, string prerequisites = "")
        {
            string catalogPath = Path.Combine(_folder, "catalog.xml");
            string computerPath = Path.Combine(_folder, "computer.xml");
            // The components are wrapped in a Manifest with a Prerequisites section, empty unless
            // a caller passes one.
            File.WriteAllText(catalogPath, "<Manifest>" + components + "<Prerequisites>" + prerequisites + "</Prerequisites></Manifest>");
            // The computer always has SystemID 0A7F and an x64 architecture; only the devices
            // change between tests.
            File.WriteAllText(computerPath, "<Computer><SystemID>0A7F</SystemID><OSArchitecture>x64</OSArchitecture><Devices>" + devices + "</Devices></Computer>");
            CatalogInfo catalog = new CatalogInfo { Manifest = CatalogInfo.LoadCatalogFile(catalogPath, null, ClientCatalogType.Pdk) };
            return new DupCatalogAnalyzer(new ScanInventory(InventoryCollector.Collect(computerPath)), catalog, ClientCatalogType.Pdk);
        }

        private static string Component(string releaseId, string version, string type, string devices)
        {
            // ReleaseID is reused as the Identifier, the display name and the .exe file name; the
            // category and the LW64 package type are the same for every component.
            return string.Format("<SoftwareComponent ReleaseID='{0}' Identifier='{0}' VendorVersion='{1}' PackageType='LW64' Path='{0}.exe'><Name><Display>{0}</Display></Name>" +
                                 "<ComponentType Value='{2}'/><Category Value='OT'/><SupportedDevices>{3}</SupportedDevices></SoftwareComponent>", releaseId, version, type, devices);
        }

        private static string Dependency(string prerequisiteId, string componentId, string type, string version, string reboot)
        {
            // RebootFlag is written as the text true or false, exactly as the caller passes it.
            return string.Format("<Dependency PrerequisiteID='{0}' ComponentID='{1}' ComponentType='{2}' Version='{3}' RebootFlag='{4}'/>", prerequisiteId, componentId, type, version, reboot);
        }

        private static string Device(string attributes, string type, string version)
        {
            // One device carrying one application with the given type and installed version; the
            // attributes are inserted as written, so the caller supplies the matching IDs.
            return string.Format("<Device {0}><Application ComponentType='{1}' Display='App' Version='{2}'/></Device>", attributes, type, version);
        }
    }
}
