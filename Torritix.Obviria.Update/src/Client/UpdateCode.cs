using System;

namespace Torritix.Obviria.Update.Client
{
    /// <summary>
    /// A catalog code with its display name, such as the component type DRVR (Driver) or the
    /// category NI (Network).
    /// </summary>
    public class UpdateCode
    {
        public UpdateCode(string value, string name)
        {
            Value = value;
            Name = name;
        }

        /// <summary>
        /// The code as the catalog writes it.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// The catalog's display name of the code.
        /// </summary>
        public string Name { get; private set; }
    }
}
