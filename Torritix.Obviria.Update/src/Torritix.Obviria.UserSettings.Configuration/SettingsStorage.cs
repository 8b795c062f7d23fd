/*
 * Gives the desktop program's user settings store: a new RemoteRegistryStorage over a fixed key
 * under HKEY_LOCAL_MACHINE, created on each read of the property and usable on Windows only.
 */
using System.Runtime.Versioning;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.RemoteStorage;

namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// Where the desktop program keeps the user settings.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class SettingsStorage
    {
        private const string REGISTRY_LOCATION = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\UpdateService\Clients\CommandUpdate\Preferences\Settings";

        public static IConfigStorage RemoteSettingsRegistryStorage
        {
            get { return new RemoteRegistryStorage(REGISTRY_LOCATION); }
        }
    }
}
