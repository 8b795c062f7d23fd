using System;
using System.IO;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;

namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// The user's settings, bound to a storage by ConfigManager.Configure.
    /// </summary>
    public static class Settings
    {
        public static class General
        {
            /// <summary>
            /// The catalog locations that /configure stored (';'-separated); empty for the default.
            /// </summary>
            public static ConfigValue<string> CatalogLocation { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

            /// <summary>
            /// The desktop program's log file.
            /// </summary>
            public static ConfigValue<string> ClientLogPathName { get; set { field.Value = value; } } = new ConfigValue<string>(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torritix", "RALTARIO", "RALTARIO.log"));

            /// <summary>
            /// The folder that updates are downloaded to; empty for the default.
            /// </summary>
            public static ConfigValue<string> DownloadLocation { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

            /// <summary>
            /// The driver library (.cab) that /driverInstall installs when none is given.
            /// </summary>
            public static ConfigValue<string> DriverLibraryLocation { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

            public static ConfigValue<bool> IsAdvancedDriverRestoreEnabled { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

            /// <summary>
            /// The password handed to BIOS updates; empty when the BIOS has none.
            /// </summary>
            public static ConfigValue<string> BiosPassword { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

            public static ConfigValue<bool> IsUserConsentGiven { get; set { field.Value = value; } } = new ConfigValue<bool>(false);

            /// <summary>
            /// Whether BitLocker is suspended for a BIOS update.
            /// </summary>
            public static ConfigValue<bool> AutoSuspendBitLocker { get; set { field.Value = value; } } = new ConfigValue<bool>(false);

            /// <summary>
            /// While true, /configure refuses every change but -lockSettings=disable.
            /// </summary>
            public static ConfigValue<bool> IsSettingsLocked { get; set { field.Value = value; } } = new ConfigValue<bool>(false);

            public static class CustomProxySettings
            {
                /// <summary>
                /// False when the custom proxy (Server, Port) is used.
                /// </summary>
                public static ConfigValue<bool> UseDefaultProxy { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<string> Server { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

                /// <summary>
                /// -1 when no port is set.
                /// </summary>
                public static ConfigValue<int> Port { get; set { field.Value = value; } } = new ConfigValue<int>(-1);

                public static ConfigValue<bool> UseAuthentication { get; set { field.Value = value; } } = new ConfigValue<bool>(false);

                public static class ProxyAuthentication
                {
                    public static ConfigValue<string> UserName { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

                    public static ConfigValue<string> Password { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);
                }
            }
        }

        /// <summary>
        /// When the update event of the scheduler comes due and what it does.
        /// </summary>
        public static class Schedule
        {
            public static ConfigValue<ScheduleModes> ScheduleMode { get; set { field.Value = value; } } = new ConfigValue<ScheduleModes>(ScheduleModes.Auto);

            /// <summary>
            /// The day of a Weekly schedule.
            /// </summary>
            public static ConfigValue<DayOfWeek> DayOfWeek { get; set { field.Value = value; } } = new ConfigValue<DayOfWeek>(System.DayOfWeek.Monday);

            /// <summary>
            /// The day (1 to 31) of a Monthly schedule.
            /// </summary>
            public static ConfigValue<int> DayOfMonth { get; set { field.Value = value; } } = new ConfigValue<int>(1);

            /// <summary>
            /// The time of day of a Weekly or Monthly schedule.
            /// </summary>
            public static ConfigValue<TimeSpan> TimeOfDay { get; set { field.Value = value; } } = new ConfigValue<TimeSpan>(new TimeSpan(12, 0, 0));

            public static ConfigValue<ScheduleActions> ScheduleAction { get; set { field.Value = value; } } = new ConfigValue<ScheduleActions>(ScheduleActions.NotifyAvailableUpdates);

            /// <summary>
            /// The minutes to wait before restarting after scheduled updates; 0 for no restart.
            /// </summary>
            public static ConfigValue<int> ScheduledRebootMinutes { get; set { field.Value = value; } } = new ConfigValue<int>(0);
        }

        public static class UpdateFilter
        {
            public static ConfigValue<FilterApplicableModes> FilterApplicableMode { get; set { field.Value = value; } } = new ConfigValue<FilterApplicableModes>(FilterApplicableModes.None);

            public static class UpdateType
            {
                public static ConfigValue<bool> IsBiosSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsFirmwareSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsDriverSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsApplicationSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsUtilitySelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsUpdateTypeOtherSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);
            }

            public static class RecommendedLevel
            {
                public static ConfigValue<bool> IsCriticalUpdatesSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsRecommendedUpdatesSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsOptionalUpdatesSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);
            }

            public static class DeviceCategory
            {
                public static ConfigValue<bool> IsAudioSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsChipsetSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsInputSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsNetworkSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsStorageSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsVideoSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);

                public static ConfigValue<bool> IsDeviceCategoryOtherSelected { get; set { field.Value = value; } } = new ConfigValue<bool>(true);
            }
        }
    }
}
