using System;
using System.Windows;
using Torritix.App.Core.Configuration;
using Torritix.RALTARIO.ViewModels.Base;

namespace Torritix.RALTARIO.Views
{
    /// <summary>
    /// The first-run setup dialog: it leads to the settings, and once closed it does not open
    /// again (RALTARIOCfg.ShowSetupPopup).
    /// </summary>
    public partial class SetupView : Window
    {
        public SetupView()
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
            RALTARIOCfg.ShowSetupPopup = false;
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            Close();
            MainViewModelBase.LaunchSettings();
        }
    }
}
