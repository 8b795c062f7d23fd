using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Torritix.Obviria.Stubs;
using Torritix.RALTARIO.CLI;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// Runs /applyUpdates in the built command-line program on copies of the stand-in
    /// computer with the stand-in repository; packages are downloaded into the run's folder.
    /// </summary>
    public class ApplyCliTests : IDisposable
    {
        /// <summary>
        /// The same key encrypts the password in /generateEncryptedPassword and decrypts it in
        /// three of the four BiosPassword cases; the "Other123key" case decrypts with a different
        /// key.
        /// </summary>
        private const string Key = "Key12345abc";

        /// <summary>
        /// Every update but the Ethernet driver, whose stand-in package fails.
        /// </summary>
        private const string NoNetwork = "-updateDeviceCategory=chipset,video,others";

        /// <summary>
        /// xUnit builds a new ApplyCliTests for each test, so each test gets its own ScanCliTests
        /// and its own ComputerFile.
        /// </summary>
        private readonly ScanCliTests _cli = new ScanCliTests();
        private readonly string _catalog;

        public ApplyCliTests()
        {
            DirectoryInfo root = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the build output folder until it finds RALTARIO.slnx; if no parent holds
            // that file, root becomes null and the loop throws NullReferenceException.
            while (!File.Exists(Path.Combine(root.FullName, "RALTARIO.slnx")))
            {
                root = root.Parent;
            }
            _catalog = "-catalogLocation=" + Path.Combine(root.FullName, "stubs", "repository", "catalog.xml");
        }

        /// <summary>
        /// xUnit calls Dispose after each test; the cleanup is left to the ScanCliTests helper.
        /// </summary>
        public void Dispose()
        {
            _cli.Dispose();
        }

        [Fact]
        public void ApplyUpdates_InstallsWhatScanListedInDependencyOrder_AndTheNextScanWaitsForTheRestart()
        {
            (int code, string output) = _cli.Run("/configure", "-downloadLocation=downloads", "/scan", _catalog, NoNetwork);
            Assert.Equal(0, code);
            Assert.Equal("BIOS-0A7F-150 GFX-1F95-A02 TBT-FW-430 PWR-APP-330 UPD-APP-210", Ids(output));

            (code, output) = _cli.Run("/applyUpdates", _catalog, NoNetwork);

            // TBT 43.0 needs 42.0 first; Power Manager needs Update Helper; BitLocker keeps the BIOS back.
            Assert.Equal((int)ReturnCodes.RebootRequired, code);
            Assert.Equal("BIOS-0A7F-150:Skipped GFX-1F95-A02:Installed TBT-FW-420:RebootRequired UPD-APP-210:Installed PWR-APP-330:Installed", Results(output));
            // The summary counts TBT-FW-420's RebootRequired as installed: GFX, TBT-FW-420, Update
            // Helper and Power Manager make 4, BIOS is the 1 skipped, 5 in all.
            Assert.Contains("Apply updates completed: 4 installed, 0 failed, 1 skipped of 5 update(s).", output);
            string folder = Path.GetDirectoryName(_cli.ComputerFile);
            // The relative "downloads" set by /configure is checked in the computer file's folder.
            Assert.True(File.Exists(Path.Combine(folder, "downloads", "Torritix_Update_Helper_2.1.0.exe")));
            // The activity log is written in the settings folder.
            Assert.Equal(new[] { "Obvi 5400 System BIOS", "Obvi Graphics Driver", "Thunderbolt Controller Firmware", "Torritix Update Helper", "Torritix Power Manager" },
                         Regex.Matches(File.ReadAllText(Path.Combine(folder, "settings", "ActivityLog.xml")), "<Name>(.*?)</Name>").Select(m => m.Groups[1].Value));

            (code, output) = _cli.Run("/scan", _catalog, NoNetwork);
            // While the restart is pending, /scan refuses with RebootPendingError and lists no
            // release.
            Assert.Equal((int)ReturnCodes.RebootPendingError, code);
            Assert.Equal("", Ids(output));

            // A new LastBootTime counts as a restart; after it the BIOS is listed again, along
            // with TBT 43.0, whose prerequisite 42.0 is now installed.
            SimulatedComputer.SetValue(_cli.ComputerFile, "LastBootTime", "2025-06-03T09:00:00");
            (code, output) = _cli.Run("/scan", _catalog, NoNetwork);
            Assert.Equal(0, code);
            Assert.Equal("BIOS-0A7F-150 TBT-FW-430", Ids(output));
        }

        [Theory]
        [InlineData("-encryptedPassword", Key, ReturnCodes.RebootRequired, "BIOS-0A7F-150: Obvi 5400 System BIOS - RebootRequired")]
        [InlineData("-encryptedPasswordFile", Key, ReturnCodes.RebootRequired, "BIOS-0A7F-150: Obvi 5400 System BIOS - RebootRequired")]
        [InlineData("-encryptedPasswordFile", "Other123key", ReturnCodes.ApplyUpdatesEncryptedPasswordError, "The encrypted password could not be decrypted with the encryption key.")]
        [InlineData("-encryptedPassword", null, ReturnCodes.ParseInvalidOptionCombinationError, "Invalid combination of switches provided")]
        public void BiosPassword_ComesFromTheEncryptedForms_DecryptedWithTheKey(string form, string key, ReturnCodes expected, string message)
        {
            (int code, string output) = _cli.Run("/configure", "-downloadLocation=downloads", "/generateEncryptedPassword", "-password=Obvi-5400", "-encryptionKey=" + Key, "-outputPath=.");
            Assert.Equal(0, code);
            // -encryptedPassword takes the file's contents, while -encryptedPasswordFile takes the
            // file's name, resolved where "-outputPath=." wrote it.
            string value = form == "-encryptedPassword" ? File.ReadAllText(Path.Combine(Path.GetDirectoryName(_cli.ComputerFile), Program.ENCRYPTED_PASSWORD_FILE)) : Program.ENCRYPTED_PASSWORD_FILE;

            // With no key, the last case passes an encrypted password without -encryptionKey,
            // which the parser rejects as an invalid switch combination.
            string[] args = { "/applyUpdates", _catalog, "-updateType=bios", "-autoSuspendBitLocker=enable", form + "=" + value };
            (code, output) = _cli.Run(key == null ? args : args.Append("-encryptionKey=" + key).ToArray());

            // Only the low eight bits of both codes are compared, so for example 0x1FF and 0xFF
            // count as equal.
            Assert.Equal((int)expected & 0xFF, code & 0xFF);
            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData("disable", null, "Skipped")]
        [InlineData("enable", "disable", "Skipped")]
        [InlineData("enable", null, "RebootRequired")]
        public void BitLocker_IsSuspendedForTheBios_ByTheOptionElseTheStoredSetting(string stored, string option, string expected)
        {
            // Taken before the run so that a restart by -reboot=enable shows up as a changed boot
            // time.
            DateTime lastBoot = SimulatedComputer.Load(_cli.ComputerFile).LastBootTime;
            string[] apply = { "/applyUpdates", _catalog, "-updateType=bios", "-reboot=enable", "-outputLog=apply.log" };

            // The stored BIOS password is used when no encrypted one is given.
            (int code, string output) = _cli.Run(new[] { "/configure", "-downloadLocation=downloads", "-biosPassword=Obvi-5400", "-autoSuspendBitLocker=" + stored }
                                                 .Concat(option == null ? apply : apply.Append("-autoSuspendBitLocker=" + option)).ToArray());

            // Unlike the first test, the exit code is Normal in all three cases.
            Assert.Equal((int)ReturnCodes.Normal, code);
            Assert.Equal("BIOS-0A7F-150:" + expected, Results(output));
            // -reboot=enable restarts the computer only when the BIOS asked for it.
            Assert.Equal(expected == "RebootRequired", SimulatedComputer.Load(_cli.ComputerFile).LastBootTime != lastBoot);
            // The password goes to the BIOS package, not into the log.
            Assert.DoesNotContain("Obvi-5400", File.ReadAllText(Path.Combine(Path.GetDirectoryName(_cli.ComputerFile), "apply.log")));
        }

        /// <summary>
        /// The release IDs that /scan listed, in order.
        /// </summary>
        private static string Ids(string output)
        {
            // Multiline makes ^ match each line; "BIOS-0A7F-150: Obvi 5400 System BIOS -- …"
            // yields "BIOS-0A7F-150", and no matching lines give "".
            return string.Join(" ", Regex.Matches(output, @"^([A-Z0-9-]+): .* -- ", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
        }

        /// <summary>
        /// "ReleaseId:Status" of each update /applyUpdates handled, in order.
        /// </summary>
        private static string Results(string output)
        {
            // The greedy .* takes the last " - status -- " on a line, so "BIOS-0A7F-150: Obvi 5400
            // System BIOS - Skipped -- …" yields "BIOS-0A7F-150:Skipped".
            return string.Join(" ", Regex.Matches(output, @"^([A-Z0-9-]+): .* - (\w+) -- ", RegexOptions.Multiline).Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value));
        }
    }
}
