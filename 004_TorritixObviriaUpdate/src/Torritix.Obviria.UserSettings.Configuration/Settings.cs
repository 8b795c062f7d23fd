using System;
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

            public static class CustomProxySettings
            {
                public static ConfigValue<string> Server { get; set { field.Value = value; } } = new ConfigValue<string>(string.Empty);

                /// <summary>
                /// -1 when no port is set.
                /// </summary>
                public static ConfigValue<int> Port { get; set { field.Value = value; } } = new ConfigValue<int>(-1);
            }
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
