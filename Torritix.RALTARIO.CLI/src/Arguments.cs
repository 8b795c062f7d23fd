/*
 * Turns raw command-line tokens into a list of CommandInfo objects and checks them before anything
 * runs. ParseCommands splits the tokens into groups that each start with a "/" command.
 * GetCommandInfo turns each group's "-name=value" tokens into a dictionary. ValidateArgs then
 * checks command names, option names, which options each command accepts, option combinations and
 * each value. Failures log a message or show help and call Program.Exit with a parse error code
 * from ReturnCodes. All state is static: the parsed list and the proxy host, port and flag are
 * shared between methods, so ValidateCustomProxy depends on IsValidOptionValue having run first
 * for the same command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torritix.RALTARIO.CLI.Log;
using Torritix.App.Core.Utilities;

namespace Torritix.RALTARIO.CLI
{
    /// <summary>
    /// Holds only static members, so every call to ParseAndEvaluateCommands works on the same
    /// shared command list and proxy fields rather than on per-call state.
    /// </summary>
    public sealed class Arguments
    {
        // These constants define accepted RALTARIO input commands
        public const string COMMAND_HELP = "help";
        /// <summary>
        /// Command names are compared after the leading "/" is dropped and the text is lowered with
        /// the invariant culture, so "/SCAN" and "/Scan" both reach these lower-case constants.
        /// </summary>
        public const string COMMAND_SCAN = "scan";
        public const string COMMAND_CONFIGURE = "configure";
        public const string COMMAND_APPLYUPDATES = "applyupdates";
        public const string COMMAND_DRIVERINSTALL = "driverinstall";
        public const string COMMAND_ENCRYPTPSWD = "generateencryptedpassword";
        public const string COMMAND_VERSION = "version";

        // These constants define accepted RALTARIO input options
        public const string OPTION_CATLOC = "cataloglocation";
        /// <summary>
        /// Option names are matched the same way after the leading "-" is dropped; an option's
        /// value is whatever follows the first "=" in its token, as in "-downloadLocation=C:\temp".
        /// </summary>
        public const string OPTION_DVRLIBLOC = "driverlibrarylocation";
        public const string OPTION_DOWNLOADLOC = "downloadlocation";
        public const string OPTION_BIOSPSWD = "biospassword";
        public const string OPTION_IMPORT = "importsettings";
        public const string OPTION_EXPORT = "exportsettings";
        public const string OPTION_LOCK = "locksettings";
        public const string OPTION_ADR = "advanceddriverrestore";
        public const string OPTION_TELEMETRYCONSENT = "userconsent";
        public const string OPTION_REPORT = "report";
        public const string OPTION_REBOOT = "reboot";
        public const string OPTION_SILENT = "silent";
        public const string OPTION_UPDATE_SEVERITY = "updateseverity";
        public const string OPTION_UPDATE_TYPE = "updatetype";
        public const string OPTION_UPDATE_DEVICE_CATEGORY = "updatedevicecategory";
        public const string OPTION_CUSTOMPROXY = "customproxy";
        public const string OPTION_PROXYHOST = "proxyhost";
        public const string OPTION_PROXYPORT = "proxyport";
        public const string OPTION_PROXYUSERNAME = "proxyusername";
        public const string OPTION_PROXYPASSWORD = "proxypassword";
        public const string OPTION_OUTPUTLOG = "outputlog";
        public const string OPTION_SCHEDULE_WEEKLY = "scheduleweekly";
        public const string OPTION_SCHEDULE_MONTHLY = "schedulemonthly";
        public const string OPTION_SCHEDULE_AUTO = "scheduleauto";
        public const string OPTION_SCHEDULE_MANUAL = "schedulemanual";
        public const string OPTION_SCHEDULE_ACTION = "scheduleaction";
        public const string OPTION_SCHEDULED_REBOOT = "scheduledreboot";

        /// <summary>
        /// When ValidateIndividualOptions logs a rejected value at debug level, the values of
        /// password, encryptionkey and encryptedpassword from this group are written as asterisks
        /// instead of their text.
        /// </summary>
        public const string OPTION_ENCRYPTEDPASSWORD = "encryptedpassword";
        public const string OPTION_ENCRYPTIONKEY = "encryptionkey";
        public const string OPTION_ENCRYPTEDPASSWORDFILE = "encryptedpasswordfile";
        public const string OPTION_OUTPUTPATH = "outputpath";
        public const string OPTION_PASSWORD = "password";
        public const string OPTION_PROXYAUTHENTICATION = "proxyauthentication";
        public const string OPTION_RESTOREDEFAULTS = "restoredefaults";
        public const string OPTION_AUTOSUSPENDBITLOCKER = "autosuspendbitlocker";

        /// <summary>
        /// Maps each lower-case command name to the options it accepts; IsSupportedOption looks
        /// commands up here. "version" and "help" have no entry, so any option given with them is
        /// reported as unsupported. An option valid for one command is rejected for the others:
        /// -report works with /scan but not with /applyUpdates.
        /// </summary>
        private static readonly Dictionary<string, List<string>> SupportedCommandAndOptions = new Dictionary<string, List<string>>()
        {
            {COMMAND_SCAN, new List<string>() { OPTION_CATLOC, OPTION_REPORT, OPTION_SILENT, OPTION_OUTPUTLOG, OPTION_UPDATE_TYPE, OPTION_UPDATE_SEVERITY, OPTION_UPDATE_DEVICE_CATEGORY}},
            {COMMAND_APPLYUPDATES, new List<string>()
                                   {
                                       OPTION_CATLOC,
                                       OPTION_REBOOT,
                                       OPTION_SILENT,
                                       OPTION_OUTPUTLOG,
                                       OPTION_UPDATE_TYPE,
                                       OPTION_UPDATE_SEVERITY,
                                       OPTION_UPDATE_DEVICE_CATEGORY,
                                       OPTION_AUTOSUSPENDBITLOCKER,
                                       OPTION_ENCRYPTEDPASSWORD,
                                       OPTION_ENCRYPTEDPASSWORDFILE,
                                       OPTION_ENCRYPTIONKEY
                                   } },
            {COMMAND_DRIVERINSTALL, new List<string>() { OPTION_DVRLIBLOC, OPTION_REBOOT, OPTION_SILENT, OPTION_OUTPUTLOG}},
            {COMMAND_CONFIGURE, new List<string>(){  OPTION_CATLOC,
                                                     OPTION_DVRLIBLOC,
                                                     OPTION_ADR,
                                                     OPTION_DOWNLOADLOC,
                                                     OPTION_BIOSPSWD,
                                                     OPTION_TELEMETRYCONSENT,
                                                     OPTION_IMPORT,
                                                     OPTION_EXPORT,
                                                     OPTION_LOCK,
                                                     OPTION_SILENT,
                                                     OPTION_OUTPUTLOG,
                                                     OPTION_UPDATE_TYPE,
                                                     OPTION_UPDATE_SEVERITY,
                                                     OPTION_UPDATE_DEVICE_CATEGORY,
                                                     OPTION_CUSTOMPROXY,
                                                     OPTION_PROXYHOST,
                                                     OPTION_PROXYPORT,
                                                     OPTION_PROXYUSERNAME,
                                                     OPTION_PROXYPASSWORD,
                                                     OPTION_PROXYAUTHENTICATION,
                                                     OPTION_RESTOREDEFAULTS,
                                                     OPTION_SCHEDULED_REBOOT,
                                                     OPTION_SCHEDULE_ACTION,
                                                     OPTION_SCHEDULE_AUTO,
                                                     OPTION_SCHEDULE_MANUAL,
                                                     OPTION_SCHEDULE_MONTHLY,
                                                     OPTION_SCHEDULE_WEEKLY,
                                                     OPTION_AUTOSUSPENDBITLOCKER
                                                  }
            },
            {COMMAND_ENCRYPTPSWD, new List<string>(){OPTION_PASSWORD, OPTION_ENCRYPTIONKEY, OPTION_OUTPUTPATH}},
        };

        /// <summary>
        /// At most one of these may appear on a single command;
        /// ContainsUnacceptableConfigureOptions counts how many are present, but only when no
        /// settings option from the next list is present.
        /// </summary>
        private static readonly List<string> MutuallyExclusiveScheduleOptions = new List<string>
                                                                                         {
                                                                                             OPTION_SCHEDULE_AUTO,
                                                                                             OPTION_SCHEDULE_MANUAL,
                                                                                             OPTION_SCHEDULE_WEEKLY,
                                                                                             OPTION_SCHEDULE_MONTHLY
                                                                                         };

        /// <summary>
        /// At most one of these may appear, and it may be joined only by the shared options. For
        /// example "/configure -exportSettings=C:\out -silent" is accepted, but adding
        /// -biosPassword makes the combination invalid.
        /// </summary>
        private static readonly List<string> MutuallyExclusiveSettingsOptions = new List<string>
                                                                                         {
                                                                                             OPTION_LOCK, OPTION_EXPORT, OPTION_IMPORT, 
                                                                                         };

        /// <summary>
        /// These are removed before the remaining options are counted, so they can accompany a
        /// settings option.
        /// </summary>
        private static readonly List<string> SharedCommandOptions = new List<string>()
                                                                    {
                                                                        OPTION_OUTPUTLOG,
                                                                        OPTION_SILENT,
                                                                    };

        /// <summary>
        /// The first character of a token decides its role: "/" starts a new command group, and "-"
        /// marks an option belonging to the current command.
        /// </summary>
        private const string COMMAND_IDENTIFIER = "/";
        private const string OPTION_IDENTIFIER = "-";
        /// <summary>
        /// Each pair wraps a name into a pattern anchored at both ends. For "scan",
        /// GetCmdRegexPattern yields "^(?:/){1}(?:scan$)", which IsValidMatch tests
        /// case-insensitively against the whole token.
        /// </summary>
        private const string CMDREGEX_STARTWITH = @"^(?:/){1}(?:";
        private const string CMDREGEX_ENDWITH = @"$)";
        private const string OPTREGEX_STARTWITH = @"^(?:-){1}(?:";
        private const string OPTREGEX_ENDWITH = @"$)";

        /// <summary>
        /// Accepted values for on/off options; ValidateEnableDisable compares them ignoring case,
        /// so "Enable" and "DISABLE" pass as well.
        /// </summary>
        public const string ENABLE = "enable";
        public const string DISABLE = "disable";

        public const string USERPROFILE = "USERPROFILE";
        /// <summary>
        /// Used only by the -password check in IsValidOptionValue: a 64-character value is
        /// accepted, and a 65-character value is rejected.
        /// </summary>
        public const int MAX_PLAIN_PASSWORD_LENGTH = 64;

        /// <summary>
        /// Replaced by ParseCommands and returned by ParseAndEvaluateCommands; the validation
        /// methods read it directly instead of taking it as a parameter.
        /// </summary>
        private static List<CommandInfo> _commandsList = new List<CommandInfo>();
        /// <summary>
        /// Set only when -proxyPort carries a non-empty integer. While it has no value,
        /// ValidateCustomProxy uses the port from the stored configuration.
        /// </summary>
        private static int? _proxyPortOption;
        /// <summary>
        /// Holds the raw -proxyHost value, which may be empty; ValidateCustomProxy treats null or
        /// empty as not given and falls back to the stored server.
        /// </summary>
        private static string _proxyHostOption;
        /// <summary>
        /// Cleared before each command's options are checked and set by the proxy-related cases of
        /// IsValidOptionValue; when it is still true afterwards, IsValidOptions calls
        /// ValidateCustomProxy for that command.
        /// </summary>
        private static bool _customProxyValidationNeeded;

        /// <summary>
        /// Parse the input arguments and return the commands list.
        /// If there are options for the commands , parse the options.
        /// </summary>
        /// <param name="args">Input arguments array</param>
        /// <returns>List of CommandInfo objects.</returns>
        public static List<CommandInfo> ParseAndEvaluateCommands(string[] args)
        {
            // Parse the commands and their options
            ParseCommands(args);

            // Validate all Args provided.
            ValidateArgs();

            // The list holds one CommandInfo per "/" token, in argument order; CommandOption is
            // assigned only for commands that carried options.
            return _commandsList;
        }

        /// <summary>
        /// Works in this order: reject null or empty tokens, show help if any token is "/help" in
        /// any case, reject repeated tokens, require the first token to be a command, then split
        /// and convert each group. Repeats are found by exact, case-sensitive comparison of whole
        /// tokens across all commands. So "/scan -silent /applyUpdates -silent" is rejected, while
        /// "/scan /SCAN" gets past this step.
        /// </summary>
        private static void ParseCommands(string[] args)
        {
            List<string> uniqueCmds = new List<string>();
            List<string[]> splittedCmdsList = new List<string[]>();
            bool hasDuplicateCmd = false;

            // A null entry is caught here, before the help test calls Substring on it.
            if (args.Any(x => string.IsNullOrEmpty(x)))
            {
                CliLog.LogInfo("Invalid input provided.", true, true);
                Program.Exit(ReturnCodes.ParseNoInputArgumentsError);
            }

            // Substring(1) runs before the "/" test; for a one-character token it yields an empty
            // string, which never equals "help". Help takes precedence over everything else on the
            // line: "/scan -bogus /help" shows help and calls Program.Exit with ReturnCodes.Normal
            // before -bogus is examined.
            if (args.Any(x => x.Substring(1).Equals(COMMAND_HELP, StringComparison.InvariantCultureIgnoreCase) && x.StartsWith(COMMAND_IDENTIFIER)))
            {
                Program.DisplayHelp();
                Program.Exit(ReturnCodes.Normal);
            }

            foreach (string s in args)
            {
                // List.Contains uses the default ordinal string equality, so tokens differing only
                // in case count as different.
                if (uniqueCmds.Contains(s))
                {
                    hasDuplicateCmd = true;
                    break;
                }
                else
                {
                    // When no repeat exists, uniqueCmds ends up holding every token in its
                    // original order and is used as the full argument list from here on.
                    uniqueCmds.Add(s);
                }
            }

            if (hasDuplicateCmd == true)
            {
                CliLog.LogInfo("Duplicate commands provided.", true, true);
                Program.Exit(ReturnCodes.ParseInvalidDuplicateCommandError);
                return;
            }

            // Only the first token is checked here. Later tokens starting with "/" begin new
            // groups in SplitArgs, and every other token must start with "-", which GetCommandInfo
            // checks.
            if (!uniqueCmds[0].StartsWith(COMMAND_IDENTIFIER))
            {
                CliLog.LogInfo("Invalid command syntax.", true, true);
                Program.Exit(ReturnCodes.ParseInvalidCommandSyntaxError);
            }
            else
            {
                // For example, ["/scan","-silent","/applyUpdates","-reboot=enable"] becomes
                // ["/scan","-silent"] and ["/applyUpdates","-reboot=enable"].
                splittedCmdsList = SplitArgs(uniqueCmds.ToArray(), COMMAND_IDENTIFIER);
            }

            {
                List<CommandInfo> commandData = new List<CommandInfo>();

                foreach (string[] cmdData in splittedCmdsList)
                {
                    commandData.Add(GetCommandInfo(cmdData));
                }

                // The shared list is assigned only after every group has been converted.
                _commandsList = commandData;
            }
        }

        /// <summary>
        /// Builds one CommandInfo from a group whose first token is the command and whose remaining
        /// tokens are options. The command keeps its "/" and original case. Option keys keep their
        /// "-" and case, and each value is the text after the first "=", or null when there is no
        /// "=".
        /// </summary>
        private static CommandInfo GetCommandInfo(string[] cmdData)
        {
            CommandInfo command = new CommandInfo();

            // Groups produced by SplitArgs from a list whose first token starts with "/" always
            // begin with such a token; this repeats the check for the group itself.
            if (!cmdData[0].StartsWith(COMMAND_IDENTIFIER))
            {
                CliLog.LogInfo("Invalid command syntax.", null, true, true);
                Program.Exit(ReturnCodes.ParseInvalidCommandSyntaxError);
            }
            else
            {
                command.Command = cmdData[0];
            }

            // A bare command returns without creating the dictionary. IsValidOptions relies on the
            // unassigned CommandOption to reject a bare /configure or /generateEncryptedPassword.
            if (cmdData.Length == 1)
            {
                return command;
            }
            else
            {
                // Everything after the command token is treated as an option of that command.
                List<string> cmdOptList = cmdData.Skip(1).ToList();

                // Validate individual options syntax
                if (!cmdOptList.All(x => x.StartsWith(OPTION_IDENTIFIER)))
                {
                    CliLog.LogInfo("Invalid option syntax.", true, true);
                    Program.Exit(ReturnCodes.ParseInvalidOptionSyntaxError);
                }

                command.CommandOption = new Dictionary<string, string>();

                foreach (string commandOption in cmdOptList)
                {
                    string key = String.Empty;
                    string value = String.Empty;

                    // Worked cases: "-silent" gives key "-silent" and value null. "-outputLog="
                    // gives an empty string rather than null. "-catalogLocation=C:\a=b\c.xml"
                    // splits into three parts, so the value is rebuilt from the text after the
                    // first "=" to keep the later "=".
                    string[] opt = commandOption.Split('=');

                    if (opt.Length > 2)
                    {
                        // Paths that start with double quotes ("") can contain "=" literal within
                        key = opt[0];
                        int index = commandOption.IndexOf('=');
                        value = commandOption.Substring(index + 1);
                    }
                    else
                    {
                        key = opt[0];
                        value = opt.Length == 1 ? null : opt[1];
                    }

                    // Keys use the dictionary's default ordinal comparison. "-reboot=enable
                    // -reboot=disable" is caught here (the tokens differ, so the whole-token check
                    // let it through), while "-silent" and "-Silent" both get in.
                    if (!command.CommandOption.ContainsKey(key))
                    {
                        command.CommandOption.Add(key, value);
                    }
                    else
                    {
                        CliLog.LogInfo(string.Format("Duplicate option was provided: '{0}'", key), true, true);
                        Program.Exit(ReturnCodes.ParseInvalidDuplicateOptionError);
                    }
                }

                return command;
            }
        }

        /// <summary>
        /// Splits a flat token array into groups. Each group begins at a token that starts with
        /// splitChar and ends just before the next such token. Callers must pass an array whose
        /// first token starts with splitChar.
        /// </summary>
        private static List<string[]> SplitArgs(string[] givenArgs, string splitChar)
        {
            List<string[]> splitArgList = new List<string[]>();

            // Holds the indices of group starts, e.g. [0, 2] for ["/scan","-silent","/version"].
            int[] commandPositions = givenArgs.Select((value, index) => value.StartsWith(splitChar) ? index : -1)
                                   .Where(index => index != -1).ToArray();

            // remainingArgs shrinks from the front on each pass, so the current group's command is
            // always at its index 0.
            string[] remainingArgs = givenArgs;
            int len = 0;

            // Each pass takes the tokens up to the next command and then drops them from the front
            // of remainingArgs, so the current command always sits at index 0; the last command
            // takes whatever remains.
            for (int cnt = 0; cnt < commandPositions.Length; cnt++)
            {
                if (cnt + 1 < commandPositions.Length)
                {
                    // len is the distance between consecutive command indices, at least 1 because
                    // the indices strictly increase; for [0, 2] the first group takes two tokens.
                    len = commandPositions[cnt + 1] - commandPositions[cnt];
                    splitArgList.Add((from value in remainingArgs select value).Take(len).ToArray());
                    remainingArgs = RemoveElements(remainingArgs, 0, len);
                }
                else
                {
                    // The last group is the unconsumed tail, so it holds the last command and all
                    // tokens after it.
                    splitArgList.Add(remainingArgs);
                }
            }

            return splitArgList;
        }

        /// <summary>
        /// Returns a new array without the length elements starting at startIndex, joining the
        /// elements before startIndex with those from startIndex + length onward. With
        /// ["/a","-x","/b"], startIndex 0 and length 2, the result is ["/b"]. SplitArgs calls it
        /// only with startIndex 0 and a positive length.
        /// </summary>
        private static string[] RemoveElements(string[] args, int startIndex, int length)
        {
            if (length <= 0)
            {
                // With length 0 this branch takes indices up to startIndex and then everything
                // after startIndex, so it returns every element unchanged.
                return (from x in (from x in args
                                   select x).TakeWhile((x, ind) => ind < startIndex + length + 1).Concat((from x in args
                                   select x).Skip(startIndex + 1)) select x).ToArray();
            }
            else
            {
                return (from x in (from x in args
                        select x).TakeWhile((x, ind) => ind < startIndex).Concat((from x in args
                        select x).Skip(startIndex + length)) select x).ToArray();
            }
        }

        /// <summary>
        /// For "version" it yields "^(?:/){1}(?:version$)", which under IsValidMatch matches
        /// "/version" and "/VERSION" but not "//version" or "/versions".
        /// </summary>
        private static string GetCmdRegexPattern(string arg)
        {
            return CMDREGEX_STARTWITH + arg + CMDREGEX_ENDWITH;
        }

        /// <summary>
        /// Returns the pattern for options in input switch
        /// </summary>
        /// <param name="arg">input option</param>
        /// <returns>Regex pattern of that option</returns>
        public static string GetOptRegexPattern(string arg)
        {
            // Same shape as the command pattern, with "-" in front; because both ends are
            // anchored, "-silent" matches while "-silentx" does not.
            return OPTREGEX_STARTWITH + arg + OPTREGEX_ENDWITH;
        }

        /// <summary>
        /// Runs command checks before option checks, so an unknown command is reported even if its
        /// options are also wrong. Each check is given isHelpCommand, which makes failures show
        /// help text instead of logging a message.
        /// </summary>
        private static void ValidateArgs()
        {
             // The test ignores case after dropping the first character, the same test
             // ParseCommands uses for help tokens.
             bool isHelpCommand = _commandsList.Any(x => x.Command.Substring(1).Equals(COMMAND_HELP, StringComparison.InvariantCultureIgnoreCase));

            // Validate input commands
            if (!IsValidCommands(isHelpCommand))
            {
                Program.Exit(ReturnCodes.ParseInvalidCommandsProvidedError);
                // The return keeps option checks from following a failed command check.
                return;
            }

            // Validate input options
            if (!IsValidOptions(isHelpCommand))
            {
                Program.Exit(ReturnCodes.ParseInvalidOptionsError);
            }
        }

        /// <summary>
        /// Accepts a command only when its lowered name after "/" is one of the seven command
        /// constants and the whole token also matches the anchored pattern for that name. It stops
        /// at the first bad command, returning false after logging it or showing help.
        /// </summary>
        private static bool IsValidCommands(bool isHelpCommand)
        {
            foreach (string cmd in (from x in _commandsList select x.Command).ToList())
            {
                string regexPattern = string.Empty;

                // The check is guarded against a null command name here, though each entry built
                // by GetCommandInfo has its command set from a "/" token.
                if (cmd != null)
                {
                    // ToLowerInvariant lets "/ApplyUpdates" reach the applyupdates case; each
                    // branch only chooses which pattern the token must match.
                    switch (cmd.Substring(1).ToLowerInvariant())
                    {
                        case COMMAND_SCAN:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_SCAN);
                            }
                            break;
                        case COMMAND_APPLYUPDATES:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_APPLYUPDATES);
                            }
                            break;
                        case COMMAND_DRIVERINSTALL:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_DRIVERINSTALL);
                            }
                            break;
                        case COMMAND_CONFIGURE:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_CONFIGURE);
                            }
                            break;
                        case COMMAND_ENCRYPTPSWD:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_ENCRYPTPSWD);
                            }
                            break;
                        case COMMAND_VERSION:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_VERSION);
                            }
                            break;
                        case COMMAND_HELP:
                            {
                                regexPattern = GetCmdRegexPattern(COMMAND_HELP);
                            }
                            break;
                        // Any other name lands here, including the empty name of a lone "/".
                        default:
                            {
                                if (isHelpCommand)
                                {
                                    Program.DisplayHelp();
                                }
                                else
                                {
                                    CliLog.LogInfo(String.Format("Invalid command provided: '{0}'.", cmd), true, true);
                                }

                                return false;
                            }
                    }

                    // regexPattern is non-empty here because every non-default case assigned it.
                    if (!IsValidMatch(cmd, regexPattern))
                    {
                        if (isHelpCommand)
                        {
                            Program.DisplayHelp();
                        }
                        else
                        {
                            CliLog.LogInfo(String.Format("Invalid command provided: '{0}'.", cmd), true, true);
                        }

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the commands in order. For a command with options, it validates every option and,
        /// if a proxy-related option asked for it, the combined proxy settings. For a command
        /// without options, it only checks whether options are mandatory, as they are for
        /// /configure and /generateEncryptedPassword. The first failure returns false.
        /// </summary>
        private static bool IsValidOptions(bool isHelpCommand)
        {
            foreach (var command in _commandsList)
            {
                if (null != command.CommandOption)
                {
                    // The flag is cleared per command, so proxy settings are checked after a
                    // command only if that command itself carried a proxy-related option.
                    _customProxyValidationNeeded = false;
                    if (ValidateIndividualOptions(command, isHelpCommand))
                    {
                        // ValidateCustomProxy runs only when the flag is set, because it reads the
                        // host and port fields filled while the options were being validated.
                        if (!_customProxyValidationNeeded || ValidateCustomProxy())
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // If command doesnt have any options and command is configure or encrypt password
                // then command is invalid.
                if ((string.Compare(command.Command.Substring(1), COMMAND_CONFIGURE, StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    (string.Compare(command.Command.Substring(1), COMMAND_ENCRYPTPSWD, StringComparison.InvariantCultureIgnoreCase) == 0)))
                {
                    // Reached only when CommandOption is null, since the branch above either
                    // continues or returns for commands that have options.
                    if (null == command.CommandOption)
                    {
                        if (isHelpCommand)
                        {
                            Program.DisplayHelp();
                        }
                        else
                        {
                            CliLog.LogInfo("Command line options are missing or invalid.", true, true);
                        }
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// For each option of the command, checks in turn that the name is known, that the key
        /// matches its anchored pattern, that the command accepts it (this step can itself exit on
        /// a bad combination), and that the value is valid. It returns false on the first failure.
        /// A rejected value also calls Program.Exit here with ParseInvalidOptionDataError unless
        /// help is being shown.
        /// </summary>
        private static bool ValidateIndividualOptions(CommandInfo command, bool isHelpCommand)
        {
            foreach (string opt in command.CommandOption.Keys)
            {
                string regexPattern = string.Empty;

                // Every key starts with "-" because GetCommandInfo enforced it, so Substring(1) is
                // the bare name; a key of just "-", as from "-=x", gives an empty name and falls
                // to the default case.
                switch (opt.Substring(1).ToLowerInvariant())
                {
                    case OPTION_ADR:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_ADR);
                        }
                        break;
                    case OPTION_BIOSPSWD:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_BIOSPSWD);
                        }
                        break;
                    case OPTION_CATLOC:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_CATLOC);
                        }
                        break;
                    case OPTION_DVRLIBLOC:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_DVRLIBLOC);
                        }
                        break;
                    case OPTION_EXPORT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_EXPORT);
                        }
                        break;
                    case OPTION_IMPORT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_IMPORT);
                        }
                        break;
                    case OPTION_LOCK:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_LOCK);
                        }
                        break;
                    case OPTION_REBOOT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_REBOOT);
                        }
                        break;
                    case OPTION_REPORT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_REPORT);
                        }
                        break;
                    case OPTION_SILENT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SILENT);
                        }
                        break;
                    case OPTION_TELEMETRYCONSENT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_TELEMETRYCONSENT);
                        }
                        break;
                    case OPTION_UPDATE_TYPE:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_UPDATE_TYPE);
                        }
                        break;
                    case OPTION_UPDATE_SEVERITY:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_UPDATE_SEVERITY);
                        }
                        break;
                    case OPTION_UPDATE_DEVICE_CATEGORY:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_UPDATE_DEVICE_CATEGORY);
                        }
                        break;
                    case OPTION_CUSTOMPROXY:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_CUSTOMPROXY);
                        }
                        break;
                    case OPTION_PROXYHOST:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_PROXYHOST);
                        }
                        break;
                    case OPTION_PROXYPORT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_PROXYPORT);
                        }
                        break;
                    case OPTION_PROXYUSERNAME:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_PROXYUSERNAME);
                        }
                        break;
                    case OPTION_PROXYPASSWORD:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_PROXYPASSWORD);
                        }
                        break;
                    case OPTION_DOWNLOADLOC:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_DOWNLOADLOC);
                        }
                        break;
                    case OPTION_OUTPUTLOG:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_OUTPUTLOG);
                        }
                        break;
                    case OPTION_SCHEDULE_ACTION:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SCHEDULE_ACTION);
                        }
                        break;
                    case OPTION_SCHEDULE_WEEKLY:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SCHEDULE_WEEKLY);
                        }
                        break;
                    case OPTION_SCHEDULE_MONTHLY:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SCHEDULE_MONTHLY);
                        }
                        break;
                    case OPTION_SCHEDULE_AUTO:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SCHEDULE_AUTO);
                        }
                        break;
                    case OPTION_SCHEDULE_MANUAL:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SCHEDULE_MANUAL);
                        }
                        break;
                    case OPTION_SCHEDULED_REBOOT:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_SCHEDULED_REBOOT);
                        }
                        break;
                    case OPTION_ENCRYPTEDPASSWORD:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_ENCRYPTEDPASSWORD);
                        }
                        break;
                    case OPTION_ENCRYPTIONKEY:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_ENCRYPTIONKEY);
                        }
                        break;
                    case OPTION_ENCRYPTEDPASSWORDFILE:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_ENCRYPTEDPASSWORDFILE);
                        }
                        break;
                    case OPTION_OUTPUTPATH:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_OUTPUTPATH);
                        }
                        break;
                    case OPTION_PASSWORD:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_PASSWORD);
                        }
                        break;
                    case OPTION_PROXYAUTHENTICATION:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_PROXYAUTHENTICATION);
                        }
                        break;
                    case OPTION_RESTOREDEFAULTS:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_RESTOREDEFAULTS);
                        }
                        break;
                    case OPTION_AUTOSUSPENDBITLOCKER:
                        {
                            regexPattern = GetOptRegexPattern(OPTION_AUTOSUSPENDBITLOCKER);
                        }
                        break;
                    default:
                        {
                            if (isHelpCommand)
                            {
                                Program.DisplayHelp();
                            }
                            else
                            {
                                CliLog.LogInfo(String.Format("Invalid option provided: '{0}'.", opt), null, true, true);
                            }

                            return false;
                        }
                }

                if (!IsValidMatch(opt, regexPattern))
                {
                    if (isHelpCommand)
                    {
                        Program.DisplayHelp();
                    }
                    else
                    {
                        CliLog.LogInfo(String.Format("Invalid option provided: '{0}'.", opt), true, true);
                    }

                    return false;
                }

                // This comes after the name checks, so an unknown option is reported as invalid
                // rather than as unsupported.
                if (!IsSupportedOption(command, opt))
                {
                    if (isHelpCommand)
                    {
                        Program.DisplayHelp();
                    }
                    else
                    {
                        CliLog.LogInfo(
                            String.Format(
                                "Unsupported option '{0}' is provided for the command '{1}'.", opt, command.Command), 
                                true, 
                                true);
                    }

                    return false;
                }


                // The value is null when the token had no "=", and an empty string when nothing
                // followed the "=".
                string value = command.CommandOption[opt];
                string detailedErrorMessage = null;
                if (!IsValidOptionValue(opt, value, out detailedErrorMessage))
                {
                    if (isHelpCommand)
                    {
                        Program.DisplayHelp();
                    }
                    else if (detailedErrorMessage != null)
                    {
                        // The value goes only into the debug log line, and for these five secret
                        // options it is replaced by asterisks.
                        string optionName = opt.Substring(1).ToLowerInvariant();
                        bool isSecretOption = optionName == OPTION_PASSWORD ||
                                              optionName == OPTION_BIOSPSWD ||
                                              optionName == OPTION_PROXYPASSWORD ||
                                              optionName == OPTION_ENCRYPTIONKEY ||
                                              optionName == OPTION_ENCRYPTEDPASSWORD;

                        string debugDetailMsg =
                            string.Format(
                                "The value '{0}' provided for option '{1}' is not valid.",
                                isSecretOption ? "********" : value,
                                opt);

                        CliLog.LogDebug(
                            debugDetailMsg,
                            null);

                        CliLog.LogInfo(
                            detailedErrorMessage, 
                            true, 
                            true);
                        Program.Exit(ReturnCodes.ParseInvalidOptionDataError);
                    }
                    else
                    {
                        // Reached when a check failed without a detailed message, as with the
                        // three update filter options, whose check returns only a bool.
                        string msg =
                            String.Format(
                                "The value provided for option '{0}' is not valid.",
                                opt);

                        CliLog.LogInfo(
                            msg, 
                            true, 
                            true);
                        Program.Exit(ReturnCodes.ParseInvalidOptionDataError);
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only silent, scheduleManual, scheduleAuto and restoreDefaults may appear without
        /// "=value". Every other name needs a value, including names not known here, and comparison
        /// ignores case.
        /// </summary>
        private static bool IsValueRequired(string option)
        {
            // Note that the param for this function is not expected to have a leading dash.
            // Some options may flip their meaning between enable/disable/reset
            // depending on the usage
            // So it might appear odd that 'disable' is set to be required
            // for options such as the one for auto suspend bitlocker

            if (OPTION_SILENT.Equals(option, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (OPTION_SCHEDULE_MANUAL.Equals(option, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (OPTION_SCHEDULE_AUTO.Equals(option, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (OPTION_RESTOREDEFAULTS.Equals(option, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates one option's value and returns false, usually with a message, when it is
        /// unacceptable. option keeps its "-" and is used in messages, while optionName is the bare
        /// lower-case name used for the switch. Proxy-related cases also record state in the static
        /// fields for ValidateCustomProxy.
        /// </summary>
        private static bool IsValidOptionValue(string option, string value, out string detailedErrorMessage)
        {
            detailedErrorMessage = null;

            string optionName = option.Substring(1).ToLowerInvariant();

            // For some options, a value is optional, so we don't check for null 'value' here  
            if ((value == null) && (IsValueRequired(optionName)))
            {
                detailedErrorMessage = string.Format("The option '{0}' is missing a value.", option);
                return false;
            }

            // Created on every call; only the catalog location and update filter cases use it.
            UpdateConfigureSettings uc = new UpdateConfigureSettings();

            switch (optionName)
            {
                case OPTION_ADR:                    // Options requiring enable/disable 
                case OPTION_REBOOT:
                case OPTION_TELEMETRYCONSENT:
                case OPTION_LOCK:
                case OPTION_AUTOSUSPENDBITLOCKER:
                    {
                        if (!ValidateEnableDisable(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }
                    }
                    break;
                // has a side-effect
                case OPTION_CUSTOMPROXY:
                    {
                        if (!ValidateEnableDisable(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }

                        // Only "enable" asks for the combined proxy check, so
                        // "-customProxy=disable" passes without it.
                        if (ENABLE.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // We must do further validation upon determining 
                            // both proxy host and proxy port values
                            _customProxyValidationNeeded = true;
                        }
                    }
                    break;
                // has a side-effect
                case OPTION_PROXYAUTHENTICATION:
                    {
                        // Unlike customProxy, both enable and disable set the flag for the
                        // combined proxy check.
                        if (!ValidateEnableDisable(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }

                        // We must do further validation upon determining 
                        // both proxy host and proxy port values
                        _customProxyValidationNeeded = true;
                    }
                    break;
                // has a side-effect
                case OPTION_PROXYPORT:
                    {
                        if (!ValidateNotWhitespace(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }

                        // An empty value ("-proxyPort=") passes the whitespace test and skips
                        // parsing, so it neither stores a port nor sets the flag.
                        // "-proxyPort=8080" stores 8080 and sets the flag, while "-proxyPort=http"
                        // fails with the integer message.
                        if (!string.IsNullOrEmpty(value))
                        {
                            int port = 0;
                            if (!int.TryParse(value, out port))
                            {
                                detailedErrorMessage = String.Format("An integer value was expected for option '{0}'", option);
                                return false;
                            }

                            if (!Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.IsPortNumberInRange(port))
                            {
                                detailedErrorMessage = String.Format("The value for option '{0}' should be in the range of {1} to {2}", option, 0, 65535);
                                return false;
                            }

                            // We must do further validation upon determining 
                            // both proxy host and proxy port values
                            _proxyPortOption = port;
                            _customProxyValidationNeeded = true;
                        }
                    }
                    break;
                // has a side-effect
                case OPTION_PROXYHOST:
                    {
                        // Any value that is not white space only is stored as given, including an
                        // empty one, which ValidateCustomProxy then treats as absent.
                        if (!ValidateNotWhitespace(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }

                        // We must do further validation upon determining 
                        // both proxy host and proxy port values
                        _proxyHostOption = value;
                        _customProxyValidationNeeded = true;
                    }
                    break;
                case OPTION_BIOSPSWD:              // Options that must be non-null,
                    {
                        // Null was already rejected because this option requires a value, so here
                        // an empty value passes and a whitespace-only one fails.
                        if (!ValidateNotWhitespace(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }
                    }
                    break;

                // has a side-effect
                case OPTION_PROXYPASSWORD:         // proxy userid and password can be non-null or null 
                case OPTION_PROXYUSERNAME:
                    {
                        // "   " is rejected and "" is accepted; both options set the flag,
                        // although ValidateCustomProxy reads only the host and port fields.
                        if (!ValidateNotWhitespace(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }

                        // We must do further validation upon determining 
                        // both proxy host and proxy port values
                        _customProxyValidationNeeded = true;
                    }
                    break;
                case OPTION_SCHEDULE_ACTION:
                case OPTION_SCHEDULE_WEEKLY:
                case OPTION_SCHEDULE_MONTHLY:
                case OPTION_SCHEDULED_REBOOT:
                case OPTION_ENCRYPTEDPASSWORD:
                    {
                        // These options need real text: null, empty and whitespace-only values all
                        // fail.
                        if (!ValidateNonEmpty(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }
                    }
                    break;

                case OPTION_ENCRYPTIONKEY:
                    {
                        // ValidateKey fills detailedErrorMessage itself when it rejects the key.
                        if (!Torritix.Obviria.FrameworkCore.BlobHelper.ValidateKey(value, out detailedErrorMessage))
                        {
                            return false;
                        }
                    }
                    break;
                
                case OPTION_CATLOC:
                    {
                        string[] errorPaths;
                        // The value may list several locations separated by ";", so
                        // "C:\cat1;D:\cat2" is checked as two paths; the single result code is
                        // turned into an option-specific message.
                        var result = uc.VerifySourceLocationPaths(value.Split(';'), out errorPaths);
                        if (result != FilePathUtility.PathValidationResult.IsValidPath)
                        {
                            detailedErrorMessage = FilePathUtility.GetDetailedErrorMessageForOption(result, option);
                            return false;
                        }

                        break;
                    }

                case OPTION_DVRLIBLOC:
                    {
                        string suppressedErrorDetails;

                        // Each file option passes the extension it expects: .cab here, .xml for
                        // importSettings, .log for outputLog and .txt for encryptedPasswordFile.
                        // The message shown comes from GetDetailedErrorMessageForOption, not from
                        // suppressedErrorDetails.
                        var result = FilePathUtility.ValidateFilePath(
                                                            value,
                                                            out suppressedErrorDetails,
                                                            exceptionIfInvalid: true,
                                                            fileExtension: ".cab");

                        if (result != FilePathUtility.PathValidationResult.IsValidPath)
                        {
                            detailedErrorMessage = FilePathUtility.GetDetailedErrorMessageForOption(result, option);
                            return false;
                        }
                        break;
                    }
                case OPTION_IMPORT:
                    {
                        string suppressedErrorDetails;

                        var result = FilePathUtility.ValidateFilePath(
                                                            value,
                                                            out suppressedErrorDetails,
                                                            exceptionIfInvalid: true,
                                                            fileExtension: ".xml");
                        if (result != FilePathUtility.PathValidationResult.IsValidPath)
                        {
                            detailedErrorMessage = FilePathUtility.GetDetailedErrorMessageForOption(result, option);
                            return false;
                        }
                        break;
                    }
                case OPTION_OUTPUTLOG:
                    {
                        string suppressedErrorDetails;

                        // This is the only path check that passes exceptionIfInvalid as false.
                        var result = FilePathUtility.ValidateFilePath(
                                                            value,
                                                            out suppressedErrorDetails,
                                                            exceptionIfInvalid: false,
                                                            fileExtension: ".log");
                        if (result != FilePathUtility.PathValidationResult.IsValidPath)
                        {
                            detailedErrorMessage = FilePathUtility.GetDetailedErrorMessageForOption(result, option);
                            return false;
                        }
                        break;
                    }
                case OPTION_EXPORT:
                case OPTION_OUTPUTPATH:
                case OPTION_REPORT:
                case OPTION_DOWNLOADLOC:
                    {
                        string suppressedErrorDetails;

                        // These four options take a directory rather than a file. Exceptions
                        // raised during the check go to LogException, which logs them at debug and
                        // info level.
                        var result = FilePathUtility.ValidateDirectoryPath(
                                                             value,
                                                             out suppressedErrorDetails,
                                                             exceptionIfInvalid: true,
                                                             exceptionReporter: exc => LogException(exc)
                                                             );
                        if (result != FilePathUtility.PathValidationResult.IsValidPath)
                        {
                            detailedErrorMessage = FilePathUtility.GetDetailedErrorMessageForOption(result, option);
                            return false;
                        }

                        break;
                    }
                case OPTION_ENCRYPTEDPASSWORDFILE:
                    {
                        string suppressedErrorDetails;

                        var result = FilePathUtility.ValidateFilePath(
                                                            value,
                                                            out suppressedErrorDetails,
                                                            exceptionIfInvalid: true,
                                                            fileExtension: ".txt");

                        if (result != FilePathUtility.PathValidationResult.IsValidPath)
                        {
                            detailedErrorMessage = FilePathUtility.GetDetailedErrorMessageForOption(result, option);
                            return false;
                        }
                        break;
                    }

                case OPTION_UPDATE_TYPE:
                    {
                        // The filter check's bool is returned directly and detailedErrorMessage
                        // stays null, so ValidateIndividualOptions logs its generic "not valid"
                        // message.
                        return uc.VerifyUpdateFilterOptions(Arguments.OPTION_UPDATE_TYPE, value);
                    }

                case OPTION_UPDATE_SEVERITY:
                    {
                        return uc.VerifyUpdateFilterOptions(Arguments.OPTION_UPDATE_SEVERITY, value);
                    }

                case OPTION_UPDATE_DEVICE_CATEGORY:
                    {
                        return uc.VerifyUpdateFilterOptions(Arguments.OPTION_UPDATE_DEVICE_CATEGORY, value);
                    }

                case OPTION_PASSWORD:
                    {
                        // Null, empty and whitespace-only passwords fail before the length is
                        // checked, so Length is never read on null.
                        if (!ValidateNonEmpty(option, value, out detailedErrorMessage))
                        {
                            return false;
                        }

                        if (value.Length > MAX_PLAIN_PASSWORD_LENGTH)
                        {
                            detailedErrorMessage = String.Format("The value provided for option '{0}' is longer than {1} characters", option, MAX_PLAIN_PASSWORD_LENGTH);
                            return false;
                        }
                    }
                    break;

                // Options that must be null
                case OPTION_SCHEDULE_AUTO:
                case OPTION_SCHEDULE_MANUAL:
                case OPTION_SILENT:
                case OPTION_RESTOREDEFAULTS:
                    {
                        // Any value is rejected, even an empty one: "-silent" passes, while
                        // "-silent=" fails with "does not require a value".
                        if (value != null)
                        {
                            detailedErrorMessage = String.Format("The option '{0}' does not require a value.", option);
                            return false;
                        }
                    }
                    break;

                default:
                    {
                        // This should not be hit unless the above switch is missing an option.
                        if (value == null)
                        {
                            return false;
                        }
                        break;
                    }
            }

            return true;
        }

        /// <summary>
        /// Reports an exception raised by a directory check. The whole exception goes to the debug
        /// log, and its message goes to the info log without its last line. Blank messages are
        /// ignored. A message "Access denied." followed by Environment.NewLine and "Path: D:\x" is
        /// logged as "Access denied.", while a message with no newline is logged whole.
        /// </summary>
        private static void LogException(Exception exc)
        {
            string msg = exc.Message;
            if (string.IsNullOrWhiteSpace(msg))
            {
                return;
            }

            CliLog.LogDebug(exc.Message, exc);

            int lastNewLine = msg.LastIndexOf(Environment.NewLine);
            if (lastNewLine >= 0)
            {
                msg = msg.Substring(0, lastNewLine);
            }
            CliLog.LogInfo(msg, false, true);
        }

        /// <summary>
        /// Null fails because it equals neither word, so this also serves as the presence check for
        /// these options.
        /// </summary>
        private static bool ValidateEnableDisable(string option, string value, out string detailedErrorMessage)
        {
            detailedErrorMessage = null;

            if (!string.Equals(value, ENABLE, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(value, DISABLE, StringComparison.InvariantCultureIgnoreCase))
            {
                detailedErrorMessage = String.Format("A value of '{0}' or '{1}' was expected for option '{2}'.", ENABLE, DISABLE, option);
                return false;
            }
            return true;
        }

        private static bool ValidateNonEmpty(string option, string value, out string detailedErrorMessage)
        {
            detailedErrorMessage = null;

            // Whitespace-only text such as "  " counts as empty.
            if (string.IsNullOrWhiteSpace(value))
            {
                detailedErrorMessage = String.Format("The value provided for option '{0}' may not be empty.", option);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts null, empty and any value containing a non-space character, and rejects only
        /// values made entirely of white space, such as "   ".
        /// </summary>
        private static bool ValidateNotWhitespace(string option, string value, out string detailedErrorMessage)
        {
            detailedErrorMessage = null;

            // Proxy username and password options are optional, so we check for null-ness as well.
            if (!string.IsNullOrEmpty(value) &&
                string.IsNullOrWhiteSpace(value))
            {
                detailedErrorMessage = String.Format("The value provided for option '{0}' may not be white space.", option);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the command's lowered name in SupportedCommandAndOptions, so /version and /help
        /// return false for any option. For schedule and settings options it also checks the
        /// command's whole option set, and a forbidden combination calls Program.Exit with
        /// ParseInvalidOptionCombinationError instead of returning false.
        /// </summary>
        private static bool IsSupportedOption(CommandInfo command, string opt)
        {
            if (SupportedCommandAndOptions.ContainsKey(command.Command.Substring(1).ToLowerInvariant()))
            {
                List<string> supportedCommandoptions = SupportedCommandAndOptions[command.Command.Substring(1).ToLowerInvariant()];

                // Both the list entry and the given name are compared ignoring case.
                if (supportedCommandoptions.Contains(opt.Substring(1).ToLowerInvariant(), StringComparer.InvariantCultureIgnoreCase))
                {
                    switch (opt.Substring(1).ToLowerInvariant())
                    {
                        case OPTION_SCHEDULE_WEEKLY:
                        case OPTION_SCHEDULE_MONTHLY:
                        case OPTION_SCHEDULE_AUTO:
                        case OPTION_SCHEDULE_MANUAL:
                        case OPTION_IMPORT:
                        case OPTION_EXPORT:
                        case OPTION_LOCK:
                            {
                                if (ContainsUnacceptableConfigureOptions(command, supportedCommandoptions, opt.Substring(1).ToLowerInvariant()))
                                {
                                    CliLog.LogInfo("Invalid combination of switches provided.", false, true);
                                    Program.Exit(ReturnCodes.ParseInvalidOptionCombinationError);
                                }
                            }
                            break;
                    }

                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the command's options break the exclusivity rules. Settings options
        /// (lock, export, import) take priority: if any is present, no second one may be, and the
        /// option being checked may be joined only by -silent and -outputLog. Only when none is
        /// present are the schedule options counted, and more than one of them is forbidden. For
        /// example, "-scheduleWeekly=x -scheduleAuto" gives true, and "-importSettings=a.xml
        /// -outputLog=b.log" gives false.
        /// </summary>
        private static bool ContainsUnacceptableConfigureOptions(CommandInfo command, List<string> supportedCommandoptions, string opt)
        {
            // Dashes are removed and the case lowered so the names can be compared with the
            // option constants, for example "-lockSettings" becomes "locksettings".
            var inputOptions = command.CommandOption.Keys.Select(i => i.Replace("-", string.Empty).ToLowerInvariant()).ToList();
            
            if (inputOptions.Any(inputOpt => MutuallyExclusiveSettingsOptions.Contains(inputOpt, 
                StringComparer.OrdinalIgnoreCase)))
            {
                // Counts the distinct settings options present; lockSettings with exportSettings
                // gives 2 and returns true.
                if (MutuallyExclusiveSettingsOptions.Count(
                        exclusiveOpt => inputOptions.Any(inputOpt => exclusiveOpt.ToLowerInvariant() == inputOpt.ToLowerInvariant())
                        ) > 1)
                {
                    return true;
                }

                // Except also drops repeated names. Once silent and outputlog are removed,
                // anything left besides opt means a mix, e.g. [locksettings, biospassword] has two
                // entries.
                var nonSharedOptions = inputOptions.Except(SharedCommandOptions).ToList();
                if (nonSharedOptions.Count > 1 && nonSharedOptions.Contains(opt))
                {
                    return true;
                }
            }
            else if (inputOptions.Any(inputOpt => MutuallyExclusiveScheduleOptions.Contains(inputOpt,
                StringComparer.OrdinalIgnoreCase)))
            {
                // Counts distinct schedule options; scheduleAuto with scheduleManual gives 2 and
                // returns true.
                if (MutuallyExclusiveScheduleOptions.Count(exclusiveOpt => inputOptions.Any(inputOpt => exclusiveOpt.ToLowerInvariant() == inputOpt.ToLowerInvariant())) > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether an argument/value provided as input is a valid one
        /// via the regex option provided
        /// </summary>
        /// <param name="argText">Argument as inputted</param>
        /// <param name="regexOption">The regex applied on argText</param>
        /// <returns>Boolean value denoting validity</returns>
        public static bool IsValidMatch(string argText, string regexOption)
        {
            // IgnoreCase lets "/Scan" match a pattern built from the lower-case constant;
            // Singleline changes only how "." behaves, and the patterns built in this class
            // contain no ".".
            return Regex.IsMatch(argText, regexOption, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        }

        /// <summary>
        /// Checks that the proxy host and port form a valid proxy address, filling either one from
        /// the stored CustomProxyConfiguration when it was not given as an option. It returns true
        /// when no host is available from either source, or when the address is valid. Otherwise it
        /// logs a message naming where each value came from and calls Program.Exit with
        /// ParseInvalidOptionDataError.
        /// </summary>
        private static bool ValidateCustomProxy()
        {
            var configuration = new Torritix.RALTARIO.CLI.Configuration.CustomProxyConfiguration();

            // These words go into error messages to say whether a value came from the command line
            // or from stored settings.
            var proxyHostSourceAdjective = "specified value";
            var proxyPortSourceAdjective = "specified value";
            // Becomes true once the host or the port came from the command line; when both came
            // from stored settings, an extra lead line is logged before the specific message.
            bool partialOptionsWereProvided = false;

            // See if proxy host option was not provided
            if (string.IsNullOrEmpty(_proxyHostOption))
            {   // Then grab it from the persisted settings
                _proxyHostOption = configuration.Server;
                proxyHostSourceAdjective = "configured value";
            }
            else
            {
                partialOptionsWereProvided = true;
            }

            // If its still not avaialble, then nothing further to process.
            // This is because custom proxy may be being disabled.
            if (string.IsNullOrEmpty(_proxyHostOption))
            {
                // With no host given and none stored there is nothing to combine, so, for example,
                // "-proxyUsername=x" alone passes.
                return true;
            }

            // See if proxy port option was not provided
            if (!_proxyPortOption.HasValue)
            {   // Then grab it from the persisted settings
                _proxyPortOption = configuration.Port;
                // A missing stored port or one of -1 keeps the "specified value" wording, although
                // that value did not come from the command line.
                if (_proxyPortOption.HasValue && (_proxyPortOption != -1))
                {
                    proxyPortSourceAdjective = "configured value";
                }
            }
            else
            {
                partialOptionsWereProvided = true;
            }

            Uri retValue = null;
            // Only the returned code is examined; the built Uri is not kept.
            var result = Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.MakeProxyUri(
                _proxyHostOption, 
                _proxyPortOption,
                exc => CliLog.LogDebug(exc.Message, exc),
                out retValue);

            if (result != Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.ReturnCodes.Successful)
            {
                CliLog.LogDebug(string.Format("The custom proxy settings are not valid. Result = {0}", result), null);
                string message = null;
                switch (result)
                {
                    case Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.ReturnCodes.InvalidOptionForScheme:
                        // For example: "The specified value (myproxy) for option '-proxyhost' is
                        // badly formatted."; the option names appear in their lower-case constant
                        // form, not as the user typed them.
                        message = string.Format("The {0} ({1}) for option '{2}{3}' is badly formatted.", proxyHostSourceAdjective, _proxyHostOption, OPTION_IDENTIFIER, OPTION_PROXYHOST);
                        break;
                    case Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.ReturnCodes.InvalidScheme:
                        message = string.Format("The {0} ({1}) for option '{2}{3}' has an invalid scheme.", proxyHostSourceAdjective, _proxyHostOption, OPTION_IDENTIFIER, OPTION_PROXYHOST);
                        break;
                    case Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.ReturnCodes.HostNamePortMismatch:
                        // Both values and both sources appear, e.g. "The specified value (8080)
                        // for option '-proxyport' conflicts with the configured value (myproxy)
                        // for option '-proxyhost'."
                        message = string.Format("The {0} ({1}) for option '{2}{3}' conflicts with the {4} ({5}) for option '{2}{6}'.", proxyPortSourceAdjective, _proxyPortOption, OPTION_IDENTIFIER, OPTION_PROXYPORT, proxyHostSourceAdjective, _proxyHostOption, OPTION_PROXYHOST);
                        break;
                    case Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.ReturnCodes.InvalidPort:
                        message = string.Format("The {0} ({1}) for option '{2}{3}' is out of range.", proxyPortSourceAdjective, _proxyPortOption, OPTION_IDENTIFIER, OPTION_PROXYPORT);
                        break;
                    case Torritix.Obviria.FrameworkCore.IO.ProxyUriUtility.ReturnCodes.Successful:
                        break;
                    default:
                        // Any other failure code gets this general message.
                        message = "The configured custom proxy options are invalid.";
                        break;
                }

                if (message != null)
                {
                    if (!partialOptionsWereProvided)
                    {
                        CliLog.LogInfo("Unable configure custom proxy settings.", false, true);
                    }

                    CliLog.LogInfo(message, true, true);
                }
                
                // Called for every unsuccessful result, after the messages are logged.
                Program.Exit(ReturnCodes.ParseInvalidOptionDataError);
            }

            return true;
        }
    }
}
