using System;
using System.Security;
using Torritix.Clarity.Controls;
using Torritix.Clarity.MVVM;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.RALTARIO.ViewModels.Concrete
{
    /// <summary>
    /// The BIOS password tab of the settings dialog: the password handed to BIOS updates.
    /// </summary>
    public class BIOSSettingsViewModel : ViewModel
    {
        private SecureString _password;
        private bool _showPasswordIsEnabled;

        public BIOSSettingsViewModel()
        {
            Password = PasswordManager.ConvertStringToSecureString(Settings.General.BiosPassword);
            EnableShowPassword(false);
        }

        public SecureString Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value, "Password"); }
        }

        public bool PasswordIsEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool ShowPasswordIsEnabled
        {
            get { return _showPasswordIsEnabled; }
            set { SetProperty(ref _showPasswordIsEnabled, value, "ShowPasswordIsEnabled"); }
        }

        /// <summary>
        /// As for the proxy password: a stored password cannot be revealed, one being typed can.
        /// </summary>
        public void EnableShowPassword(bool isUserTyping)
        {
            ShowPasswordIsEnabled = (Password == null || Password.Length <= 0) || isUserTyping;
        }

        public void Save()
        {
            Settings.General.BiosPassword = PasswordManager.ConvertSecureStringToString(Password);
        }
    }
}
