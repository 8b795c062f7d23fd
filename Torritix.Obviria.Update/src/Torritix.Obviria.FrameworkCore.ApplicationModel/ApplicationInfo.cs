using System;

namespace Torritix.Obviria.FrameworkCore.ApplicationModel
{
    /// <summary>
    /// A client of the update engine, by the name it gives the engine.
    /// </summary>
    public class ApplicationInfo
    {
        public ApplicationInfo(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The application name of the engine calls; only it may cancel the operations it starts.
        /// </summary>
        public string Name { get; private set; }
    }
}
