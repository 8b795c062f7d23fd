/*
 * Checks /configure end to end. Every test starts the program through ScanCliTests.Run and reads
 * the outcome either from the printed text or from an exported settings file. Export runs
 * /configure -exportSettings and takes the written path from the output with Quoted, and Events
 * opens the scheduler data file that /configure named and lists the events registered there. Each
 * Run is a separate process, so a later call sees earlier changes only through what the program
 * stored. The scan, import, lock and proxy tests all depend on that.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Torritix.Obviria.Scheduler;
using Torritix.RALTARIO.CLI;
using Torritix.RALTARIO.CLI.Operations;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// Runs /configure in the built command-line program, with ScanCliTests' runner (a
    /// settings folder and stand-in computer of its own).
    /// </summary>
    public class ConfigureCliTests : IDisposable
    {
        /// <summary>
        /// One runner serves every Run call within a test, so settings written by one call are read
        /// by the next.
        /// </summary>
        private readonly ScanCliTests _cli = new ScanCliTests();
        /// <summary>
        /// Holds only the files the tests write themselves, such as the exported copy and bad.xml;
        /// the program chooses where its own exports go.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-configure-" + Guid.NewGuid().ToString("N"));
        private readonly string _catalog;

        public ConfigureCliTests()
        {
            // Walks up from the test binaries until it reaches a folder holding RALTARIO.slnx; if
            // no such folder exists, Parent eventually becomes null and the loop throws.
            DirectoryInfo root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "RALTARIO.slnx")))
            {
                root = root.Parent;
            }

            // The repository catalog under stubs/repository, which gives /scan updates to find.
            _catalog = Path.Combine(root.FullName, "stubs", "repository", "catalog.xml");
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The runner is disposed before the test folder is deleted.
            _cli.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Configure_StoresTheOptionsWhereScanAndTheOtherCommandsReadThem()
        {
            (int code, string output) = Run("/configure", "-catalogLocation=" + _catalog, "-updateType=bios,driver", "-updateSeverity=critical",
                                            "-downloadLocation=downloads", "-biosPassword=Bios Pa55", "-customProxy=enable", "-proxyHost=proxy.example",
                                            "-proxyPort=3128", "-autoSuspendBitLocker=enable", "-scheduleAction=DownloadInstallAndNotify");

            Assert.Equal((int)ReturnCodes.Normal, code);
            Assert.Contains("Setting 'General.CatalogLocation' changed from '' to '" + _catalog + "'.", output);
            // The BIOS password is reported only as changed, without its old and new values, and
            // the next assertion checks that the value itself never appears in the output.
            Assert.Contains("Setting 'General.BiosPassword' changed.", output);
            Assert.DoesNotContain("Bios Pa55", output);

            (code, output) = Run("/scan");
            // A second process scans with the stored catalog and filters (bios and driver,
            // critical only), and those leave exactly the two listed updates.
            Assert.Equal((int)ReturnCodes.Normal, code);
            Assert.Contains("BIOS-0A7F-150:", output);
            Assert.Contains("GFX-1F95-A02:", output);
            Assert.Contains("Number of applicable updates for the current system configuration: 2", output);

            XElement exported = XElement.Load(Export());
            // Local function that returns the text of the single Value element with that Name;
            // Single throws if the setting is missing or repeated.
            string Stored(string name) => (string)exported.Elements("Value").Single(e => (string)e.Attribute("Name") == name);
            // The relative -downloadLocation is stored as a full path that ends in downloads.
            Assert.EndsWith(Path.DirectorySeparatorChar + "downloads", Stored("General.DownloadLocation"));
            // One joined comparison covers six settings: the exported password equals the given
            // text, enabling the custom proxy stores UseDefaultProxy as False, and host, port,
            // BitLocker suspension and schedule action keep the values given.
            Assert.Equal("Bios Pa55|False|proxy.example|3128|True|DownloadInstallAndNotify",
                         string.Join("|", Stored("General.BiosPassword"), Stored("General.CustomProxySettings.UseDefaultProxy"),
                                     Stored("General.CustomProxySettings.Server"), Stored("General.CustomProxySettings.Port"),
                                     Stored("General.AutoSuspendBitLocker"), Stored("Schedule.ScheduleAction")));
        }

        /// <summary>
        /// Each row gives the option, the description the program prints, and the expected
        /// recurrence fields, with null for fields that recurrence type leaves empty. The hour 7 in
        /// 7:05 is printed as 07. -scheduleAuto takes its interval and hour from ConfigureConsole
        /// constants, at minute 0.
        /// </summary>
        [Theory]
        [InlineData("-scheduleWeekly=sun,7:05", "weekly on Sunday at 07:05", RecurrenceType.Weekly, "Sunday", null, null, 7, 5)]
        [InlineData("-scheduleMonthly=28,00:45", "monthly on day 28 at 00:45", RecurrenceType.Monthly, null, 28, null, 0, 45)]
        [InlineData("-scheduleAuto", "every 3 days at 12:00", RecurrenceType.EveryNumberOfDays, null, null, ConfigureConsole.AUTO_DAY_INTERVAL, ConfigureConsole.AUTO_HOUR, 0)]
        public void ScheduleOptions_RegisterTheUpdateEvent_ScheduleManualRemovesIt(string option, string description, RecurrenceType type, string dayOfWeek, int? day, int? interval, int hour, int minute)
        {
            (int code, string output) = Run("/configure", option);

            Assert.Equal((int)ReturnCodes.Normal, code);
            // The path of the scheduler data file is taken from the quoted text that follows this
            // message.
            string dataFile = Quoted(output, "The update event was registered in");
            Assert.Contains(": " + description + ".", output);
            IScheduledEvent scheduled = Events(dataFile).Single();
            Assert.Equal(ConfigureConsole.UPDATE_EVENT_ID, scheduled.EventID);
            // Joining with | lets one comparison cover every field; null values join as empty
            // text, and TimeSpan(7, 5, 0) joins as 07:05:00.
            Assert.Equal(string.Join("|", type, dayOfWeek, day, interval, new TimeSpan(hour, minute, 0)),
                         string.Join("|", scheduled.RecurrenceType, scheduled.DayOfWeek, scheduled.Day, scheduled.DayInterval, scheduled.TimeOfDay));

            (code, output) = Run("/configure", "-scheduleManual");

            // A separate -scheduleManual run must remove the event from the same data file and
            // leave no event of this app there.
            Assert.Equal((int)ReturnCodes.Normal, code);
            Assert.Contains("The update event was removed from '" + dataFile + "'.", output);
            Assert.Empty(Events(dataFile));
        }

        /// <summary>
        /// Values in the wrong form: a weekly value without a time, an unknown day, hour 24, day
        /// 32, a number given as the action, and a negative reboot delay.
        /// </summary>
        [Theory]
        [InlineData("-scheduleWeekly", "-scheduleWeekly=Mon")]
        [InlineData("-scheduleWeekly", "-scheduleWeekly=Xyz,10:00")]
        [InlineData("-scheduleWeekly", "-scheduleWeekly=Mon,24:00")]
        [InlineData("-scheduleMonthly", "-scheduleMonthly=32,10:00")]
        [InlineData("-scheduleAction", "-scheduleAction=1")]
        [InlineData("-scheduledReboot", "-scheduledReboot=-5")]
        public void ScheduleValues_OfAnotherForm_EndWithTheirMessage_AndChangeNothing(string option, string value)
        {
            (int code, string output) = Run("/configure", "-userConsent=enable", value);

            Assert.Equal((int)ReturnCodes.ParseInvalidOptionDataError, code);
            Assert.Contains("The value provided for option '" + option + "' is not valid; expected ", output);
            // -userConsent=enable is valid and comes before the bad value, so the absence of
            // "changed" shows that the whole command is refused before any setting is written.
            Assert.DoesNotContain("changed", output);
        }

        [Fact]
        public void ExportedSettings_ImportBack_AfterRestoreDefaults()
        {
            // Sets several values that differ from the defaults, including a monthly schedule on
            // day 15 at 08:30.
            Run("/configure", "-updateSeverity=critical", "-proxyHost=proxy.example", "-proxyPort=3128", "-scheduleMonthly=15,08:30");
            string exported = Path.Combine(_folder, "exported.xml");
            // A copy is kept because every Export call passes the same -exportSettings value.
            File.Copy(Export(), exported);
            string first = File.ReadAllText(exported);
            Assert.Equal((int)ReturnCodes.Normal, Run("/configure", "-restoreDefaults").Item1);
            string defaults = File.ReadAllText(Export());
            string bad = Path.Combine(_folder, "bad.xml");
            // Turns the day-of-month value 15 into text that is not a number, so the import fails
            // on Schedule.DayOfMonth.
            File.WriteAllText(bad, first.Replace(">15<", ">day 15<"));

            (int code, string output) = Run("/configure", "-importSettings=" + bad);
            Assert.Equal((int)ReturnCodes.ParseInvalidOptionDataError, code);
            Assert.Contains("is not a valid settings file (setting 'Schedule.DayOfMonth')", output);
            // The refused import must leave the settings exactly at their defaults, as a fresh
            // export shows.
            Assert.Equal(defaults, File.ReadAllText(Export()));

            (code, output) = Run("/configure", "-importSettings=" + exported);

            // A valid import reports each change and registers the monthly schedule again, and a
            // new export must match the first one character for character.
            Assert.Equal((int)ReturnCodes.Normal, code);
            Assert.Contains("Setting 'General.CustomProxySettings.Port' changed from '-1' to '3128'.", output);
            Assert.Contains("monthly on day 15 at 08:30", output);
            Assert.Equal(first, File.ReadAllText(Export()));
        }

        [Fact]
        public void LockedSettings_RefuseChanges_UntilUnlocked()
        {
            Assert.Equal((int)ReturnCodes.Normal, Run("/configure", "-lockSettings=enable").Item1);

            // Three kinds of change are each refused while the settings are locked: one setting,
            // restoring the defaults, and importing (here the current export).
            foreach (string option in new[] { "-userConsent=enable", "-restoreDefaults", "-importSettings=" + Export() })
            {
                (int code, string output) = Run("/configure", option);
                // Both sides are masked to their low 8 bits, because on Unix-like systems a
                // process exit status keeps only those bits.
                Assert.Equal((int)ReturnCodes.ConfigureSettingsLockedError & 0xFF, code & 0xFF);
                Assert.Contains("The settings are locked; unlock them with '-lockSettings=disable' first.", output);
            }

            // Consent still has its default value False, which shows that the refused commands
            // wrote nothing; exporting still works while the settings are locked.
            Assert.Contains("<Value Name=\"General.IsUserConsentGiven\">False</Value>", File.ReadAllText(Export()));
            Assert.Equal((int)ReturnCodes.Normal, Run("/configure", "-lockSettings=disable").Item1);
            // After unlocking, the same change that was refused now goes through.
            Assert.Contains("Setting 'General.IsUserConsentGiven' changed from 'False' to 'True'.", Run("/configure", "-userConsent=enable").Item2);
        }

        [Fact]
        public void RestoreDefaults_PutsEverySettingBack_AndRegistersTheAutoSchedule()
        {
            // Taken before anything changes, so this export is the default state to compare
            // against.
            string defaults = File.ReadAllText(Export());
            Run("/configure", "-catalogLocation=" + _catalog, "-updateDeviceCategory=video", "-proxyUserName=bob", "-scheduleWeekly=Fri,18:00");

            (int code, string output) = Run("/configure", "-restoreDefaults");

            Assert.Equal((int)ReturnCodes.Normal, code);
            // The message shows that the schedule was Weekly before the restore; restoring puts
            // Auto back and registers an event that repeats every N days.
            Assert.Contains("Setting 'Schedule.ScheduleMode' changed from 'Weekly' to 'Auto'.", output);
            Assert.Equal(RecurrenceType.EveryNumberOfDays, Events(Quoted(output, "The update event was registered in")).Single().RecurrenceType);
            Assert.Equal(defaults, File.ReadAllText(Export()));
        }

        [Fact]
        public void GivenProxyPort_IsCheckedWithTheStoredHost()
        {
            // One run stores a host that carries its own port, 8080.
            Assert.Equal((int)ReturnCodes.Normal, Run("/configure", "-customProxy=enable", "-proxyHost=proxy.example:8080").Item1);

            (int code, string output) = Run("/configure", "-proxyPort=3128");

            // A later run that gives only -proxyPort is checked against the port in the stored
            // host; this message spells the option in lower case.
            Assert.Equal((int)ReturnCodes.ParseInvalidOptionDataError, code);
            Assert.Contains("The specified value (3128) for option '-proxyport' conflicts with the configured value (proxy.example:8080)", output);
            // The matching port is accepted, and Port moves from its default of -1 to 8080.
            Assert.Contains("Setting 'General.CustomProxySettings.Port' changed from '-1' to '8080'.", Run("/configure", "-proxyPort=8080").Item2);
        }

        private (int, string) Run(params string[] args)
        {
            return _cli.Run(args);
        }

        /// <summary>
        /// Exports the settings and returns the file the program names.
        /// </summary>
        private string Export()
        {
            (int code, string output) = Run("/configure", "-exportSettings=export");
            // A failed export fails the test at this point, so callers always get a path from a
            // successful export.
            Assert.Equal((int)ReturnCodes.Normal, code);
            return Quoted(output, "The settings were exported to");
        }

        /// <summary>
        /// The quoted path that follows the text in the output.
        /// </summary>
        private static string Quoted(string output, string text)
        {
            // Captures the run of non-quote characters between single quotes that follows the text
            // and one space.
            Match match = Regex.Match(output, Regex.Escape(text) + " '([^']+)'");
            // On failure, xUnit shows the full output as the message.
            Assert.True(match.Success, output);
            return match.Groups[1].Value;
        }

        private static IScheduledEvent[] Events(string dataFile)
        {
            // ToArray reads the events while the scheduler is still open; it is disposed when the
            // using block ends.
            using (IScheduler scheduler = Scheduler.GetScheduler(dataFile))
            {
                // Only the events of this app ID are counted.
                return scheduler.GetEvents(ConfigureConsole.SCHEDULER_APP_ID).ToArray();
            }
        }
    }
}
