using System;

namespace Torritix.Obviria.UserSettings.Configuration.Constants
{
    /// <summary>
    /// How the update event of the scheduler recurs.
    /// </summary>
    public enum ScheduleModes
    {
        /// <summary>
        /// Every few days, as the program chooses.
        /// </summary>
        Auto = 0,

        /// <summary>
        /// No update event: the user checks for updates.
        /// </summary>
        Manual = 1,

        Weekly = 2,

        Monthly = 3
    }
}
