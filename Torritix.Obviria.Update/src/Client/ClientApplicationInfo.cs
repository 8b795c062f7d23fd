using System;
using Torritix.Obviria.FrameworkCore.ApplicationModel;

namespace Torritix.Obviria.Update.Client
{
    /// <summary>
    /// The clients of the update engine.
    /// </summary>
    public static class ClientApplicationInfo
    {
        /// <summary>
        /// The desktop program.
        /// </summary>
        public static ApplicationInfo GetRALTARIOAppInfo()
        {
            return new ApplicationInfo("Torritix.RALTARIO");
        }
    }
}
