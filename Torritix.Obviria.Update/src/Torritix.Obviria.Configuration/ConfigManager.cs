using System;
using System.Collections.Generic;
using System.Reflection;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// Binds the ConfigValue properties of a static configuration class to a storage.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Binds every static ConfigValue property of the class to the storage. Each key is the
        /// property's path below the class, such as "IgnoreList.InstalledUpdateJson".
        /// </summary>
        /// <param name="configType">The static configuration class.</param>
        /// <param name="storage">Where the values are read and written.</param>
        /// <param name="includeNested">Whether the nested classes are bound too.</param>
        public static void Configure(Type configType, IConfigStorage storage, bool includeNested)
        {
            Configure(configType, storage, includeNested, string.Empty);
        }

        /// <summary>
        /// Every static ConfigValue property of the class and of its nested classes.
        /// </summary>
        public static List<IConfigValue> GetValues(Type configType)
        {
            List<IConfigValue> values = new List<IConfigValue>();
            foreach (PropertyInfo property in configType.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(ConfigValue<>))
                {
                    values.Add((IConfigValue)property.GetValue(null));
                }
            }

            foreach (Type nestedType in configType.GetNestedTypes(BindingFlags.Public))
            {
                values.AddRange(GetValues(nestedType));
            }

            return values;
        }

        private static void Configure(Type configType, IConfigStorage storage, bool includeNested, string prefix)
        {
            foreach (PropertyInfo property in configType.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(ConfigValue<>))
                {
                    object configValue = property.GetValue(null);
                    property.PropertyType.GetProperty("Name").SetValue(configValue, prefix + property.Name);
                    property.PropertyType.GetProperty("Storage", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(configValue, storage);
                }
            }

            if (includeNested)
            {
                foreach (Type nestedType in configType.GetNestedTypes(BindingFlags.Public))
                {
                    Configure(nestedType, storage, true, prefix + nestedType.Name + ".");
                }
            }
        }
    }
}
