/*
 * Exit codes of the program, grouped by number range: general codes 0 to 4, parse errors in the
 * 100s, then one block of a hundred per command, from 500 for /scan to 800 for /applyUpdates.
 */
using System;

namespace Torritix.RALTARIO.CLI
{
    /// <summary>
    /// The exit codes of the command-line program.
    /// </summary>
    public enum ReturnCodes
    {
        Normal = 0,
        /// <summary>
        /// The driver install sets this for an error it does not recognize, such as a fault that is
        /// not an extraction failure.
        /// </summary>
        FatalError = 1,
        RebootPendingError = 2,
        UnsupportedModelError = 3,
        /// <summary>
        /// The driver install returns this only when every driver was installed and the reboot was
        /// left pending instead of restarting.
        /// </summary>
        RebootRequired = 4,

        // The command line could not be parsed.
        ParseNoInputArgumentsError = 100,
        ParseInvalidCommandsProvidedError = 101,
        ParseInvalidDuplicateCommandError = 102,
        ParseInvalidCommandSyntaxError = 103,
        ParseInvalidOptionSyntaxError = 104,
        ParseInvalidOptionsError = 105,
        ParseInvalidOptionDataError = 106,
        ParseInvalidOptionCombinationError = 107,
        ParseInvalidDuplicateOptionError = 108,

        // /scan
        ScanUnableToDetermineUpdatesError = 500,
        ScanCheckForUpdatesCancelledError = 501,
        ScanDownloadError = 502,

        // /configure
        ConfigureSettingsLockedError = 600,

        // /driverInstall
        DriverInstallNotForThisSystemError = 700,
        DriverInstallExtractionError = 701,
        DriverInstallInvalidLibraryError = 702,
        /// <summary>
        /// Set when at least one driver was not installed; it then wins over RebootRequired.
        /// </summary>
        DriverInstallDriverFailedError = 703,
        DriverInstallCancelledError = 704,

        // /applyUpdates
        ApplyUpdatesFailedError = 800,
        ApplyUpdatesCancelledError = 801,
        ApplyUpdatesEncryptedPasswordError = 802
    }
}
