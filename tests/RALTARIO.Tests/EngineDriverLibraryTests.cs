/*
 * Exercises the driver-library operation and the helpers it relies on, using a cab built at test
 * time from the stubs driver library with the gcab tool. Each instance copies the stubs
 * Computer.xml into a fresh temp folder and points the simulated-computer variable at it. It also
 * puts stubs/bin first on PATH. Dispose restores both variables and deletes the folder. The
 * end-to-end test runs DriverLibraryOperation in an OperationContainer and checks its progress,
 * per-driver callback and trace output. The other tests call RemoteFile's cab extraction,
 * DriverLibraryInstaller.Validate and, by reflection, the installer's private exit-code
 * conversions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Torritix.Obviria.Stubs;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// The driver-library operation on the stand-ins (stubs/driverlibrary made into a cab with
    /// gcab, stubs/bin/expand.exe over cabextract, placeholder DPInst), and the rules it rests on:
    /// cab extraction, Validate and the decoding of DPInst's exit code.
    /// </summary>
    [Collection("Engine")]
    public class EngineDriverLibraryTests : IDisposable
    {
        /// <summary>
        /// Must equal the Model attribute in the stubs manifest, because CopyLibrary finds and
        /// rewrites it by this exact text.
        /// </summary>
        private const string Model = "Torritix Obvi 5400";

        /// <summary>
        /// Static, so the upward search for the stubs runs once per class rather than once per
        /// test.
        /// </summary>
        private static readonly string StubsFolder = EngineApplyTests.FindStubs();
        private static readonly string LibraryFolder = Path.Combine(StubsFolder, "driverlibrary", "Obvi5400");

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-drivers-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousComputer = Environment.GetEnvironmentVariable(SimulatedComputer.EnvironmentVariable);
        private readonly string _previousPath = Environment.GetEnvironmentVariable("PATH");

        public EngineDriverLibraryTests()
        {
            Directory.CreateDirectory(_folder);
            File.Copy(Path.Combine(StubsFolder, "computer", "Computer.xml"), Path.Combine(_folder, "Computer.xml"));
            // InventoryCollector and the operation read this copy, so a test can never alter the
            // stubs computer.
            Environment.SetEnvironmentVariable(SimulatedComputer.EnvironmentVariable, Path.Combine(_folder, "Computer.xml"));
            // RemoteFile runs expand.exe by its bare name, found on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StubsFolder, "bin") + Path.PathSeparator + _previousPath);
        }

        public void Dispose()
        {
            // PATH is restored first, so later tests resolve expand.exe as they did before this
            // one.
            Environment.SetEnvironmentVariable("PATH", _previousPath);
            Environment.SetEnvironmentVariable(SimulatedComputer.EnvironmentVariable, _previousComputer);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void DriverLibrary_IsExtractedValidatedAndEachDriverAttempted_DPInstUnverified()
        {
            // A fresh cab for each test, written into the test folder that Dispose deletes.
            string cab = MakeCab(LibraryFolder, "library.cab");
            List<DriverInstallResult> reported = new List<DriverInstallResult>();
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            // Trace listeners are global, so the listener is removed in finally even when an
            // assertion fails.
            Trace.Listeners.Add(listener);
            try
            {
                OperationContainer container = new OperationContainer();
                // reported.Add is the per-driver callback, so the list collects each result as the
                // operation reports it.
                Guid id = container.Start(new DriverLibraryOperation("Tests", cab, reported.Add));
                Assert.True(SpinWait.SpinUntil(() => container.IsCompleted == true, 30000));

                OperationProgress progress = container.GetProgress();
                DriverLibraryOperationResult result = (DriverLibraryOperationResult)container.GetResult(id);
                Assert.False(progress.IsFaulted);
                Assert.Equal(DriverLibraryOperation.InvocationName, progress.InvocationName);
                // Both the current and the total item count are 2, matching the two drivers
                // attempted.
                Assert.Equal(new[] { 2, 2 }, new[] { progress.CurrentItem, progress.TotalItem });
                // The camera's device is not in the computer, so only two drivers are attempted, in
                // SortOrder; each fails because the placeholder DPInst cannot be verified.
                Assert.Equal("Obvi Chipset Driver Obvi Ethernet Driver", string.Join(" ", result.Drivers.Select(d => d.DeviceName)));
                // Element-by-element comparison: the callback saw the same drivers, in the same
                // order, as the final result.
                Assert.Equal(result.Drivers, reported);
                Assert.All(result.Drivers, d => Assert.False(d.IsInstalled || d.IsRebootRequired));
                Assert.False(result.IsRebootRequired || result.IsNotForThisSystem);
                // Individual driver failures set no ErrorMessage on the overall result.
                Assert.Null(result.ErrorMessage);
                // Flushed before reading, so any buffered trace output reaches the StringWriter.
                Trace.Flush();
                Assert.Contains("Unable to verify the DPinst.exe.", log.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void ExtractAllFilesFromCab_KeepsTheCabsFolders_AndRefusesANonCab()
        {
            string cab = MakeCab(LibraryFolder, "library.cab");
            string target = Path.Combine(_folder, "all");

            // The completion callback is ignored. The check is that extraction returns true and
            // writes into a folder that does not exist yet.
            Assert.True(RemoteFile.ExtractAllFilesFromCab(cab, target, completion => { }));
            // Relative paths are compared in sorted order, so subfolders inside the cab must be
            // recreated under the target, not flattened.
            Assert.Equal(Directory.GetFiles(LibraryFolder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(LibraryFolder, f)).OrderBy(f => f),
                         Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(target, f)).OrderBy(f => f));

            File.WriteAllText(Path.Combine(_folder, "notacab.cab"), "not a cabinet");
            // Text with a .cab name is not accepted; the method returns false, with no exception.
            Assert.False(RemoteFile.ExtractAllFilesFromCab(Path.Combine(_folder, "notacab.cab"), Path.Combine(_folder, "none")));
        }

        [Theory]
        [InlineData("Manifest.xml", true)]
        [InlineData("Missing.xml", false)]
        public void ExtractSingleFileFromCab_IsTrueOnlyWhenTheFileArrives(string name, bool extracted)
        {
            string cab = MakeCab(LibraryFolder, "library.cab");
            string target = Path.Combine(_folder, "one", name);

            // The result must agree with whether the file was actually written, including for a
            // name the cab lacks.
            Assert.Equal(extracted, RemoteFile.ExtractSingleFileFromCab(cab, target));
            Assert.Equal(extracted, File.Exists(target));
            // Extracting one file leaves the cab's Drivers subfolder unpacked.
            Assert.False(Directory.Exists(Path.Combine(_folder, "one", "Drivers")));
        }

        [Theory]
        [InlineData(Model, true, "", "DRV-CHP-0A7F-A01 DRV-NET-15FB-A03")]
        [InlineData("Torritix Obvi 7700", false, "The driver package is not for this system.", null)]
        [InlineData(null, false, "Cannot read driver library manifest file.", null)]
        public void Validate_AcceptsOnlyALibraryWithDriversForThisModel(string model, bool valid, string message, string releases)
        {
            // model null deletes the manifest; any other value replaces the model name in it.
            string library = CopyLibrary(model);
            // The inventory is collected from the copied simulated computer.
            DriverLibraryInstaller installer = new DriverLibraryInstaller(library, InventoryCollector.Collect());

            // Rows traced: the matching model gives true, an empty message and two release IDs;
            // another model or a missing manifest gives false, its message and null Drivers.
            Assert.Equal(valid, installer.Validate(out string errorMessage));
            Assert.Equal(message, errorMessage);
            Assert.Equal(releases, installer.Drivers == null ? null : string.Join(" ", installer.Drivers.Select(d => d.ReleaseID)));
        }

        /// <summary>
        /// DPInst's exit code, lowest byte first: installed, copied, failed, status (0x40 restart,
        /// 0x80 failure, both: restart). InvokeDpInst decodes it with IntToByteArray; the code's
        /// own encoder GenerateExitCodeAsInt gives the same value back.
        /// </summary>
        [Theory]
        [InlineData(0x00000003, 0x00, 0, 0, 3)]
        [InlineData(0x00000102, 0x00, 0, 1, 2)]
        [InlineData(0x40000203, 0x40, 0, 2, 3)]
        [InlineData(unchecked((int)0x80010000), 0x80, 1, 0, 0)]
        [InlineData(unchecked((int)0xC0010001), 0xC0, 1, 0, 1)]
        public void DPInstExitCode_DecodesIntoCountsAndStatus(int exitCode, int status, int failed, int copied, int installed)
        {
            DriverLibraryInstaller installer = new DriverLibraryInstaller(_folder, null);
            // Row 0x40000203 traced: the bytes, lowest first, are 03, 02, 00 and 40, giving 3
            // installed, 2 copied, 0 failed and status 0x40.
            byte[] bytes = (byte[])Invoke(installer, "IntToByteArray", exitCode);

            Assert.Equal(installed, bytes[DPInstReturnCodes.DriverPkgInstalled]);
            Assert.Equal(copied, bytes[DPInstReturnCodes.DriverPkgsCopied]);
            Assert.Equal(failed, bytes[DPInstReturnCodes.DriverPkgFailed]);
            Assert.Equal(status, bytes[DPInstReturnCodes.DriverPkgFailedInstallOrRestart]);
            // The 0xC0 status is only decoded; re-encoding is checked for the other four rows.
            if ((FailedOrRestart)status != FailedOrRestart.SystemRestartRequired2)
            {
                Assert.Equal(exitCode, (int)Invoke(installer, "GenerateExitCodeAsInt", (FailedOrRestart)status, failed, copied, installed));
            }
        }

        private static object Invoke(DriverLibraryInstaller installer, string method, params object[] arguments)
        {
            // Finds the private instance method by name and calls it. Arguments and the return
            // value are boxed, so callers cast the result.
            return typeof(DriverLibraryInstaller).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, arguments);
        }

        /// <summary>
        /// A copy of the stub library whose manifest names the model; null: without a manifest.
        /// </summary>
        private string CopyLibrary(string model)
        {
            string library = Path.Combine(_folder, "library");
            // Copies the library with its subfolders, creating each folder before the copy into
            // it.
            foreach (string file in Directory.GetFiles(LibraryFolder, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(library, Path.GetRelativePath(LibraryFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string manifest = Path.Combine(library, "Manifest.xml");
            if (model == null)
            {
                File.Delete(manifest);
            }
            else
            {
                // Only the exact Model="…" attribute text is replaced, so the rest of the manifest
                // stays as in the stubs.
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Model=\"" + Model + "\"", "Model=\"" + model + "\""));
            }
            return library;
        }

        private string MakeCab(string folder, string name)
        {
            string cab = Path.Combine(_folder, name);
            // Running in the library folder and passing relative names stores the subfolder paths
            // inside the cab. UseShellExecute must be false for ArgumentList, and each list entry
            // is passed as a separate argument.
            ProcessStartInfo gcab = new ProcessStartInfo("gcab") { WorkingDirectory = folder, UseShellExecute = false };
            gcab.ArgumentList.Add("-c");
            gcab.ArgumentList.Add(cab);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                gcab.ArgumentList.Add(Path.GetRelativePath(folder, file));
            }
            using (Process process = Process.Start(gcab))
            {
                process.WaitForExit();
                // A nonzero exit fails the test before any code under test runs.
                Assert.Equal(0, process.ExitCode);
            }
            return cab;
        }
    }
}
