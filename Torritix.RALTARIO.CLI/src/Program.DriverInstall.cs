/*
 * Runs /driverInstall. The driver library comes from the option or, failing that, the stored
 * setting. The command is rejected when neither gives a path. Otherwise DriverInstallConsole runs
 * with the path and the reboot consent.
 */
using System;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.RALTARIO.CLI.Log;
using Torritix.RALTARIO.CLI.Operations;

namespace Torritix.RALTARIO.CLI
{
    public static partial class Program
    {
        /// <summary>
        /// Runs /driverInstall with the cab of -driverLibraryLocation, else the stored one;
        /// -reboot=enable allows a restart.
        /// </summary>
        private static void RunDriverInstall(CommandInfo command)
        {
            string driverLibraryLocation = GetOptionValue(command, Arguments.OPTION_DVRLIBLOC);
            // A missing option and an option given with no value both fall back to the stored
            // location.
            if (string.IsNullOrEmpty(driverLibraryLocation))
            {
                driverLibraryLocation = Settings.General.DriverLibraryLocation;
            }

            if (string.IsNullOrEmpty(driverLibraryLocation))
            {
                // Neither the command line nor the settings gave a library, so nothing is
                // installed.
                CliLog.LogInfo(string.Format("The command '{0}' requires the option '-driverLibraryLocation'.", command.Command), true, true);
                ReturnCode = ReturnCodes.ParseInvalidOptionsError;
                return;
            }

            // Only -reboot=ENABLE, in any case, gives consent. A missing or other value gives
            // false.
            bool rebootConsent = string.Equals(GetOptionValue(command, Arguments.OPTION_REBOOT), Arguments.ENABLE, StringComparison.OrdinalIgnoreCase);
            new DriverInstallConsole(driverLibraryLocation, rebootConsent).Run();
        }
    }
}
