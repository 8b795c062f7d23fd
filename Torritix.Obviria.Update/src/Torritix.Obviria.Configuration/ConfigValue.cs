using System;
using System.ComponentModel;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// One configuration value. Configuration classes declare each value as a static property
    /// whose setter copies the assigned value into the bound instance, so that an assignment of
    /// a plain T (through the implicit conversion) is written to the storage.
    /// </summary>
    public sealed class ConfigValue<T> : IConfigValue
    {
        private T _localValue;

        public ConfigValue(T defaultValue)
        {
            DefaultValue = defaultValue;
            _localValue = defaultValue;
        }

        /// <summary>
        /// The key in the storage; set by ConfigManager.Configure.
        /// </summary>
        public string Name { get; internal set; }

        public T DefaultValue { get; private set; }

        internal IConfigStorage Storage { get; set; }

        /// <summary>
        /// Reads the storage each time, so that a value written by another process is seen.
        /// Without a storage the value lives in memory only.
        /// </summary>
        public T Value
        {
            get
            {
                if (Storage == null)
                {
                    return _localValue;
                }

                string text = Storage.Read(Name);
                if (text == null)
                {
                    return DefaultValue;
                }

                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            set
            {
                _localValue = value;
                if (Storage != null)
                {
                    Storage.Write(Name, TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value));
                }
            }
        }

        public string Text
        {
            get { return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(Value); }
            set { Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value); }
        }

        public void RestoreDefault()
        {
            Value = DefaultValue;
        }

        public override string ToString()
        {
            T value = Value;
            return value == null ? string.Empty : value.ToString();
        }

        public static implicit operator T(ConfigValue<T> configValue)
        {
            return configValue == null ? default(T) : configValue.Value;
        }

        public static implicit operator ConfigValue<T>(T value)
        {
            return new ConfigValue<T>(value);
        }
    }
}
