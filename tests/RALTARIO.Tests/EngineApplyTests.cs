/*
 * Runs Update's apply against a per-test temporary copy of the stubs computer description, catalog
 * and package scripts, and reads back the activity log that apply and the tests write. Each
 * EngineApplyTests instance copies the stubs into a fresh temp folder. It then points the
 * simulated-computer environment variable and ServiceCfg's activity-log and installed-update
 * settings at that copy, and Dispose restores all three and deletes the folder. These settings are
 * process-wide, so the classes that change them share the Engine collection and do not run in
 * parallel with each other. The apply tests start an operation, spin until Update.GetProgress
 * reports completion, and then compare the results, versions read back from Computer.xml, and log
 * entries. EngineActivityLogTests writes log entries directly under a fixed time zone. ReadAll,
 * Names, StartServer and FindStubs are shared with the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Stubs;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// Apply through Update on a temporary copy of the stand-ins (stubs/: computer, catalog and
    /// package scripts), and the update history it leaves in the activity log.
    /// </summary>
    [Collection("Engine")]
    public class EngineApplyTests : IDisposable
    {
        /// <summary>
        /// The BIOS-update tests treat this as the correct password; any other value, such as
        /// "wrong", makes BIOS-0A7F-150 fail.
        /// </summary>
        private const string Password = "Obvi-5400";

        /// <summary>
        /// xUnit builds a new instance for each test, and the GUID gives each instance its own
        /// folder, so one test never sees another's edited catalog, scripts or log.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-apply-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these three fields hold the
        /// values from before this test overwrote them, and Dispose can put them back.
        /// </summary>
        private readonly string _previousComputer = Environment.GetEnvironmentVariable(SimulatedComputer.EnvironmentVariable);
        private readonly string _previousActivityLog = ServiceCfg.ActivityLogPathName;
        private readonly string _previousInstalls = ServiceCfg.IgnoreList.InstalledUpdateJson;
        private readonly string _computer;
        private readonly string _repository;
        private readonly string _catalog;

        public EngineApplyTests()
        {
            // FindStubs walks upward from the test binaries to the stubs folder, so the copies
            // below work from any build output folder.
            string stubs = FindStubs();
            _computer = Path.Combine(_folder, "Computer.xml");
            _repository = Path.Combine(_folder, "repository");
            _catalog = Path.Combine(_repository, "catalog.xml");
            // Creating the packages folder also creates _folder and the repository folder, which
            // the copies below need as targets.
            Directory.CreateDirectory(Path.Combine(_repository, "packages"));
            // The tests edit only these copies (package scripts, catalog hashes, Computer.xml
            // device versions), never the files under stubs.
            File.Copy(Path.Combine(stubs, "computer", "Computer.xml"), _computer);
            File.Copy(Path.Combine(stubs, "repository", "catalog.xml"), _catalog);
            foreach (string package in Directory.GetFiles(Path.Combine(stubs, "repository", "packages")))
            {
                File.Copy(package, Path.Combine(_repository, "packages", Path.GetFileName(package)));
            }
            // Installs change versions in this copy of Computer.xml, and Version reads them back
            // from it.
            Environment.SetEnvironmentVariable(SimulatedComputer.EnvironmentVariable, _computer);
            // The log lives in the temp folder, so the update history each test reads holds only
            // that test's installs.
            ServiceCfg.ActivityLogPathName = Path.Combine(_folder, "ActivityLog.xml");
            ServiceCfg.IgnoreList.InstalledUpdateJson = string.Empty;
        }

        public void Dispose()
        {
            // The settings are restored before the folder is deleted. The recursive delete also
            // removes the downloads folder and the log.
            Environment.SetEnvironmentVariable(SimulatedComputer.EnvironmentVariable, _previousComputer);
            ServiceCfg.ActivityLogPathName = _previousActivityLog;
            ServiceCfg.IgnoreList.InstalledUpdateJson = _previousInstalls;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Apply_InstallsWhatTheScanFoundInDependencyOrder_AndTheHistoryListsTheInstalls()
        {
            Update update = new Update();
            // A null selection applies everything the scan finds, and the password and
            // auto-suspend let the BIOS update run. The result lists the updates in the order they
            // were processed.
            ApplyOperationResult result = Apply(update, null, Options(Password, true));

            // TBT-FW-430 needs 42.0 first; Power Manager needs Update Helper (and its package fails without it).
            Assert.Equal("BIOS-0A7F-150:RebootRequired NET-15FB-A02:Failed GFX-1F95-A02:Installed TBT-FW-420:RebootRequired UPD-APP-210:Installed PWR-APP-330:Installed", Describe(result));
            // One RebootRequired status (the BIOS or TBT-FW-420) is enough to set the result's
            // IsRebootRequired.
            Assert.True(result.IsRebootRequired);

            // A fresh scan after the apply shows what is still applicable: the NET update that
            // failed, and TBT-FW-430, which only becomes applicable once TBT-FW-420 is in place.
            Guid scan = update.StartScan("Tests", _catalog);
            Assert.True(SpinWait.SpinUntil(() => update.GetProgress().IsCompleted, 30000));
            Assert.Equal(new[] { "NET-15FB-A02", "TBT-FW-430" }, update.GetScanResult(scan).Select(u => u.ReleaseID));

            // The history has five names for the five updates that did not fail, in install order.
            // The failed NET update has no entry, because the history lists only successful
            // installs.
            Assert.Equal(new[] { "Obvi 5400 System BIOS", "Obvi Graphics Driver", "Thunderbolt Controller Firmware", "Torritix Update Helper", "Torritix Power Manager" },
                         Names(ReadAll(update.UpdateHistoryGetStream(), 4096)));
        }

        [Theory]
        [InlineData("not selected", "PWR-APP-330:Skipped")]
        [InlineData("failing", "UPD-APP-210:Failed PWR-APP-330:Skipped")]
        [InlineData("installed", "PWR-APP-330:Installed")]
        public void Apply_InstallsAnUpdateOnlyOnceItsPrerequisiteIsInstalled(string helper, string expected)
        {
            // Three helper states for the same Power Manager selection: absent and unselected,
            // selected but failing, or already on the computer.
            if (helper == "failing")
            {
                // WritePackage also rewrites the catalog hash, so the script downloads intact and
                // fails only when it runs, with exit code 1.
                WritePackage("Torritix_Update_Helper_2.1.0.exe", "#!/bin/bash\nexit 1\n");
            }
            else if (helper == "installed")
            {
                // Adding a device entry at version 2.1.0 makes the prerequisite count as already
                // installed, so nothing needs to install it first.
                File.WriteAllText(_computer, File.ReadAllText(_computer).Replace("</Devices>",
                    "<Device ComponentID=\"55501\"><Application ComponentType=\"APAC\" Display=\"Torritix Update Helper\" Version=\"2.1.0\" PackageVersion=\"2.1.0\" /></Device></Devices>"));
            }

            // Only the "failing" case selects UPD-APP-210, so its failure appears in the result.
            // In "not selected" the prerequisite is missing and not chosen, so PWR-APP-330 is
            // Skipped rather than attempted.
            ApplyOperationResult result = Apply(new Update(), Only(helper == "failing" ? new[] { "PWR-APP-330", "UPD-APP-210" } : new[] { "PWR-APP-330" }), Options(null, false));

            Assert.Equal(expected, Describe(result));
            // The copied computer starts at 3.2.0; only when the prerequisite is present does the
            // Power Manager package run and raise it to 3.3.0.
            Assert.Equal(helper == "installed" ? "3.3.0" : "3.2.0", Version("Torritix Power Manager"));
        }

        [Fact]
        public void Apply_RecordsASuccessfulRetryOfAFailedInstall()
        {
            // The original script is kept so it can be restored, with its hash, for the retry.
            string original = File.ReadAllText(Path.Combine(_repository, "packages", "Torritix_Update_Helper_2.1.0.exe"));
            WritePackage("Torritix_Update_Helper_2.1.0.exe", "#!/bin/bash\nexit 1\n");
            Assert.Equal("UPD-APP-210:Failed", Describe(Apply(new Update(), Only("UPD-APP-210"), Options(null, false))));
            // After a failed attempt, the latest install record for the release is an unsuccessful
            // one.
            Assert.False(IgnoreList.GetLastestInstalRecord("UPD-APP-210").IsSuccessful);

            WritePackage("Torritix_Update_Helper_2.1.0.exe", original);
            // The same release is applied again with a fresh Update. The newer record replaces the
            // failure, so GetLastestInstalRecord now reports success.
            Assert.Equal("UPD-APP-210:Installed", Describe(Apply(new Update(), Only("UPD-APP-210"), Options(null, false))));
            Assert.True(IgnoreList.GetLastestInstalRecord("UPD-APP-210").IsSuccessful);
        }

        [Theory]
        [InlineData("changed", false, UpdateInstallStatus.HashMismatch)]
        [InlineData("missing", false, UpdateInstallStatus.DownloadFailed)]
        [InlineData("missing", true, UpdateInstallStatus.DownloadFailed)]
        [InlineData("intact", true, UpdateInstallStatus.Installed)]
        public void Apply_RunsOnlyAPackageThatDownloadsWithTheCatalogsHash(string package, bool overHttp, UpdateInstallStatus expected)
        {
            string path = Path.Combine(_repository, "packages", "Obvi_Graphics_31.0.15.3000.exe");
            // "changed" appends to the package without touching the catalog, so its MD5 no longer
            // matches: HashMismatch. "missing" gives DownloadFailed from both the folder and HTTP.
            if (package == "changed")
            {
                File.AppendAllText(path, "# changed\n");
            }
            else if (package == "missing")
            {
                File.Delete(path);
            }

            string prefix = null;
            // prefix is only set when the server starts; the ternary below reads it only in the
            // same case.
            HttpListener server = overHttp ? StartServer(_repository, out prefix) : null;
            try
            {
                // With overHttp, the catalog itself is fetched from the loopback server instead of
                // being read from the folder.
                ApplyOperationResult result = Apply(new Update(), Only("GFX-1F95-A02"), Options(null, false), overHttp ? prefix + "catalog.xml" : _catalog);

                Assert.Equal(expected, result.Updates.Single().Status);
                // 31.0.15.1000 is the driver version in the copied computer; only a package that
                // passed the hash check raises it.
                Assert.Equal(expected == UpdateInstallStatus.Installed ? "31.0.15.3000" : "31.0.15.1000", Version("Obvi Graphics Driver"));
                // The downloaded package remains in the downloads folder only for the Installed
                // case; after a mismatch or a failed download, no file is left under that name.
                Assert.Equal(expected == UpdateInstallStatus.Installed, File.Exists(Path.Combine(_folder, "downloads", "Obvi_Graphics_31.0.15.3000.exe")));
            }
            finally
            {
                // The server is closed on every outcome so its port and thread-pool loop do not
                // outlive the test.
                server?.Close();
            }
        }

        /// <summary>
        /// Rows traced: BitLocker on with auto-suspend suspends it and flashes; on without
        /// auto-suspend skips the update and leaves it on; off flashes with the right password and
        /// fails with a wrong one.
        /// </summary>
        [Theory]
        [InlineData("On", Password, true, UpdateInstallStatus.RebootRequired, "Suspended")]
        [InlineData("On", Password, false, UpdateInstallStatus.Skipped, "On")]
        [InlineData("Off", Password, false, UpdateInstallStatus.RebootRequired, "Off")]
        [InlineData("Off", "wrong", false, UpdateInstallStatus.Failed, "Off")]
        public void Apply_HandsTheBiosUpdateThePasswordAndSuspendsBitLockerOnlyWhenAllowed(string bitLocker, string password, bool autoSuspend, UpdateInstallStatus expected, string bitLockerAfter)
        {
            // The BitLocker state is written into the copied Computer.xml before the apply reads
            // it.
            SimulatedComputer.SetValue(_computer, "BitLocker", bitLocker);

            ApplyOperationResult result = Apply(new Update(), Only("BIOS-0A7F-150"), Options(password, autoSuspend));

            Assert.Equal(expected, result.Updates.Single().Status);
            Assert.Equal(expected == UpdateInstallStatus.RebootRequired, result.IsRebootRequired);
            // 1.4.0 is the copied computer's BIOS version; it moves to 1.5.0 only when the update
            // reaches RebootRequired.
            Assert.Equal(expected == UpdateInstallStatus.RebootRequired ? "1.5.0" : "1.4.0", Version("System BIOS"));
            Assert.Equal(bitLockerAfter, SimulatedComputer.Load(_computer).BitLocker);
        }

        /// <summary>
        /// Reads the stream in chunks of bufferSize until Read returns 0, and only then decodes the
        /// whole byte array as UTF-16. A chunk that ends in the middle of a two-byte character
        /// therefore still gives the same text. The stream is disposed afterwards.
        /// </summary>
        internal static string ReadAll(Stream stream, int bufferSize)
        {
            using (stream)
            using (MemoryStream bytes = new MemoryStream())
            {
                byte[] buffer = new byte[bufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, bufferSize)) > 0)
                {
                    bytes.Write(buffer, 0, read);
                }
                return Encoding.Unicode.GetString(bytes.ToArray());
            }
        }

        /// <summary>
        /// Each LogEntry's data/Name element text, in document order. The string cast gives null
        /// when Name is absent, but an entry without data throws.
        /// </summary>
        internal static IEnumerable<string> Names(string activityLog)
        {
            return XDocument.Parse(activityLog).Root.Elements("LogEntry").Select(entry => (string)entry.Element("data").Element("Name"));
        }

        /// <summary>
        /// Starts the apply, waits up to 60 seconds for completion, and fails the test if the
        /// operation ended with an exception before the result is fetched by its id. When catalog
        /// is null, the copied catalog is used.
        /// </summary>
        private ApplyOperationResult Apply(Update update, Predicate<ComponentInfo> selection, ApplyOptions options, string catalog = null)
        {
            Guid id = update.StartApply("Tests", catalog ?? _catalog, selection, options);
            Assert.True(SpinWait.SpinUntil(() => update.GetProgress().IsCompleted, 60000));
            Assert.Null(update.GetProgress().Exception);
            return update.GetApplyResult(id);
        }

        private ApplyOptions Options(string password, bool autoSuspendBitLocker)
        {
            // The download folder sits under the test folder, so the package-presence check reads
            // this test's downloads and Dispose removes them.
            return new ApplyOptions { DownloadFolder = Path.Combine(_folder, "downloads"), BiosPassword = password, AutoSuspendBitLocker = autoSuspendBitLocker };
        }

        private static Predicate<ComponentInfo> Only(params string[] releaseIds)
        {
            // Selects an update only if its ReleaseID is listed exactly, so Only() with no
            // arguments selects nothing.
            return update => releaseIds.Contains(update.ReleaseID);
        }

        private static string Describe(ApplyOperationResult result)
        {
            // Gives "ReleaseId:Status" pairs in result order, separated by single spaces, e.g.
            // "UPD-APP-210:Failed PWR-APP-330:Skipped".
            return string.Join(" ", result.Updates.Select(u => u.ReleaseId + ":" + u.Status));
        }

        private string Version(string display)
        {
            // Reloads Computer.xml on every call so it sees what the apply wrote. Single throws
            // unless exactly one application has this display name.
            return SimulatedComputer.Load(_computer).Devices.SelectMany(d => d.DeviceApplications).Single(a => a.Display == display).Version;
        }

        /// <summary>
        /// Replaces a package of the repository copy and its hash in the catalog.
        /// </summary>
        private void WritePackage(string file, string script)
        {
            string path = Path.Combine(_repository, "packages", file);
            // The old hash is taken before the file is overwritten, because the catalog is
            // searched for that value.
            string oldHash = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
            File.WriteAllText(path, script);
            // String.Replace is case-sensitive and ToHexString gives uppercase hex, so only
            // occurrences written that way are swapped, and all of them are.
            File.WriteAllText(_catalog, File.ReadAllText(_catalog).Replace(oldHash, Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)))));
        }

        /// <summary>
        /// Serves the folder's files on a free loopback port; 404 for anything else.
        /// </summary>
        internal static HttpListener StartServer(string folder, out string prefix)
        {
            // Binding to port 0 lets the operating system choose a free port. The probe is stopped
            // right away so HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Requests are served one at a time on a thread-pool task until the listener is
            // closed.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The URL path, stripped of its leading slash, is resolved inside the folder;
                    // for example, /packages/x.exe maps to folder/packages/x.exe.
                    string file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    // The status is set before anything is written to the body; a missing file
                    // gets 404 with an empty body.
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file))
                    {
                        byte[] content = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    // Closing the response sends it, which lets the client's download finish.
                    context.Response.Close();
                }
            });
            return listener;
        }

        internal static string FindStubs()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the binaries' folder until an ancestor contains stubs/repository, and
            // returns that ancestor's stubs folder.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "repository")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs");
        }
    }

    /// <summary>
    /// DisableParallelization makes this collection run alone, apart from every other collection,
    /// because the TZ variable and TimeZoneInfo's cache are process-wide.
    /// </summary>
    [CollectionDefinition("EngineLocalTime", DisableParallelization = true)]
    public class EngineLocalTimeCollection
    {
    }

    /// <summary>
    /// The activity-log filters through Update, with the local time zone set to UTC+9 (alone, as
    /// the zone is process-wide): entries carry local timestamps without a zone.
    /// </summary>
    [Collection("EngineLocalTime")]
    public class EngineActivityLogTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-log-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousActivityLog = ServiceCfg.ActivityLogPathName;
        /// <summary>
        /// Kept so Dispose can restore the zone, or clear TZ again when it was unset (null).
        /// </summary>
        private readonly string _previousZone = Environment.GetEnvironmentVariable("TZ");

        public EngineActivityLogTests()
        {
            Directory.CreateDirectory(_folder);
            ServiceCfg.ActivityLogPathName = Path.Combine(_folder, "ActivityLog.xml");
            // On Unix, .NET takes the local zone from TZ, and ClearCachedData makes
            // TimeZoneInfo.Local read it again. Asia/Tokyo is UTC+9 with no daylight saving, so
            // offsets stay fixed.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TZ", _previousZone);
            // The cache is cleared again so later tests read the restored zone rather than the
            // cached one.
            TimeZoneInfo.ClearCachedData();
            ServiceCfg.ActivityLogPathName = _previousActivityLog;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void History_ListsOnlySuccessfulInstalls_AndTheQueryKeepsTheTimeRange()
        {
            // Local midnight; the entries below are placed at 10:00, 12:00 and 14:00 local time.
            DateTime day = new DateTime(2025, 6, 2, 0, 0, 0, DateTimeKind.Local);
            // A: successful install by this application at Normal level, so it belongs in the
            // history.
            Entry(Update.ActivityLogApplicationName, CustomLevel.Normal, "Install", "Success", "A", day.AddHours(10));
            // B: install by this application that failed, so it is left out of the history.
            Entry(Update.ActivityLogApplicationName, CustomLevel.Normal, "Install", "Failure", "B", day.AddHours(12));
            // C: download failure at Diagnostic level.
            Entry(Update.ActivityLogApplicationName, CustomLevel.Diagnostic, "Download", "Failure", "C", day.AddHours(12));
            // D: success logged by another application, so it is absent from both queries.
            Entry("PackageManager", CustomLevel.Normal, "Install", "Success", "D", day.AddHours(12));
            // E: successful install at 14:00, outside the time range below but inside the history.
            Entry(Update.ActivityLogApplicationName, CustomLevel.Normal, "Install", "Success", "E", day.AddHours(14));
            Update update = new Update();

            // The history keeps only this application's successful installs: A and E.
            Assert.Equal(new[] { "A", "E" }, EngineApplyTests.Names(EngineApplyTests.ReadAll(update.UpdateHistoryGetStream(), 4096)));
            // 11:00 and 13:00 local at UTC+9 become 02:00 and 04:00 UTC. The query keeps the 12:00
            // entries whatever their level or status (B and C), and leaves out D from the other
            // application.
            TimeRange range = new TimeRange(day.AddHours(11).ToUniversalTime(), day.AddHours(13).ToUniversalTime());
            Assert.Equal(new[] { "B", "C" }, EngineApplyTests.Names(EngineApplyTests.ReadAll(update.ActivityLogGetStream(range), 4096)));

            // Reads of an odd byte count give the same text.
            Assert.Equal(EngineApplyTests.ReadAll(update.UpdateHistoryGetStream(), 4096), EngineApplyTests.ReadAll(update.UpdateHistoryGetStream(), 7));
        }

        [Fact]
        public void History_OfALogWithoutEntriesIsEmpty()
        {
            // The file is written as UTF-16 so its bytes match the encoding its declaration names.
            // It has a root element and no entries.
            File.WriteAllText(ServiceCfg.ActivityLogPathName, "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<LogEntries />", Encoding.Unicode);

            Assert.Empty(EngineApplyTests.Names(EngineApplyTests.ReadAll(new Update().UpdateHistoryGetStream(), 4096)));
        }

        private static void Entry(string appName, CustomLevel level, string type, string status, string name, DateTime time)
        {
            // Every entry gets the same message, component type and version; only the arguments
            // vary.
            ActivityLogWriter.Append(ServiceCfg.ActivityLogPathName, appName, "Tests", level, "message", time, type, status, name, "DRVR", "1.0");
        }
    }
}
