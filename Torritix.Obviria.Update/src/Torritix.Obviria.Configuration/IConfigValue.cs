using System;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// A configuration value seen without its type, as ConfigManager.GetValues lists them.
    /// </summary>
    public interface IConfigValue
    {
        /// <summary>
        /// The key in the storage.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The value as invariant text; setting it converts the text to the value's type and
        /// stores it.
        /// </summary>
        string Text { get; set; }

        /// <summary>
        /// Stores the default value.
        /// </summary>
        void RestoreDefault();
    }
}
