using System;

namespace Torritix.Obviria.UserSettings.Configuration.Constants
{
    /// <summary>
    /// What the update event does when it comes due.
    /// </summary>
    public enum ScheduleActions
    {
        NotifyAvailableUpdates = 0,

        DownloadAndNotify = 1,

        DownloadInstallAndNotify = 2
    }
}
