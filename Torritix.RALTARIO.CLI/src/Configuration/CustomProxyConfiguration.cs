using System;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.RALTARIO.CLI.Configuration
{
    /// <summary>
    /// The custom proxy server and port stored in the user settings.
    /// </summary>
    public class CustomProxyConfiguration
    {
        public string Server
        {
            get { return Settings.General.CustomProxySettings.Server; }
        }

        /// <summary>
        /// -1 when no port is stored.
        /// </summary>
        public int? Port
        {
            get { return Settings.General.CustomProxySettings.Port; }
        }
    }
}
