/*
 * Runs /driverInstall against cabinet files built during the test from the stub driver library,
 * and checks the printed lines, exit codes and log file. MakeCab copies the library into the test
 * folder, replaces the model named in each file, and packs that copy with gcab. Giving MakeCab
 * another model therefore produces a library meant for a different system. The constructor puts
 * stubs/bin at the front of PATH, and Dispose restores the saved value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Torritix.RALTARIO.CLI;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// Runs /driverInstall in the built command-line program on the stand-in computer,
    /// with a cab made by gcab from stubs/driverlibrary/Obvi5400 and stubs/bin/expand.exe on PATH.
    /// </summary>
    [Collection("Engine")] // PATH is process-wide and EngineDriverLibraryTests sets it too.
    public class DriverInstallCliTests : IDisposable
    {
        /// <summary>
        /// The model named in the stub library's files; MakeCab replaces it with the requested
        /// model, so passing this value leaves the files unchanged.
        /// </summary>
        private const string Model = "Torritix Obvi 5400";

        private readonly ScanCliTests _cli = new ScanCliTests();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-driverinstall-" + Guid.NewGuid().ToString("N"));
        private readonly string _stubs;
        /// <summary>
        /// Read as the instance is built, before the constructor changes PATH, so Dispose can put
        /// the earlier value back.
        /// </summary>
        private readonly string _previousPath = Environment.GetEnvironmentVariable("PATH");

        public DriverInstallCliTests()
        {
            // The same upward search for RALTARIO.slnx used to locate the stubs folder.
            DirectoryInfo root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "RALTARIO.slnx")))
            {
                root = root.Parent;
            }
            _stubs = Path.Combine(root.FullName, "stubs");
            Directory.CreateDirectory(_folder);
            // The child process inherits PATH; the engine runs expand.exe by its bare name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(_stubs, "bin") + Path.PathSeparator + _previousPath);
        }

        public void Dispose()
        {
            // PATH is restored first, so later tests in the Engine collection see the value it had
            // before this test.
            Environment.SetEnvironmentVariable("PATH", _previousPath);
            _cli.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void DriverInstall_ExtractsValidatesAndReportsEachDriver_DPInstUnverified()
        {
            string log = Path.Combine(_folder, "driverInstall.log");

            (int code, string output) = _cli.Run("/driverInstall", "-driverLibraryLocation=" + MakeCab(Model), "-outputLog=" + log);

            // The placeholder DPInst cannot be verified, so each driver fails; the camera's device
            // is not in the computer and its driver is not offered.
            Assert.Equal((int)ReturnCodes.DriverInstallDriverFailedError & 0xFF, code & 0xFF);
            // The whole output must match line for line after trimming (which also removes
            // carriage returns), dropping empty lines and the Extracted lines that list the
            // library's files.
            Assert.Equal(new[]
                         {
                             "Extracting the driver library '" + Path.Combine(_folder, "library.cab") + "'...",
                             "Validating the driver library for this system...",
                             "Installing 2 driver(s)...",
                             "Obvi Chipset Driver: failed",
                             "Obvi Ethernet Driver: failed",
                             "Driver install completed: 0 installed, 2 failed of 2 driver(s)."
                         },
                         output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => !line.StartsWith("Extracted: ")));
            // The engine's log reaches the -outputLog file.
            Assert.Contains("Unable to verify the DPinst.exe.", File.ReadAllText(log));
        }

        /// <summary>
        /// A null model writes a file that is not a cabinet at all, so extraction fails; another
        /// model builds a proper cab for a system other than this one.
        /// </summary>
        [Theory]
        [InlineData("Torritix Obvi 7700", ReturnCodes.DriverInstallNotForThisSystemError, "The driver package is not for this system.")]
        [InlineData(null, ReturnCodes.DriverInstallExtractionError, "Unable to extract the driver library")]
        public void DriverInstall_ALibraryItCannotUse_EndsWithItsMessageAndCode(string model, ReturnCodes expected, string message)
        {
            string cab = Path.Combine(_folder, "library.cab");
            if (model == null)
            {
                // Plain text saved under the .cab name.
                File.WriteAllText(cab, "not a cabinet");
            }
            else
            {
                MakeCab(model);
            }

            (int code, string output) = _cli.Run("/driverInstall", "-driverLibraryLocation=" + cab);

            // Exit codes are compared on their low 8 bits only.
            Assert.Equal((int)expected & 0xFF, code & 0xFF);
            Assert.Contains(message, output);
            // Once the library is refused, no driver install is attempted.
            Assert.DoesNotContain("Installing", output);
        }

        /// <summary>
        /// A cab of the stub library whose manifest names the model.
        /// </summary>
        private string MakeCab(string model)
        {
            string library = Path.Combine(_stubs, "driverlibrary", "Obvi5400");
            string copy = Path.Combine(_folder, "library");
            // gcab runs inside the copy folder and is given relative names, so the cab keeps the
            // library's folder layout.
            ProcessStartInfo gcab = new ProcessStartInfo("gcab") { WorkingDirectory = copy, UseShellExecute = false };
            gcab.ArgumentList.Add("-c");
            gcab.ArgumentList.Add(Path.Combine(_folder, "library.cab"));
            // Every file, including those in subfolders, is copied and added to the gcab argument
            // list.
            foreach (string file in Directory.GetFiles(library, "*", SearchOption.AllDirectories))
            {
                string name = Path.GetRelativePath(library, file);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, name)));
                // Files are read and written as text, and only the exact Model attribute text
                // holding the default model is replaced.
                File.WriteAllText(Path.Combine(copy, name), File.ReadAllText(file).Replace("Model=\"" + Model + "\"", "Model=\"" + model + "\""));
                gcab.ArgumentList.Add(name);
            }

            using (Process process = Process.Start(gcab))
            {
                process.WaitForExit();
                // A non-zero gcab exit fails the test before the program is started.
                Assert.Equal(0, process.ExitCode);
            }
            // The same path that was passed to gcab after -c.
            return Path.Combine(_folder, "library.cab");
        }
    }
}
