using System;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.RALTARIO.Extensions
{
    /// <summary>
    /// Checks that the settings views share.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Settings controls are editable for an administrator (the settings are kept in the
        /// machine's part of the registry) while the settings are not locked.
        /// </summary>
        public static bool IsControlEnabled()
        {
            return App.IsAdmin && !Settings.General.IsSettingsLocked;
        }
    }
}
