using System;

namespace Torritix.Obviria.ServiceShell.Logger
{
    /// <summary>
    /// The levels that activity-log entries carry in their 'level' element: Normal for installed
    /// updates, Diagnostic for notifications and errors, Debug for developer entries.
    /// </summary>
    public sealed class CustomLevel
    {
        public static readonly CustomLevel Normal = new CustomLevel("Normal");
        public static readonly CustomLevel Diagnostic = new CustomLevel("Diagnostic");
        public static readonly CustomLevel Debug = new CustomLevel("Debug");

        private CustomLevel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
