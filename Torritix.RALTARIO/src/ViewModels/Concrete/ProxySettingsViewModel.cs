using System;
using Torritix.Clarity.Controls;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.RALTARIO.ViewModels.Base;

namespace Torritix.RALTARIO.ViewModels.Concrete
{
    /// <summary>
    /// The proxy tab of the settings dialog.
    /// </summary>
    public class ProxySettingsViewModel : ProxySettingsViewModelBase
    {
        public ProxySettingsViewModel()
        {
            // The custom proxy's radio button shows the stored choice too.
            UseCustomProxy = !UseDefaultProxy;
        }

        /// <summary>
        /// Stores the proxy settings. A custom proxy needs a server and a port of 0 to 65535,
        /// and its authentication a user name; otherwise the mandatory texts show and nothing is
        /// stored.
        /// </summary>
        public bool Save()
        {
            bool serverMissing = !UseDefaultProxy && string.IsNullOrWhiteSpace(Server);
            bool userNameMissing = !UseDefaultProxy && UseAuthentication && string.IsNullOrWhiteSpace(UserName);
            MandatoryServerTextIsEnabled = serverMissing;
            MandatoryUnameTextIsEnabled = userNameMissing;
            if (serverMissing || userNameMissing || (!UseDefaultProxy && Port.HasValue && (Port < 0 || Port > 65535)))
            {
                return false;
            }

            Settings.General.CustomProxySettings.UseDefaultProxy = UseDefaultProxy;
            Settings.General.CustomProxySettings.Server = Server ?? string.Empty;
            Settings.General.CustomProxySettings.Port = Port ?? DefaultPortIndicator;
            Settings.General.CustomProxySettings.UseAuthentication = UseAuthentication;
            Settings.General.CustomProxySettings.ProxyAuthentication.UserName = UserName ?? string.Empty;
            Settings.General.CustomProxySettings.ProxyAuthentication.Password = PasswordManager.ConvertSecureStringToString(Password);
            return true;
        }
    }
}
