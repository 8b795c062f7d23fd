/*
 * Entry point and shared helpers of the command-line program. Main binds the XML settings, parses
 * the arguments into commands and sends each to its handler through RunCommand. The handlers
 * report through the static ReturnCode, and the loop stops at the first command that leaves it
 * other than Normal. A timer-driven console spinner can be started during long operations and is
 * stopped after every command and on exit. A Ctrl+C handler sets a flag that running operations
 * read through IsCancellationRequested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Torritix.App.Core.Configuration;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Storage;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.RALTARIO.CLI.Log;

namespace Torritix.RALTARIO.CLI
{
    /// <summary>
    /// The start of the command-line program: binds the settings, parses the command line and runs
    /// each command in order. The exit code is the ReturnCode of the last command run.
    /// </summary>
    public static partial class Program
    {
        #region Constants

        /// <summary>
        /// The environment variable naming the folder of the settings files.
        /// </summary>
        public const string SETTINGS_DIR_VARIABLE = "RALTARIO_SETTINGS_DIR";

        /// <summary>
        /// The file that /generateEncryptedPassword writes into the -outputPath folder.
        /// </summary>
        public const string ENCRYPTED_PASSWORD_FILE = "EncryptedPassword.txt";

        /// <summary>
        /// The usage text is concatenated with the export file and ENCRYPTED_PASSWORD_FILE
        /// constants and SETTINGS_DIR_VARIABLE, so the help names what the code actually uses.
        /// </summary>
        private const string USAGE =
@"Usage: Torritix.RALTARIO.CLI /<command> [-<option>[=<value>] ...] [/<command> ...]
Commands run in the order given. Command and option names are not case-sensitive.

/help                        Shows this help.
/version                     Shows the program's version.
/scan                        Lists the updates that apply to this computer.
    [-catalogLocation=<locations>] [-report=<folder>] [-updateType=<list>]
    [-updateSeverity=<list>] [-updateDeviceCategory=<list>] [-outputLog=<file.log>] [-silent]
/applyUpdates                Downloads and installs the updates that apply.
    [-catalogLocation=<locations>] [-updateType=<list>] [-updateSeverity=<list>]
    [-updateDeviceCategory=<list>] [-reboot=enable|disable] [-autoSuspendBitLocker=enable|disable]
    [-encryptedPassword=<text> | -encryptedPasswordFile=<file.txt>] [-encryptionKey=<key>]
    [-outputLog=<file.log>] [-silent]
/driverInstall               Installs the drivers of a driver library.
    -driverLibraryLocation=<library.cab> [-reboot=enable|disable] [-outputLog=<file.log>] [-silent]
/configure                   Stores settings that the other commands use (one option at least).
    [-catalogLocation=<locations>] [-driverLibraryLocation=<library.cab>] [-downloadLocation=<folder>]
    [-biosPassword=<text>] [-advancedDriverRestore=enable|disable] [-userConsent=enable|disable]
    [-autoSuspendBitLocker=enable|disable] [-updateType=<list>] [-updateSeverity=<list>]
    [-updateDeviceCategory=<list>] [-customProxy=enable|disable] [-proxyHost=<host>]
    [-proxyPort=<0-65535>] [-proxyAuthentication=enable|disable] [-proxyUserName=<name>]
    [-proxyPassword=<text>] [-scheduleAuto | -scheduleManual | -scheduleWeekly=<value> |
    -scheduleMonthly=<value>] [-scheduleAction=<value>] [-scheduledReboot=<value>]
    [-restoreDefaults] [-outputLog=<file.log>] [-silent]
  or one of -importSettings=<file.xml> | -exportSettings=<folder> | -lockSettings=enable|disable
    (with -outputLog and -silent only)
/generateEncryptedPassword   Encrypts a password for -encryptedPassword.
    -password=<text> -encryptionKey=<key> [-outputPath=<folder>]

Values:
  <locations>            catalog file paths or http(s) addresses, separated by ';'
  -updateType            comma-separated: bios,firmware,driver,application,utility,others
  -updateSeverity        comma-separated: critical,recommended,optional
  -updateDeviceCategory  comma-separated: audio,chipset,input,network,storage,video,others
  -scheduleWeekly        <day>,<hh:mm>, such as Mon,23:45
  -scheduleMonthly       <day 1-31>,<hh:mm>, such as 28,00:45
  -scheduleAuto          every 3 days at 12:00; -scheduleManual removes the update event
  -scheduleAction        NotifyAvailableUpdates, DownloadAndNotify or DownloadInstallAndNotify
  -scheduledReboot       minutes to wait before restarting after scheduled updates, 0 for none
  -exportSettings        the settings are written to " + Operations.ConfigureConsole.EXPORT_FILE + @" in the folder
  -password              at most 64 characters
  -encryptionKey         8 to 64 characters, no white space, at least one upper-case letter,
                         one lower-case letter and one digit
  -outputPath            the encrypted password is written to " + ENCRYPTED_PASSWORD_FILE + @" in the folder
  -outputLog             appends the log, debug details included, to the file
  -silent                writes nothing to the console

Settings are kept in the folder named by " + SETTINGS_DIR_VARIABLE + @" (default: the user's
local application data folder, Torritix/RALTARIO).";

        /// <summary>
        /// The spinner frames, shown one after another.
        /// </summary>
        private const string WORKING_INDICATOR_STEPS = "|/-\\";

        #endregion

        #region Private Fields

        /// <summary>
        /// Written by the Ctrl+C handler, which runs on another thread, and read by the running
        /// operation. Volatile makes each read see the latest write.
        /// </summary>
        private static volatile bool _isCancellationRequested;
        /// <summary>
        /// Null when no spinner runs. StopWorkingIndicator swaps it out atomically.
        /// </summary>
        private static Timer _workingIndicator;
        /// <summary>
        /// Incremented by every timer tick. The remainder after dividing by the frame count picks
        /// the frame.
        /// </summary>
        private static int _workingIndicatorStep;

        #endregion

        #region Public Properties

        /// <summary>
        /// The result of the command that ran last; the program's exit code.
        /// </summary>
        public static ReturnCodes ReturnCode { get; set; }

        /// <summary>
        /// Whether the user pressed Ctrl+C.
        /// </summary>
        public static bool IsCancellationRequested
        {
            get { return _isCancellationRequested; }
        }

        #endregion

        public static int Main(string[] args)
        {
            // Registered before the settings are bound and the arguments parsed, so Ctrl+C is
            // handled from the start.
            Console.CancelKeyPress += OnCancelKeyPress;
            try
            {
                // The settings must be bound before any command reads Settings.
                ConfigureSettings();

                if (args.Length == 0)
                {
                    CliLog.LogInfo("No command was provided.", true, true);
                    DisplayHelp();
                    // Exit ends the process through Environment.Exit, so parsing never runs
                    // without arguments.
                    Exit(ReturnCodes.ParseNoInputArgumentsError);
                }

                List<CommandInfo> commands = Arguments.ParseAndEvaluateCommands(args);
                foreach (CommandInfo command in commands)
                {
                    // Logging is set up again for each command, so each command's own -silent and
                    // -outputLog apply to it.
                    CliLog.Configure(HasOption(command, Arguments.OPTION_SILENT), GetOptionValue(command, Arguments.OPTION_OUTPUTLOG));
                    RunCommand(command);
                    // The spinner never outlives the command that started it.
                    StopWorkingIndicator();
                    // A failing command keeps its error code as the exit code, and the commands
                    // after it do not run.
                    if (ReturnCode != ReturnCodes.Normal)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo("The command ended due to an unknown error.", true, true);
                ReturnCode = ReturnCodes.FatalError;
            }

            // Environment.Exit inside Exit does not return, so the return below only satisfies the
            // int signature.
            Exit(ReturnCode);
            return (int)ReturnCode;
        }

        #region Public Methods

        /// <summary>
        /// Ends the program at once with the return code.
        /// </summary>
        public static void Exit(ReturnCodes returnCode)
        {
            // ReturnCode is updated so it matches the exit code. The spinner is stopped and
            // cleared, and the log closed, before the process ends.
            ReturnCode = returnCode;
            StopWorkingIndicator();
            CliLog.Close();
            Environment.Exit((int)returnCode);
        }

        /// <summary>
        /// Shows the usage of every command and option.
        /// </summary>
        public static void DisplayHelp()
        {
            Console.WriteLine(USAGE);
        }

        /// <summary>
        /// Shows a turning indicator on the console while a long operation runs; it ends with the
        /// command.
        /// </summary>
        public static void ShowWorkingIndicator()
        {
            // At most one timer runs at a time. No frames are drawn when the output is silent or
            // redirected, so a redirected stream gets no spinner characters.
            if (_workingIndicator != null || CliLog.IsSilent || Console.IsOutputRedirected)
            {
                return;
            }

            // The first tick fires at once, then one every 250 ms. Ticks can overlap on pool
            // threads, hence Interlocked.Increment. Steps 1, 2, 3 and 4 give indexes 1, 2, 3 and
            // 0, that is '/', '-', '\' and '|', and the cycle repeats.
            _workingIndicator = new Timer(
                state => CliLog.ShowWorkingIndicator(WORKING_INDICATOR_STEPS[Interlocked.Increment(ref _workingIndicatorStep) % WORKING_INDICATOR_STEPS.Length]),
                null,
                0,
                250);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Binds the configuration classes to XML files in the settings folder.
        /// </summary>
        private static void ConfigureSettings()
        {
            // An empty variable counts as unset and falls back to the local application data
            // folder.
            string folder = Environment.GetEnvironmentVariable(SETTINGS_DIR_VARIABLE);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torritix", "RALTARIO");
            }

            SettingsFolder = folder;
            // Each configuration class gets its own XML file in the same folder. The activity log
            // path is set on ServiceCfg after it is bound.
            ConfigManager.Configure(typeof(ServiceCfg), new XmlFileStorage(Path.Combine(folder, "ServiceCfg.xml")), true);
            ServiceCfg.ActivityLogPathName = Path.Combine(folder, "ActivityLog.xml");
            ConfigManager.Configure(typeof(RALTARIOCfg), new XmlFileStorage(Path.Combine(folder, "RALTARIOCfg.xml")), true);
            ConfigManager.Configure(typeof(Settings), new XmlFileStorage(Path.Combine(folder, "Settings.xml")), true);
        }

        private static void RunCommand(CommandInfo command)
        {
            // The leading '/' is dropped and the rest is lower-cased, so "/Scan" and "/SCAN" are
            // both compared as "scan". The command constants must therefore be lower-case and have
            // no slash.
            switch (command.Command.Substring(1).ToLowerInvariant())
            {
                case Arguments.COMMAND_VERSION:
                    ShowVersion();
                    break;
                case Arguments.COMMAND_SCAN:
                    RunScan(command);
                    break;
                case Arguments.COMMAND_ENCRYPTPSWD:
                    GenerateEncryptedPassword(command);
                    break;
                case Arguments.COMMAND_DRIVERINSTALL:
                    RunDriverInstall(command);
                    break;
                case Arguments.COMMAND_CONFIGURE:
                    RunConfigure(command);
                    break;
                case Arguments.COMMAND_APPLYUPDATES:
                    RunApplyUpdates(command);
                    break;
                // An unknown command sets an error code, so Main's loop stops after it.
                default:
                    CliLog.LogInfo(string.Format("The command '{0}' is not supported.", command.Command), true, true);
                    ReturnCode = ReturnCodes.ParseInvalidCommandsProvidedError;
                    break;
            }
        }

        private static void ShowVersion()
        {
            // The informational version may carry build metadata after a '+'. Only the part before
            // the first '+' is shown, so "1.2.3+abc" prints "1.2.3". A version with no '+' prints
            // whole.
            string version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            CliLog.LogInfo(version.Split('+')[0], true, true);
            ReturnCode = ReturnCodes.Normal;
        }

        /// <summary>
        /// Prints the encrypted password, or writes it to ENCRYPTED_PASSWORD_FILE in the
        /// -outputPath folder.
        /// </summary>
        private static void GenerateEncryptedPassword(CommandInfo command)
        {
            string password = GetOptionValue(command, Arguments.OPTION_PASSWORD);
            string key = GetOptionValue(command, Arguments.OPTION_ENCRYPTIONKEY);
            string outputPath = GetOptionValue(command, Arguments.OPTION_OUTPUTPATH);
            // Both the password and the key are required. The output folder is optional.
            if (password == null || key == null)
            {
                CliLog.LogInfo(string.Format("The command '{0}' requires the options '-password' and '-encryptionKey'.", command.Command), true, true);
                ReturnCode = ReturnCodes.ParseInvalidOptionsError;
                return;
            }

            string encryptedPassword = BlobHelper.Encrypt(password, key);
            // With no output path, the encrypted text goes to the log output instead of a file.
            if (outputPath == null)
            {
                CliLog.LogInfo(encryptedPassword, false, true);
                ReturnCode = ReturnCodes.Normal;
                return;
            }

            // GetFullPath resolves a relative folder against the current directory. "out" becomes
            // the current directory's "out" folder plus ENCRYPTED_PASSWORD_FILE, and
            // GetDirectoryName then gives that folder back for CreateDirectory.
            string filePath = Path.Combine(Path.GetFullPath(outputPath), ENCRYPTED_PASSWORD_FILE);
            try
            {
                // The folder is created if missing. An existing file is overwritten by
                // WriteAllText.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, encryptedPassword);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo(string.Format("Unable to write the encrypted password to '{0}'.", filePath), true, true);
                ReturnCode = ReturnCodes.FatalError;
                return;
            }

            CliLog.LogInfo(string.Format("The encrypted password was written to '{0}'.", filePath), true, true);
            ReturnCode = ReturnCodes.Normal;
        }

        /// <summary>
        /// The value of the command's option (name without dash, any case); null when the option
        /// is missing or has no value.
        /// </summary>
        private static string GetOptionValue(CommandInfo command, string option)
        {
            // A command given with no options may have a null CommandOption.
            if (command.CommandOption != null)
            {
                foreach (KeyValuePair<string, string> pair in command.CommandOption)
                {
                    // Keys keep their leading '-', which Substring(1) drops, so "-OutputLog"
                    // matches "outputlog". The first matching key wins.
                    if (pair.Key.Substring(1).Equals(option, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True whenever the option is present, even with no value. GetOptionValue cannot tell that
        /// case from a missing option, which is why flags such as -silent are tested here.
        /// </summary>
        private static bool HasOption(CommandInfo command, string option)
        {
            if (command.CommandOption != null)
            {
                foreach (string key in command.CommandOption.Keys)
                {
                    if (key.Substring(1).Equals(option, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void StopWorkingIndicator()
        {
            // Exchange takes the timer and clears the field in one step. When both the Main loop
            // and Exit call this, only one of them disposes the timer and clears the console, and
            // a later ShowWorkingIndicator can start a new timer.
            Timer workingIndicator = Interlocked.Exchange(ref _workingIndicator, null);
            if (workingIndicator != null)
            {
                workingIndicator.Dispose();
                CliLog.ClearWorkingIndicator();
            }
        }

        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // The first Ctrl+C asks the running operation to stop; a second one ends the program.
            if (!_isCancellationRequested)
            {
                _isCancellationRequested = true;
                // Setting Cancel keeps the process alive. Once the flag is set, later presses skip
                // this branch and leave Cancel false, so the default termination happens.
                e.Cancel = true;
                CliLog.LogInfo("Cancellation requested.", true, true);
            }
        }

        #endregion
    }
}
