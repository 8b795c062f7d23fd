/*
 * Runs the built command-line program as a separate `dotnet` process and checks its exit code and
 * combined output. Each test gets its own temporary folder, holding a copy of the simulated
 * computer file and an empty settings folder. `Run` points the program at those two through
 * environment variables. `WriteSettings` fills the settings folder, and `ListedIds` reads the
 * listed release IDs back out of the output. Failures are produced before the run by changing the
 * computer copy, the settings or the catalog location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Torritix.Obviria.Stubs;
using Torritix.RALTARIO.CLI;
using Torritix.RALTARIO.CLI.Operations;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// Runs /scan in the built command-line program on the stand-in computer and catalog.
    /// </summary>
    public class ScanCliTests : IDisposable
    {
        /// <summary>
        /// The release IDs an unfiltered scan of the catalog lists, space-separated in output
        /// order, in the same form `ListedIds` returns.
        /// </summary>
        private const string All = "BIOS-0A7F-150 NET-15FB-A02 GFX-1F95-A02 TBT-FW-430 PWR-APP-330 UPD-APP-210";

        /// <summary>
        /// This test assembly's folder: tests/RALTARIO.Tests/bin/(configuration)/net10.0.
        /// </summary>
        private static readonly DirectoryInfo _output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));

        /// <summary>
        /// A fresh GUID per instance. xUnit builds one instance per test, so no two tests share
        /// settings, a computer copy or a report.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-scan-" + Guid.NewGuid().ToString("N"));
        private readonly string _root;
        private readonly string _computer;

        public ScanCliTests()
        {
            // Five parents up from `net10.0`: the configuration folder, `bin`, `RALTARIO.Tests`,
            // `tests`, and then the repository root that holds `stubs` and the program's project
            // folder.
            _root = _output.Parent.Parent.Parent.Parent.Parent.FullName;
            // The settings folder must exist before `WriteSettings` saves into it and before `Run`
            // hands it to the program.
            Directory.CreateDirectory(Path.Combine(_folder, "settings"));
            _computer = Path.Combine(_folder, "Computer.xml");
            // The tests change only this copy, for example its `SystemID`, so the file under
            // `stubs` stays the same for every test.
            File.Copy(Path.Combine(_root, "stubs", "computer", "Computer.xml"), _computer);
        }

        private string Catalog
        {
            // The catalog is read in place rather than copied, since no test changes it.
            get { return Path.Combine(_root, "stubs", "repository", "catalog.xml"); }
        }

        /// <summary>
        /// The copy of the simulated computer that the program runs on.
        /// </summary>
        internal string ComputerFile
        {
            get { return _computer; }
        }

        public void Dispose()
        {
            // The recursive delete takes the settings, the computer copy and any report folder
            // with it.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Scan_ListsTheUpdatesThatApply()
        {
            (int code, string output) = Run("/scan", "-catalogLocation=" + Catalog);

            Assert.Equal((int)ReturnCodes.Normal, code);
            // The count of 6 matches the six IDs in `All`.
            Assert.Contains("Number of applicable updates for the current system configuration: 6", output);
            // Checks one full line. It also shows the "ID: " line start that `ListedIds` depends
            // on.
            Assert.Contains("GFX-1F95-A02: Obvi Graphics Driver - Driver -- Security -- VI", output);
            Assert.Equal(All, ListedIds(output));
        }

        /// <summary>
        /// Each row gives the stored settings, the expected IDs in order, then the command-line
        /// options. The sixth row stores "no optional updates" but passes
        /// `-updateSeverity=optional` and still gets `UPD-APP-210`, so an option overrides the
        /// stored value. The first row's mixed-case values are accepted.
        /// </summary>
        [Theory]
        [InlineData("", "NET-15FB-A02 GFX-1F95-A02 TBT-FW-430", "-updateType=driver,FIRMWARE")]
        [InlineData("", "BIOS-0A7F-150 GFX-1F95-A02 TBT-FW-430", "-updateSeverity=critical")]
        [InlineData("", "BIOS-0A7F-150 NET-15FB-A02 PWR-APP-330 UPD-APP-210", "-updateDeviceCategory=network,others")]
        [InlineData("", "UPD-APP-210", "-updateType=application", "-updateSeverity=optional")]
        [InlineData("UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected=False|UpdateFilter.DeviceCategory.IsVideoSelected=False", "BIOS-0A7F-150 NET-15FB-A02 TBT-FW-430 PWR-APP-330")]
        [InlineData("UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected=False", "UPD-APP-210", "-updateSeverity=optional")]
        [InlineData("UpdateFilter.FilterApplicableMode=InventoryComponentsOnly", "BIOS-0A7F-150 NET-15FB-A02 GFX-1F95-A02 TBT-FW-430 PWR-APP-330")]
        public void Filters_NarrowTheList_OptionsBeforeStoredSettings(string settings, string expected, params string[] options)
        {
            // The stored catalog location is used when -catalogLocation is missing; of several
            // locations the first one.
            WriteSettings("Settings.xml", settings + "|General.CatalogLocation=" + Catalog + ";" + Path.Combine(_folder, "none.xml"));

            (int code, string output) = Run(new[] { "/scan" }.Concat(options).ToArray());

            // The run succeeds even with no `-catalogLocation`, which shows the stored location
            // was used.
            Assert.Equal((int)ReturnCodes.Normal, code);
            // Order matters, since `ListedIds` keeps the order of the output.
            Assert.Equal(expected, ListedIds(output));
        }

        [Fact]
        public void Report_HoldsTheListedUpdates()
        {
            // The test does not create this folder, so the program has to create it before writing
            // the report.
            string reportFolder = Path.Combine(_folder, "report");

            (int code, string output) = Run("/scan", "-catalogLocation=" + Catalog, "-report=" + reportFolder, "-updateType=bios,application");

            Assert.Equal((int)ReturnCodes.Normal, code);
            string reportFile = Path.Combine(reportFolder, ReportData.REPORT_FILE);
            // The output names the report's full path.
            Assert.Contains(reportFile, output);
            XElement[] updates = XDocument.Load(reportFile).Root.Elements("Update").ToArray();
            // The `bios,application` filter leaves three updates, and the report keeps the listed
            // order.
            Assert.Equal("BIOS-0A7F-150 PWR-APP-330 UPD-APP-210", string.Join(" ", updates.Select(u => (string)u.Attribute("ReleaseID"))));
            XElement bios = updates[0];
            // Six fields of the first update are joined with "|" so one comparison checks them
            // all.
            Assert.Equal("Obvi 5400 System BIOS|1.5.0|BIOS|Critical|BI|true",
                         string.Join("|", (string)bios.Element("Name"), (string)bios.Element("Version"), (string)bios.Element("Type").Attribute("Value"),
                                     (string)bios.Element("Criticality"), (string)bios.Element("Category").Attribute("Value"), (string)bios.Element("IsInventoryComponent")));
            // The third update, `UPD-APP-210`, is not an inventory component. This matches its
            // absence under `InventoryComponentsOnly` in the filter test.
            Assert.Equal("false", (string)updates[2].Element("IsInventoryComponent"));
        }

        /// <summary>
        /// Each row is set up by a different change before the same `/scan` run.
        /// </summary>
        [Theory]
        [InlineData("reboot", ReturnCodes.RebootPendingError, "Previous updates require a reboot to complete.")]
        [InlineData("unsupported", ReturnCodes.UnsupportedModelError, "This application does not currently support your system model.")]
        [InlineData("missing", ReturnCodes.FatalError, "Scan updates action ended due to an unknown error.")]
        [InlineData("offline", ReturnCodes.ScanDownloadError, "A problem occurred attempting to connect to your network.")]
        public void Scan_EndsWithTheMessageAndCodeOfEachFailure(string failure, ReturnCodes expected, string message)
        {
            string catalog = Catalog;
            switch (failure)
            {
                case "reboot":
                    // Records a required reboot stamped with the simulated computer's own last
                    // boot time. The test expects the program to report this as a reboot still
                    // pending.
                    WriteSettings("RALTARIOCfg.xml", "RequiredRebootPending=" + SimulatedComputer.Load(_computer).LastBootTime.ToString());
                    break;
                case "unsupported":
                    // Changes the system ID only in this test's computer copy.
                    SimulatedComputer.SetValue(_computer, "SystemID", "0C99");
                    break;
                case "missing":
                    // This file is never created, so the catalog cannot be read.
                    catalog = Path.Combine(_folder, "none.xml");
                    break;
                case "offline":
                    // Port 0 makes the system pick a free port. Stopping the listener right away
                    // leaves a URL where nothing accepts connections.
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    catalog = string.Format("http://127.0.0.1:{0}/catalog.xml", ((IPEndPoint)listener.LocalEndpoint).Port);
                    listener.Stop();
                    break;
            }

            (int code, string output) = Run("/scan", "-catalogLocation=" + catalog);

            // Exit statuses are 8 bits here, so 502 ends as 246.
            Assert.Equal((int)expected & 0xFF, code & 0xFF);
            Assert.Contains(message, output);
            // No failure may reach the summary line of a finished scan.
            Assert.DoesNotContain("Number of applicable updates", output);
        }

        /// <summary>
        /// The release IDs of the listed updates, in the listed order.
        /// </summary>
        private static string ListedIds(string output)
        {
            // With `Multiline`, `^` matches at every line start. Only lines that begin with
            // capitals, digits and hyphens followed by ": " count, so "Number of applicable
            // updates ...: 6" is skipped because of its lower-case letters and spaces.
            return string.Join(" ", Regex.Matches(output, @"^([A-Z0-9-]+): ", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
        }

        /// <summary>
        /// Writes "Name=Value|..." pairs to a settings file of the program.
        /// </summary>
        private void WriteSettings(string file, string values)
        {
            // Each pair is split at its first "=", so "A=x=y" gives Name "A" and value "x=y".
            // `RemoveEmptyEntries` drops the empty piece left by a leading "|" when the stored
            // settings are "".
            new XElement("Configuration",
                values.Split('|', StringSplitOptions.RemoveEmptyEntries)
                      .Select(pair => new XElement("Value", new XAttribute("Name", pair.Substring(0, pair.IndexOf('='))), pair.Substring(pair.IndexOf('=') + 1))))
                .Save(Path.Combine(_folder, "settings", file));
        }

        internal (int, string) Run(params string[] args)
        {
            // Runs the program's DLL through the `dotnet` host, with both streams redirected and
            // the temporary folder as working directory.
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = _folder
            };
            // Uses the configuration name of the test build, so the program built alongside it is
            // the one that runs.
            start.ArgumentList.Add(Path.Combine(_root, "Torritix.RALTARIO.CLI", "bin", _output.Parent.Name, "net10.0", "Torritix.RALTARIO.CLI.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            // These two variables send the program to this test's settings folder and computer
            // copy instead of any shared ones.
            start.Environment[Program.SETTINGS_DIR_VARIABLE] = Path.Combine(_folder, "settings");
            start.Environment[SimulatedComputer.EnvironmentVariable] = _computer;
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end before waiting, and standard error is appended
                // after standard output.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                // Gives the program 30 seconds. A hang fails the test instead of blocking the run.
                Assert.True(process.WaitForExit(30000), "The program did not end.");
                return (process.ExitCode, output);
            }
        }
    }
}
