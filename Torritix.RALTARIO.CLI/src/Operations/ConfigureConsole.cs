/*
 * Carries out /configure in one of three ways: export every setting to a file, import settings
 * from one, or store the individual options given. Run puts Configure's result in
 * Program.ReturnCode and turns any unexpected exception into FatalError. Configure takes a
 * snapshot of every setting's text before changing anything, so PrintChanges can report the
 * differences and Import can roll back. After an import, a restore of defaults or a schedule
 * option, it registers or removes the update event in the scheduler's data file. All settings go
 * through the static Settings tree and ConfigManager, so the order of steps in Store decides which
 * option wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Storage;
using Torritix.Obviria.Scheduler;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;
using Torritix.RALTARIO.CLI.Log;

namespace Torritix.RALTARIO.CLI.Operations
{
    /// <summary>
    /// Runs /configure: stores each option in the user settings (Settings), or exports, imports,
    /// locks or restores them, and keeps the update event of the scheduler's data file in line
    /// with the schedule settings. Prints each setting it changed. The parser (Arguments) has
    /// already checked the options, their combinations and the proxy; the schedule values are
    /// checked here, all before anything is changed.
    /// </summary>
    public class ConfigureConsole : IConsoleProcess
    {
        #region Constants

        /// <summary>
        /// The file that -exportSettings writes into its folder.
        /// </summary>
        public const string EXPORT_FILE = "RALTARIOSettings.xml";

        /// <summary>
        /// The scheduler's data file in the settings folder.
        /// </summary>
        public const string SCHEDULER_FILE = "Scheduler.xml";

        /// <summary>
        /// The application and event ID of the update event in the scheduler's data file.
        /// </summary>
        public const string SCHEDULER_APP_ID = "Torritix.RALTARIO";
        /// <summary>
        /// SCHEDULER_APP_ID and UPDATE_EVENT_ID together identify the event, both to register it
        /// and to find and remove it for a Manual schedule.
        /// </summary>
        public const int UPDATE_EVENT_ID = 1;

        /// <summary>
        /// -scheduleAuto: the update event comes due every AUTO_DAY_INTERVAL days at AUTO_HOUR
        /// o'clock.
        /// </summary>
        public const int AUTO_DAY_INTERVAL = 3;
        public const int AUTO_HOUR = 12;

        private const string MSG_APP_ERROR = "Configure action ended due to an unknown error.";

        #endregion

        #region Private Fields

        /// <summary>
        /// The option values and the options as typed, by option name in lower case.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _typedOptions = new Dictionary<string, string>();

        private readonly string _settingsFolder;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureConsole"/> class.
        /// </summary>
        /// <param name="command">The /configure command with its options.</param>
        /// <param name="settingsFolder">The folder of the settings files and the scheduler's data file.</param>
        public ConfigureConsole(CommandInfo command, string settingsFolder)
        {
            foreach (KeyValuePair<string, string> pair in command.CommandOption)
            {
                // The key is the option name without its first character, in lower case, so
                // "-catalogLocation" becomes "cataloglocation"; the typed form is kept for
                // messages.
                string name = pair.Key.Substring(1).ToLowerInvariant();
                // When an option is given twice, only its first value is kept.
                if (!_values.ContainsKey(name))
                {
                    _values.Add(name, pair.Value);
                    _typedOptions.Add(name, pair.Key);
                }
            }

            _settingsFolder = settingsFolder;
        }

        public bool IsRunning
        {
            get;
            private set;
        }

        public void Run()
        {
            // IsRunning is true only while Run executes; the finally block clears it after errors
            // too.
            IsRunning = true;
            try
            {
                // The outcome reaches the caller only through Program.ReturnCode; an exception is
                // logged at debug level and becomes FatalError.
                Program.ReturnCode = Configure();
            }
            catch (Exception ex)
            {
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo(MSG_APP_ERROR, true, true);
                Program.ReturnCode = ReturnCodes.FatalError;
            }
            finally
            {
                IsRunning = false;
            }
        }

        #region Private Methods

        private ReturnCodes Configure()
        {
            // Export only reads settings, so it runs before the lock check and ignores every other
            // option.
            if (_values.ContainsKey(Arguments.OPTION_EXPORT))
            {
                return Export(_values[Arguments.OPTION_EXPORT]);
            }

            // While the settings are locked, a command proceeds only if it includes the lock
            // option, which Store then saves like the others, so "-lockSettings=disable" unlocks.
            if (Settings.General.IsSettingsLocked && !_values.ContainsKey(Arguments.OPTION_LOCK))
            {
                CliLog.LogInfo("The settings are locked; unlock them with '-lockSettings=disable' first.", true, true);
                return ReturnCodes.ConfigureSettingsLockedError;
            }

            // This snapshot of every setting's text is what PrintChanges compares against and what
            // Import restores from.
            Dictionary<string, string> before = ReadSettings();
            ReturnCodes result = _values.ContainsKey(Arguments.OPTION_IMPORT)
                ? Import(_values[Arguments.OPTION_IMPORT], before)
                : Store();
            // After a validation error, nothing has been stored, because Store checks the schedule
            // values before its first write; a failed import has already restored the snapshot.
            if (result != ReturnCodes.Normal)
            {
                return result;
            }

            PrintChanges(before);
            // Only options that can change the schedule mode touch the scheduler's data file;
            // -scheduleAction or -scheduledReboot alone do not.
            if (new[] { Arguments.OPTION_IMPORT, Arguments.OPTION_RESTOREDEFAULTS, Arguments.OPTION_SCHEDULE_AUTO, Arguments.OPTION_SCHEDULE_MANUAL, Arguments.OPTION_SCHEDULE_WEEKLY, Arguments.OPTION_SCHEDULE_MONTHLY }.Any(_values.ContainsKey))
            {
                return UpdateScheduledEvent();
            }

            return ReturnCodes.Normal;
        }

        /// <summary>
        /// Stores each option given (after -restoreDefaults, when given).
        /// </summary>
        private ReturnCodes Store()
        {
            // All schedule values are parsed and checked first, so an invalid one returns before
            // any setting changes, including a restore of defaults.
            DayOfWeek dayOfWeek = DayOfWeek.Monday;
            int dayOfMonth = 0;
            TimeSpan time = TimeSpan.Zero;
            string action = null;
            int rebootMinutes = 0;
            if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_WEEKLY) && !TryParseWeekly(_values[Arguments.OPTION_SCHEDULE_WEEKLY], out dayOfWeek, out time))
            {
                return InvalidValue(Arguments.OPTION_SCHEDULE_WEEKLY, "<day>,<hh:mm>, such as Mon,23:45");
            }

            if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_MONTHLY) && !TryParseMonthly(_values[Arguments.OPTION_SCHEDULE_MONTHLY], out dayOfMonth, out time))
            {
                return InvalidValue(Arguments.OPTION_SCHEDULE_MONTHLY, "<day 1-31>,<hh:mm>, such as 28,00:45");
            }

            if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_ACTION))
            {
                // The action name is matched without case, and the enum's own spelling is kept for
                // Enum.Parse below.
                action = Enum.GetNames(typeof(ScheduleActions)).FirstOrDefault(name => name.Equals(_values[Arguments.OPTION_SCHEDULE_ACTION].Trim(), StringComparison.OrdinalIgnoreCase));
                if (action == null)
                {
                    return InvalidValue(Arguments.OPTION_SCHEDULE_ACTION, string.Join(", ", Enum.GetNames(typeof(ScheduleActions))));
                }
            }

            // NumberStyles.None accepts digits only, so a sign or separator is rejected;
            // surrounding spaces are trimmed first.
            if (_values.ContainsKey(Arguments.OPTION_SCHEDULED_REBOOT) &&
                !int.TryParse(_values[Arguments.OPTION_SCHEDULED_REBOOT].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out rebootMinutes))
            {
                return InvalidValue(Arguments.OPTION_SCHEDULED_REBOOT, "the minutes to wait before restarting, 0 for no restart");
            }

            // Defaults are restored before the options are applied, so options given together with
            // -restoreDefaults override the defaults.
            if (_values.ContainsKey(Arguments.OPTION_RESTOREDEFAULTS))
            {
                foreach (IConfigValue value in ConfigManager.GetValues(typeof(Settings)))
                {
                    value.RestoreDefault();
                }
            }

            // Locations become full paths; the BIOS password and the proxy texts are stored
            // exactly as given.
            SetText(Arguments.OPTION_CATLOC, Settings.General.CatalogLocation, true);
            SetText(Arguments.OPTION_DOWNLOADLOC, Settings.General.DownloadLocation, true);
            SetText(Arguments.OPTION_DVRLIBLOC, Settings.General.DriverLibraryLocation, true);
            SetText(Arguments.OPTION_BIOSPSWD, Settings.General.BiosPassword, false);
            SetFlag(Arguments.OPTION_ADR, Settings.General.IsAdvancedDriverRestoreEnabled);
            SetFlag(Arguments.OPTION_TELEMETRYCONSENT, Settings.General.IsUserConsentGiven);
            SetFlag(Arguments.OPTION_AUTOSUSPENDBITLOCKER, Settings.General.AutoSuspendBitLocker);
            // The lock flag is stored alongside the other options of the same command, so they are
            // applied in the same run that locks.
            SetFlag(Arguments.OPTION_LOCK, Settings.General.IsSettingsLocked);

            // The settings must follow the order of UpdateTypeValues, because SetSelection pairs
            // the two by index.
            SetSelection(Arguments.OPTION_UPDATE_TYPE, UpdateConfigureSettings.UpdateTypeValues,
                         Settings.UpdateFilter.UpdateType.IsBiosSelected, Settings.UpdateFilter.UpdateType.IsFirmwareSelected,
                         Settings.UpdateFilter.UpdateType.IsDriverSelected, Settings.UpdateFilter.UpdateType.IsApplicationSelected,
                         Settings.UpdateFilter.UpdateType.IsUtilitySelected, Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected);
            SetSelection(Arguments.OPTION_UPDATE_SEVERITY, UpdateConfigureSettings.UpdateSeverityValues,
                         Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected, Settings.UpdateFilter.RecommendedLevel.IsRecommendedUpdatesSelected,
                         Settings.UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected);
            SetSelection(Arguments.OPTION_UPDATE_DEVICE_CATEGORY, UpdateConfigureSettings.UpdateDeviceCategoryValues,
                         Settings.UpdateFilter.DeviceCategory.IsAudioSelected, Settings.UpdateFilter.DeviceCategory.IsChipsetSelected,
                         Settings.UpdateFilter.DeviceCategory.IsInputSelected, Settings.UpdateFilter.DeviceCategory.IsNetworkSelected,
                         Settings.UpdateFilter.DeviceCategory.IsStorageSelected, Settings.UpdateFilter.DeviceCategory.IsVideoSelected,
                         Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected);

            // -customProxy=enable uses the custom proxy instead of the default one.
            if (_values.ContainsKey(Arguments.OPTION_CUSTOMPROXY))
            {
                // Any value other than Arguments.ENABLE, compared without case, switches back to
                // the default proxy.
                Settings.General.CustomProxySettings.UseDefaultProxy.Value = !IsEnable(Arguments.OPTION_CUSTOMPROXY);
            }

            SetText(Arguments.OPTION_PROXYHOST, Settings.General.CustomProxySettings.Server, false);
            if (_values.ContainsKey(Arguments.OPTION_PROXYPORT))
            {
                // An empty port clears the stored one.
                string port = _values[Arguments.OPTION_PROXYPORT];
                // A non-empty value that is not an integer throws from int.Parse, and Run reports
                // it as FatalError.
                Settings.General.CustomProxySettings.Port.Value = string.IsNullOrEmpty(port) ? -1 : int.Parse(port, CultureInfo.InvariantCulture);
            }

            SetFlag(Arguments.OPTION_PROXYAUTHENTICATION, Settings.General.CustomProxySettings.UseAuthentication);
            SetText(Arguments.OPTION_PROXYUSERNAME, Settings.General.CustomProxySettings.ProxyAuthentication.UserName, false);
            SetText(Arguments.OPTION_PROXYPASSWORD, Settings.General.CustomProxySettings.ProxyAuthentication.Password, false);

            // Only one schedule mode is stored, checked in the order auto, manual, weekly,
            // monthly; auto and manual leave the stored day and time unchanged.
            if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_AUTO))
            {
                Settings.Schedule.ScheduleMode.Value = ScheduleModes.Auto;
            }
            else if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_MANUAL))
            {
                Settings.Schedule.ScheduleMode.Value = ScheduleModes.Manual;
            }
            else if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_WEEKLY))
            {
                Settings.Schedule.ScheduleMode.Value = ScheduleModes.Weekly;
                // Weekly leaves DayOfMonth unchanged, and monthly leaves DayOfWeek unchanged.
                Settings.Schedule.DayOfWeek.Value = dayOfWeek;
                Settings.Schedule.TimeOfDay.Value = time;
            }
            else if (_values.ContainsKey(Arguments.OPTION_SCHEDULE_MONTHLY))
            {
                Settings.Schedule.ScheduleMode.Value = ScheduleModes.Monthly;
                Settings.Schedule.DayOfMonth.Value = dayOfMonth;
                Settings.Schedule.TimeOfDay.Value = time;
            }

            if (action != null)
            {
                Settings.Schedule.ScheduleAction.Value = (ScheduleActions)Enum.Parse(typeof(ScheduleActions), action);
            }

            if (_values.ContainsKey(Arguments.OPTION_SCHEDULED_REBOOT))
            {
                Settings.Schedule.ScheduledRebootMinutes.Value = rebootMinutes;
            }

            return ReturnCodes.Normal;
        }

        /// <summary>
        /// Writes every setting into EXPORT_FILE in the folder.
        /// </summary>
        private static ReturnCodes Export(string folder)
        {
            // The option names a folder: "-exportSettings=C:\Temp" writes
            // C:\Temp\RALTARIOSettings.xml, and a relative folder is taken from the current
            // folder.
            string filePath = Path.Combine(Path.GetFullPath(folder), EXPORT_FILE);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // An earlier export is deleted first, because XmlFileStorage.Write keeps the
                // elements already in a file.
                File.Delete(filePath);
                // Each Write loads and saves the whole file, so the export rewrites the file once
                // per setting.
                XmlFileStorage storage = new XmlFileStorage(filePath);
                foreach (IConfigValue value in ConfigManager.GetValues(typeof(Settings)))
                {
                    storage.Write(value.Name, value.Text);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only file-system errors are reported here; any other exception reaches Run's
                // handler as FatalError.
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo(string.Format("Unable to export the settings to '{0}'.", filePath), true, true);
                return ReturnCodes.FatalError;
            }

            CliLog.LogInfo(string.Format("The settings were exported to '{0}'.", filePath), true, true);
            return ReturnCodes.Normal;
        }

        /// <summary>
        /// Stores each setting that the file (as Export writes it) holds; a value that is not
        /// valid puts every setting back as it was.
        /// </summary>
        private ReturnCodes Import(string file, Dictionary<string, string> before)
        {
            // Unlike Export, the option names the file itself; a relative path is taken from the
            // current folder.
            string filePath = Path.GetFullPath(file);
            if (!File.Exists(filePath))
            {
                CliLog.LogInfo(string.Format("The file provided for option '{0}' does not exist.", _typedOptions[Arguments.OPTION_IMPORT]), true, true);
                return ReturnCodes.ParseInvalidOptionDataError;
            }

            XmlFileStorage storage = new XmlFileStorage(filePath);
            IConfigValue current = null;
            try
            {
                // Only settings named in the file are imported, and settings it omits keep their
                // values; a file naming none of them counts as invalid. A file that is not XML
                // fails on the first Read, while current is still null.
                List<IConfigValue> values = ConfigManager.GetValues(typeof(Settings)).Where(value => storage.Read(value.Name) != null).ToList();
                if (values.Count == 0)
                {
                    throw new FormatException("No setting was found in " + filePath);
                }

                foreach (IConfigValue value in values)
                {
                    current = value;
                    // current tracks the setting being written, so the message can name it if
                    // setting its text throws.
                    value.Text = storage.Read(value.Name);
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is ArgumentException || ex is NotSupportedException)
            {
                CliLog.LogDebug(ex.Message, ex);
                // The rollback writes every setting's text from the snapshot, including settings
                // the import had not reached.
                foreach (IConfigValue value in ConfigManager.GetValues(typeof(Settings)))
                {
                    value.Text = before[value.Name];
                }

                CliLog.LogInfo(string.Format("The file provided for option '{0}' is not a valid settings file{1}.",
                                             _typedOptions[Arguments.OPTION_IMPORT],
                                             current == null ? string.Empty : string.Format(" (setting '{0}')", current.Name)), true, true);
                return ReturnCodes.ParseInvalidOptionDataError;
            }

            CliLog.LogInfo(string.Format("The settings were imported from '{0}'.", filePath), true, true);
            return ReturnCodes.Normal;
        }

        /// <summary>
        /// Registers the update event in the scheduler's data file as Settings.Schedule says, or
        /// removes it for a Manual schedule.
        /// </summary>
        private ReturnCodes UpdateScheduledEvent()
        {
            // The data file lives in the settings folder, which is created if it is missing.
            string dataFile = Path.Combine(Path.GetFullPath(_settingsFolder), SCHEDULER_FILE);
            Directory.CreateDirectory(Path.GetDirectoryName(dataFile));
            using (IScheduler scheduler = Scheduler.GetScheduler(dataFile))
            {
                IScheduledEvent scheduledEvent;
                string description;
                // Uses the mode just stored, so after an import or a restore of defaults the event
                // follows the imported or default mode.
                switch (Settings.Schedule.ScheduleMode.Value)
                {
                    case ScheduleModes.Manual:
                        // Manual removes the event only if it is registered; with none registered,
                        // nothing is printed and the result is Normal.
                        if (scheduler.GetEvents(SCHEDULER_APP_ID).Any(e => e.EventID == UPDATE_EVENT_ID))
                        {
                            if (!scheduler.DeregisterEvent(SCHEDULER_APP_ID, UPDATE_EVENT_ID))
                            {
                                CliLog.LogInfo(string.Format("Unable to remove the update event from '{0}'.", dataFile), true, true);
                                return ReturnCodes.FatalError;
                            }

                            CliLog.LogInfo(string.Format("The update event was removed from '{0}'.", dataFile), true, true);
                        }

                        return ReturnCodes.Normal;
                    case ScheduleModes.Weekly:
                        // Weekly and monthly pass the setting objects themselves, while the
                        // message reads their values; auto and any other mode register the fixed
                        // interval.
                        scheduledEvent = scheduler.RegisterWeeklyEvent(SCHEDULER_APP_ID, UPDATE_EVENT_ID, Settings.Schedule.DayOfWeek, Settings.Schedule.TimeOfDay);
                        // hh\:mm prints two-digit hours and minutes, such as 07:05.
                        description = string.Format("weekly on {0} at {1:hh\\:mm}", Settings.Schedule.DayOfWeek.Value, Settings.Schedule.TimeOfDay.Value);
                        break;
                    case ScheduleModes.Monthly:
                        scheduledEvent = scheduler.RegisterMonthlyEvent(SCHEDULER_APP_ID, UPDATE_EVENT_ID, Settings.Schedule.DayOfMonth, Settings.Schedule.TimeOfDay);
                        description = string.Format("monthly on day {0} at {1:hh\\:mm}", Settings.Schedule.DayOfMonth.Value, Settings.Schedule.TimeOfDay.Value);
                        break;
                    default:
                        scheduledEvent = scheduler.RegisterEveryNumberOfDaysEvent(SCHEDULER_APP_ID, UPDATE_EVENT_ID, AUTO_DAY_INTERVAL, new TimeSpan(AUTO_HOUR, 0, 0));
                        description = string.Format("every {0} days at {1}:00", AUTO_DAY_INTERVAL, AUTO_HOUR);
                        break;
                }

                // A null event means the registration was refused; FatalError is returned even
                // though the settings are already stored.
                if (scheduledEvent == null)
                {
                    CliLog.LogInfo(string.Format("Unable to register the update event in '{0}'.", dataFile), true, true);
                    return ReturnCodes.FatalError;
                }

                CliLog.LogInfo(string.Format("The update event was registered in '{0}': {1}.", dataFile, description), true, true);
                return ReturnCodes.Normal;
            }
        }

        /// <summary>
        /// The stored text of every setting, by name.
        /// </summary>
        private static Dictionary<string, string> ReadSettings()
        {
            // Texts rather than typed values are kept, so any later comparison is a plain string
            // comparison.
            return ConfigManager.GetValues(typeof(Settings)).ToDictionary(value => value.Name, value => value.Text);
        }

        /// <summary>
        /// Prints each setting whose stored text differs from before; passwords are not shown.
        /// </summary>
        private static void PrintChanges(Dictionary<string, string> before)
        {
            int changes = 0;
            // before was built from the same list of settings, so every name is present, and a
            // setting counts as changed only when its text differs.
            foreach (KeyValuePair<string, string> setting in ReadSettings().Where(setting => setting.Value != before[setting.Key]))
            {
                changes++;
                // Any setting whose name contains "Password" (case-sensitive) is reported without
                // its values.
                CliLog.LogInfo(setting.Key.Contains("Password")
                    ? string.Format("Setting '{0}' changed.", setting.Key)
                    : string.Format("Setting '{0}' changed from '{1}' to '{2}'.", setting.Key, before[setting.Key], setting.Value), true, true);
            }

            if (changes == 0)
            {
                CliLog.LogInfo("No setting was changed.", true, true);
            }
        }

        private ReturnCodes InvalidValue(string option, string expected)
        {
            // InvalidValue is called only for options present in _values, so the typed form always
            // exists and the message shows the option as the user wrote it.
            CliLog.LogInfo(string.Format("The value provided for option '{0}' is not valid; expected {1}.", _typedOptions[option], expected), true, true);
            return ReturnCodes.ParseInvalidOptionDataError;
        }

        private bool IsEnable(string option)
        {
            // Only Arguments.ENABLE, compared without case, counts as enabling; every other value
            // disables.
            return Arguments.ENABLE.Equals(_values[option], StringComparison.OrdinalIgnoreCase);
        }

        private void SetFlag(string option, ConfigValue<bool> setting)
        {
            if (_values.ContainsKey(option))
            {
                setting.Value = IsEnable(option);
            }
        }

        /// <summary>
        /// Stores the option's value; with fullPaths, each ';'-separated location that is relative
        /// is made full, so that later commands find it from any folder.
        /// </summary>
        private void SetText(string option, ConfigValue<string> setting, bool fullPaths)
        {
            if (_values.ContainsKey(option))
            {
                Uri uri;
                // Example with fullPaths, run from C:\Work: "cats\a.xml; D:\lib" becomes
                // "C:\Work\cats\a.xml;D:\lib". Each part is trimmed, and full paths and absolute
                // URIs are kept as they are.
                setting.Value = !fullPaths
                    ? _values[option]
                    : string.Join(";", _values[option].Split(';').Select(location => location.Trim()).Select(
                        location => Path.IsPathFullyQualified(location) || Uri.TryCreate(location, UriKind.Absolute, out uri) ? location : Path.GetFullPath(location)));
            }
        }

        /// <summary>
        /// Selects the filter settings, in the order of the accepted values, that the option's
        /// comma-separated list names, and clears the others.
        /// </summary>
        private void SetSelection(string option, string[] accepted, params ConfigValue<bool>[] settings)
        {
            if (_values.ContainsKey(option))
            {
                // Items are trimmed and compared without case, and names not in accepted are
                // ignored. With accepted values A, B, C, the list "c, a" selects the first and
                // third settings and clears the second.
                string[] selected = _values[option].Split(',').Select(item => item.Trim()).ToArray();
                for (int i = 0; i < accepted.Length; i++)
                {
                    // settings must be at least as long as accepted; any extra settings are left
                    // untouched.
                    settings[i].Value = selected.Contains(accepted[i], StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// &lt;day&gt;,&lt;hh:mm&gt;: the day's name or its first three letters, any case.
        /// </summary>
        private static bool TryParseWeekly(string value, out DayOfWeek dayOfWeek, out TimeSpan time)
        {
            string day;
            dayOfWeek = DayOfWeek.Monday;
            if (!TryParseDayAndTime(value, out day, out time))
            {
                return false;
            }

            // Matches the full day name or its first three letters, so "tue" and "Tuesday" give
            // Tuesday while "tues" fails.
            DayOfWeek[] days = ((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek))).Where(
                d => d.ToString().Equals(day, StringComparison.OrdinalIgnoreCase) || d.ToString().Substring(0, 3).Equals(day, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (days.Length == 0)
            {
                return false;
            }

            // The English three-letter prefixes are unique, so at most one day can match.
            dayOfWeek = days[0];
            return true;
        }

        /// <summary>
        /// &lt;day&gt;,&lt;hh:mm&gt;: a day of the month from 1 to 31 (the scheduler takes the last
        /// day of a shorter month).
        /// </summary>
        private static bool TryParseMonthly(string value, out int dayOfMonth, out TimeSpan time)
        {
            string day;
            dayOfMonth = 0;
            // "28,00:45" gives day 28 at 00:45, while "0,10:00" and "32,10:00" fail the range
            // check.
            return TryParseDayAndTime(value, out day, out time) &&
                   int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out dayOfMonth) &&
                   dayOfMonth >= 1 && dayOfMonth <= 31;
        }

        private static bool TryParseDayAndTime(string value, out string day, out TimeSpan time)
        {
            // Exactly one comma is required. The time format H:mm accepts "7:05" and "23:45" but
            // rejects "7:5" and "24:00".
            string[] parts = value.Split(',');
            DateTime parsed;
            day = parts[0].Trim();
            time = TimeSpan.Zero;
            if (parts.Length != 2 || !DateTime.TryParseExact(parts[1].Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return false;
            }

            // The date part of the parsed DateTime is dropped, and only the time of day is kept.
            time = parsed.TimeOfDay;
            return true;
        }

        #endregion
    }
}
