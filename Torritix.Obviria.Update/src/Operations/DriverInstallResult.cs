namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The outcome of installing one driver release: whether the installer ran, installed any
    /// driver package, and asks for a reboot.
    /// </summary>
    public sealed class DriverInstallResult
    {
        public DriverInstallResult()
        {
        }

        public DriverInstallResult(string deviceName, bool isCompleted, bool isInstalled, bool isRebootRequired)
        {
            DeviceName = deviceName;
            IsCompleted = isCompleted;
            IsInstalled = isInstalled;
            IsRebootRequired = isRebootRequired;
        }

        public string DeviceName { get; private set; }

        public bool IsCompleted { get; private set; }

        public bool IsInstalled { get; private set; }

        public bool IsRebootRequired { get; private set; }
    }
}
