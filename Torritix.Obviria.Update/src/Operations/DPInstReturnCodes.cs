namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// DPInst's exit code is four bytes, lowest first: driver packages installed, packages copied
    /// to the driver store only, packages that failed, and the status flags (FailedOrRestart).
    /// These are the byte indexes.
    /// </summary>
    internal static class DPInstReturnCodes
    {
        public const int DataSize = 4;
        public const int DriverPkgInstalled = 0;
        public const int DriverPkgsCopied = 1;
        public const int DriverPkgFailed = 2;
        public const int DriverPkgFailedInstallOrRestart = 3;
    }

    /// <summary>
    /// The status byte of DPInst's exit code: 0x80 a package failed to install, 0x40 a restart is
    /// required; both bits together also ask for a restart.
    /// </summary>
    internal enum FailedOrRestart : byte
    {
        DriverPkgSucceeded = 0x00,
        SystemRestartRequired1 = 0x40,
        DriverPkgFailedToInstall = 0x80,
        SystemRestartRequired2 = 0xC0
    }
}
