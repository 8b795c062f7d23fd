using System;
using Torritix.RALTARIO.ViewModels.Concrete;

namespace Torritix.RALTARIO.ViewModels
{
    /// <summary>
    /// The view models of the program, one of each, made when first asked for (after App has
    /// bound the settings they read). app.xaml holds the locator as "ViewModelLocator".
    /// </summary>
    public class ViewModelLocator
    {
        private MainViewModel _mainViewModel;
        private UpdateViewModel _updateViewModel;
        private ToastResultViewModel _toastResultViewModel;
        private UpdateFilterTabViewModel _updateFilterTabViewModel;
        private ProxySettingsViewModel _proxySettingsViewModel;
        private BIOSSettingsViewModel _biosSettingsViewModel;

        public MainViewModel MainViewModel
        {
            get { return _mainViewModel ?? (_mainViewModel = new MainViewModel()); }
        }

        public UpdateViewModel UpdateViewModel
        {
            get { return _updateViewModel ?? (_updateViewModel = new UpdateViewModel()); }
        }

        public ToastResultViewModel ToastResultViewModel
        {
            get { return _toastResultViewModel ?? (_toastResultViewModel = new ToastResultViewModel()); }
        }

        public UpdateFilterTabViewModel UpdateFilterTabViewModel
        {
            get { return _updateFilterTabViewModel ?? (_updateFilterTabViewModel = new UpdateFilterTabViewModel()); }
        }

        public ProxySettingsViewModel ProxySettingsViewModel
        {
            get { return _proxySettingsViewModel ?? (_proxySettingsViewModel = new ProxySettingsViewModel()); }
        }

        public BIOSSettingsViewModel BIOSSettingsViewModel
        {
            get { return _biosSettingsViewModel ?? (_biosSettingsViewModel = new BIOSSettingsViewModel()); }
        }

        /// <summary>
        /// Drops the settings dialog's view models, so that the next dialog shows the stored
        /// settings again instead of unsaved edits.
        /// </summary>
        public void ResetSettingsViewModels()
        {
            _updateFilterTabViewModel = null;
            _proxySettingsViewModel = null;
            _biosSettingsViewModel = null;
        }
    }
}
