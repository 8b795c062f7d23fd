using System;
using System.Windows;
using Torritix.RALTARIO.ViewModels;

namespace Torritix.RALTARIO.Views
{
    /// <summary>
    /// The settings dialog: update filter, proxy and BIOS password. OK stores the tabs' settings
    /// (and stays open while one of them is incomplete); Cancel drops the edits.
    /// </summary>
    public partial class SettingsView : Window
    {
        public SettingsView()
        {
            InitializeComponent();
            if (MainWindow.Instance != null && MainWindow.Instance.IsVisible)
            {
                Owner = MainWindow.Instance;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            App.Current.ViewModelLocator.ResetSettingsViewModels();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ViewModelLocator locator = App.Current.ViewModelLocator;
            bool saved = locator.ProxySettingsViewModel.Save();
            saved = locator.UpdateFilterTabViewModel.Save() && saved;
            if (saved)
            {
                locator.BIOSSettingsViewModel.Save();
                DialogResult = true;
            }
        }

        private void ProxyPassword_PasswordTyped(object sender, EventArgs e)
        {
            App.Current.ViewModelLocator.ProxySettingsViewModel.EnableShowPassword(true);
        }

        private void BiosPassword_PasswordTyped(object sender, EventArgs e)
        {
            App.Current.ViewModelLocator.BIOSSettingsViewModel.EnableShowPassword(true);
        }
    }
}
