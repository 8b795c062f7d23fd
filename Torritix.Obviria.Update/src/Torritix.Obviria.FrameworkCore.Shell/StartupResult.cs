namespace Torritix.Obviria.FrameworkCore.Shell
{
    /// <summary>
    /// What SingleInstance.Startup found.
    /// </summary>
    public enum StartupResult
    {
        /// <summary>The first instance of the session: it runs.</summary>
        Normal,

        /// <summary>Another instance runs in the session and was handed the arguments: this one ends.</summary>
        AlreadyRunning
    }
}
