using System;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// A place where configuration values are kept as text, one value per key.
    /// </summary>
    public interface IConfigStorage
    {
        /// <summary>
        /// Returns the stored text of the key, or null when the key has no stored value.
        /// </summary>
        string Read(string key);

        void Write(string key, string value);
    }
}
