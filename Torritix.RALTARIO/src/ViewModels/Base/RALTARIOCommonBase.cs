/*
 * Three WPF view-model bases. The update-filter tab model copies the stored filter choices from
 * Settings.UpdateFilter into bindable flags when it is built. The main model exposes the version
 * text, app-wide change events, the settings command and error reporting, and it can queue a setup
 * dialog. The proxy model loads Settings.General.CustomProxySettings, then cascades enabled and
 * validation flags from UseDefaultProxy and UseAuthentication through private helpers. The many
 * *Enabled getters share Extensions.Common.IsControlEnabled, and App.IsAdmin and
 * App.IsRunningUnattended gate startup behaviour.
 */
using Torritix.Obviria.Logger;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;
using Torritix.App.Core.Configuration;
using Torritix.Clarity.MVVM;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Torritix.RALTARIO.ViewModels.Base
{
    /// <summary>
    /// BaseView Models to handle common operations.
    /// </summary>
    public class UpdateFilterTabViewModelBase : ViewModel, Interface.IUpdateFilterTabViewModel
    {
        #region Private Members
        /// <summary>
        /// Left null until the FilterApplicableModeCommand getter first runs.
        /// </summary>
        private DelegateCommand<FilterApplicableModes> _filterApplicableModeCommand;
        /// <summary>
        /// Backing value for FilterApplicableMode; the constructor seeds it from
        /// Settings.UpdateFilter, and FilterApplicableModeChanged may replace it.
        /// </summary>
        private FilterApplicableModes _filterApplicableMode;

        /// <summary>
        /// Recommended-level flags, copied from Settings.UpdateFilter.RecommendedLevel in the
        /// constructor; no code in this class writes them back to settings.
        /// </summary>
        private bool _isCriticalUpdatesSelected;
        private bool _isRecommendedUpdatesSelected;
        private bool _isOptionalUpdatesSelected;

        /// <summary>
        /// Update-type flags, copied from Settings.UpdateFilter.UpdateType in the constructor.
        /// </summary>
        private bool _isDriverSelected;
        private bool _isApplicationSelected;
        private bool _isBiosSelected;
        private bool _isFirmwareSelected;
        private bool _isUtilitySelected;
        private bool _isUpdateTypeOtherSelected;

        /// <summary>
        /// Device-category flags, copied from Settings.UpdateFilter.DeviceCategory in the
        /// constructor.
        /// </summary>
        private bool _isAudioSelected;
        private bool _isChipsetSelected;
        private bool _isInputSelected;
        private bool _isNetworkSelected;
        private bool _isStorageSelected;
        private bool _isVideoSelected;
        private bool _isDeviceCategoryOtherSelected;

        /// <summary>
        /// Starts false, and only the MandatoryFilterTextIsVisible setter changes it.
        /// </summary>
        private bool _mandatoryFilterTextIsVisible;

        /// <summary>
        /// Gets or sets Filter Applicable Mode
        /// </summary>
        public FilterApplicableModes FilterApplicableMode
        {
            get
            {
                return _filterApplicableMode;
            }
            set
            {
                SetProperty(ref _filterApplicableMode, value, "FilterApplicableMode");
            }
        }

        /// <summary>
        /// No backing field, so the check is re-evaluated on every read. A binding picks up a new
        /// value only when it reads the property again. The same holds for every *Enabled getter in
        /// this class.
        /// </summary>
        public bool IsFilterApplicableModeEnabled
        {
            get
            {
                return Extensions.Common.IsControlEnabled();
            }
        }

        public ICommand FilterApplicableModeCommand
        {
            get
            {
                // Built on the first read, and that same instance is returned afterwards, so every
                // binding shares one command.
                if (_filterApplicableModeCommand == null)
                    _filterApplicableModeCommand = new DelegateCommand<FilterApplicableModes>(FilterApplicableModeChanged);

                return _filterApplicableModeCommand;
            }
        }

        /// <summary>
        /// The three recommended-level getters share one check, so they are always enabled or
        /// disabled together.
        /// </summary>
        public bool IsCriticalUpdatesEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsRecommendedUpdatesEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsOptionalUpdatesEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsCriticalUpdatesSelected
        {
            get { return _isCriticalUpdatesSelected; }
            set { SetProperty(ref _isCriticalUpdatesSelected, value, "IsCriticalUpdatesSelected"); }
        }

        public bool IsRecommendedUpdatesSelected
        {
            get { return _isRecommendedUpdatesSelected; }
            set { SetProperty(ref _isRecommendedUpdatesSelected, value, "IsRecommendedUpdatesSelected"); }
        }

        public bool IsOptionalUpdatesSelected
        {
            get { return _isOptionalUpdatesSelected; }
            set { SetProperty(ref _isOptionalUpdatesSelected, value, "IsOptionalUpdatesSelected"); }
        }

        /// <summary>
        /// Each update-type getter makes the same call as the recommended-level ones, so every
        /// checkbox in the tab follows one rule.
        /// </summary>
        public bool IsDriverSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsApplicationSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsBiosSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsFirmwareSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsUtilitySelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsUpdateTypeOtherSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsDriverSelected
        {
            get { return _isDriverSelected; }
            set { SetProperty(ref _isDriverSelected, value, "IsDriverSelected"); }
        }

        public bool IsApplicationSelected
        {
            get { return _isApplicationSelected; }
            set { SetProperty(ref _isApplicationSelected, value, "IsApplicationSelected"); }
        }

        public bool IsBiosSelected
        {
            get { return _isBiosSelected; }
            set { SetProperty(ref _isBiosSelected, value, "IsBiosSelected"); }
        }

        public bool IsFirmwareSelected
        {
            get { return _isFirmwareSelected; }
            set { SetProperty(ref _isFirmwareSelected, value, "IsFirmwareSelected"); }
        }

        public bool IsUtilitySelected
        {
            get { return _isUtilitySelected; }
            set { SetProperty(ref _isUtilitySelected, value, "IsUtilitySelected"); }
        }

        public bool IsUpdateTypeOtherSelected
        {
            get { return _isUpdateTypeOtherSelected; }
            set { SetProperty(ref _isUpdateTypeOtherSelected, value, "IsUpdateTypeOtherSelected"); }
        }

        public bool IsAudioSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsChipsetSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsInputSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsNetworkSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsStorageSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsVideoSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsDeviceCategoryOtherSelectedEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public bool IsAudioSelected
        {
            get { return _isAudioSelected; }
            set { SetProperty(ref _isAudioSelected, value, "IsAudioSelected"); }
        }

        public bool IsChipsetSelected
        {
            get { return _isChipsetSelected; }
            set { SetProperty(ref _isChipsetSelected, value, "IsChipsetSelected"); }
        }

        public bool IsInputSelected
        {
            get { return _isInputSelected; }
            set { SetProperty(ref _isInputSelected, value, "IsInputSelected"); }
        }

        public bool IsNetworkSelected
        {
            get { return _isNetworkSelected; }
            set { SetProperty(ref _isNetworkSelected, value, "IsNetworkSelected"); }
        }

        public bool IsStorageSelected
        {
            get { return _isStorageSelected; }
            set { SetProperty(ref _isStorageSelected, value, "IsStorageSelected"); }
        }

        public bool IsVideoSelected
        {
            get { return _isVideoSelected; }
            set { SetProperty(ref _isVideoSelected, value, "IsVideoSelected"); }
        }

        public bool IsDeviceCategoryOtherSelected
        {
            get { return _isDeviceCategoryOtherSelected; }
            set { SetProperty(ref _isDeviceCategoryOtherSelected, value, "IsDeviceCategoryOtherSelected"); }
        }

        public bool MandatoryFilterTextIsVisible
        {
            get
            {
                return _mandatoryFilterTextIsVisible;

            }
            set { SetProperty(ref _mandatoryFilterTextIsVisible, value, "MandatoryFilterTextIsVisible"); }
        }
        #endregion

        #region Ctor
        /// <summary>
        /// Each stored value goes through its property setter, so SetProperty runs once per flag.
        /// The setters have no other side effects, so the order of these assignments does not
        /// matter.
        /// </summary>
        public UpdateFilterTabViewModelBase()
        {
            FilterApplicableMode = Settings.UpdateFilter.FilterApplicableMode;
            IsCriticalUpdatesSelected = Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected;
            IsRecommendedUpdatesSelected = Settings.UpdateFilter.RecommendedLevel.IsRecommendedUpdatesSelected;
            IsOptionalUpdatesSelected = Settings.UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected;
            IsDriverSelected = Settings.UpdateFilter.UpdateType.IsDriverSelected;
            IsApplicationSelected = Settings.UpdateFilter.UpdateType.IsApplicationSelected;
            IsBiosSelected = Settings.UpdateFilter.UpdateType.IsBiosSelected;
            IsFirmwareSelected = Settings.UpdateFilter.UpdateType.IsFirmwareSelected;
            IsUtilitySelected = Settings.UpdateFilter.UpdateType.IsUtilitySelected;
            IsUpdateTypeOtherSelected = Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected;
            IsAudioSelected = Settings.UpdateFilter.DeviceCategory.IsAudioSelected;
            IsChipsetSelected = Settings.UpdateFilter.DeviceCategory.IsChipsetSelected;
            IsInputSelected = Settings.UpdateFilter.DeviceCategory.IsInputSelected;
            IsNetworkSelected = Settings.UpdateFilter.DeviceCategory.IsNetworkSelected;
            IsStorageSelected = Settings.UpdateFilter.DeviceCategory.IsStorageSelected;
            IsVideoSelected = Settings.UpdateFilter.DeviceCategory.IsVideoSelected;
            IsDeviceCategoryOtherSelected = Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Called by FilterApplicableModeCommand with the command parameter. The comparison skips
        /// the setter when the mode is unchanged; if the current mode is already A, passing A
        /// leaves the property untouched.
        /// </summary>
        private void FilterApplicableModeChanged(FilterApplicableModes mode)
        {
            if (mode != FilterApplicableMode)
                FilterApplicableMode = mode;
        }
        #endregion
    }

    /// <summary>
    /// Main View model base class.
    /// </summary>
    public class MainViewModelBase : ViewModel, Interface.IMainViewModel
    {
        #region Private members
        private DelegateCommand _settingsCmd;
        /// <summary>
        /// Static, so every instance shares it; only ApplicationError writes to it.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MainViewModelBase));
        #endregion

        #region Public members
        public string Version
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version; 
                return $"v {version.Major.ToString()}.{version.Minor.ToString()}";
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Instance event; only subscribers on this particular view-model hear
        /// SystemInventoryChanged.
        /// </summary>
        public event EventHandler OnSystemInventoryChanged;
        /// <summary>
        /// Static, so subscribers are shared across all instances. A subscribed handler stays
        /// referenced until it is removed.
        /// </summary>
        public static event EventHandler OnDownloadFilterChanged;
        public static event EventHandler OnAdvancedDriverRestoreIsAvailableChanged;
        #endregion

        #region Ctor

        public MainViewModelBase()
        {
            // The setup dialog is queued only if the config flag is set, the app is not running
            // unattended and the user is an admin.
            if (Dispatcher.CurrentDispatcher != null && RALTARIOCfg.ShowSetupPopup && !App.IsRunningUnattended && App.IsAdmin)
            {
                // Queued at Loaded priority instead of being shown inside the constructor, so the
                // dialog opens after the dispatcher has handled layout and loading work.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => LaunchSetup()));
            }
        }

        #endregion

        #region Public methods

        public void SystemInventoryChanged(object sender)
        {
            // The null check skips raising when nobody is subscribed. The sender is passed through
            // unchanged, and a fresh EventArgs is made on each call.
            if (OnSystemInventoryChanged != null)
            {
                OnSystemInventoryChanged(sender, new EventArgs());
            }
        }

        public static void DownloadFilterChanged(object sender)
        {
            // Static raiser, so it reaches handlers attached through any instance.
            if (OnDownloadFilterChanged != null)
            {
                OnDownloadFilterChanged(sender, new EventArgs());
            }
        }

        public static void AdvancedDriverRestoreIsAvailableChanged(object sender)
        {
            if (OnAdvancedDriverRestoreIsAvailableChanged != null)
            {
                OnAdvancedDriverRestoreIsAvailableChanged(sender, new EventArgs());
            }
        }

        private void LaunchSetup()
        {
            // Focuses the main window first so the modal dialog opens over it. ShowDialog blocks
            // until the setup view closes.
            MainWindow.Instance.Focus();
            new Views.SetupView().ShowDialog();
        }

        #endregion

        #region Public Properties
        public ICommand SettingsCommand
        {
            get
            {
                if (_settingsCmd == null)
                    _settingsCmd = new DelegateCommand(DoLaunchSettings, CanLaunchSettings);

                return _settingsCmd;
            }
        }

        public static void LaunchSettings()
        {
            // Runs the same launch routine as SettingsCommand but does not consult
            // CanLaunchSettings.
            DoLaunchSettings();
        }

        private static void DoLaunchSettings()
        {
            // Clears the unattended flag before opening the UI.
            App.IsRunningUnattended = false;
            // Passing false means the show-password toggle on both settings pages is enabled only
            // when their stored password is empty.
            App.Current.ViewModelLocator.BIOSSettingsViewModel.EnableShowPassword(false);
            App.Current.ViewModelLocator.ProxySettingsViewModel.EnableShowPassword(false);
            // Modal, so control returns here only after the settings view closes.
            new Torritix.RALTARIO.Views.SettingsView().ShowDialog();
        }

        private static bool CanLaunchSettings()
        {
            // Reads the update view-model's progress flag each time the command asks.
            return !App.Current.ViewModelLocator.UpdateViewModel.IsUpdateOperationInProgress;
        }

        #endregion

        #region Error Methods
        // Reports application errors; a fatal error shuts the application down.
        public void ApplicationError(Torritix.GUI.Core.Constants.ApplicationErrorType type = Torritix.GUI.Core.Constants.ApplicationErrorType.Default, bool alert = true)
        {
            try
            {
                // The resource key depends on the error type. FindResource throws if the key is
                // missing, and the cast throws if the resource is not a string; both land in the
                // catch below.
                string errorMsg = (string)(App.Current.FindResource(type == Torritix.GUI.Core.Constants.ApplicationErrorType.Fatal ? "localLogApplicationFatalError" : "localLogApplicationError"));
                // Fatal errors always show a box. For example, Default with alert=false shows
                // nothing, while Fatal with alert=false still shows one.
                if (alert || (type == Torritix.GUI.Core.Constants.ApplicationErrorType.Fatal))
                {
                    // With no main window, no box is shown and the error type alone decides what
                    // happens next.
                    if (App.Current.MainWindow != null)
                    {
                        var titleMsg = (string)(App.Current.FindResource(
                            type == Torritix.GUI.Core.Constants.ApplicationErrorType.Fatal
                                ? "localFatalApplicationError"
                                : "localApplicationActionError"));
                        Clarity.Controls.Torritix_MessageBox.Show(titleMsg, errorMsg, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the finally block still runs.
                _logger.Error("Application Error exception", ex);
            }
            finally
            {
                // Because this sits in finally, a fatal error shuts the app down with exit code 2
                // even if building or showing the message failed.
                if (type == Torritix.GUI.Core.Constants.ApplicationErrorType.Fatal)
                {
                    try
                    {
                        App.Current.Shutdown(2);
                    }
                    catch (Exception ex)
                    {
                        // A failed shutdown is logged only, so the method never throws.
                        _logger.Error("Application Error exception", ex);
                    }
                }
            }
        }
        #endregion
    }


    /// <summary>
    ///  View model for Proxy Settings page.
    /// </summary>
    public class ProxySettingsViewModelBase : Torritix.Clarity.MVVM.ViewModel, Interface.IProxySettingsViewModel
    {
        #region Private Members
        private Boolean _useAuthentication;
        private Boolean _useDefaultProxy;
        private Boolean _useCustomProxy;
        /// <summary>
        /// Filled from the stored password in the constructor. A null or empty value makes
        /// EnableShowPassword turn the toggle on.
        /// </summary>
        private System.Security.SecureString _password;
        /// <summary>
        /// Null means no port; a stored value of DefaultPortIndicator is turned into null in the
        /// constructor.
        /// </summary>
        private Int32? _port;
        private String _server = string.Empty;
        private string _userName = string.Empty;
        private Boolean _serverEnabled;
        private Boolean _portEnabled;
        private Boolean _useAuthenticationEnabled;
        private Boolean _useAuthenticationIsEnabled;
        private Boolean _showPasswordIsEnabled;
        private bool _mandatoryServerTextIsEnabled;
        private bool _mandatoryUnameTextIsEnabled;
        private bool _validatePortIsEnabled;
        private bool _validateServerIsEnabled;
        /// <summary>
        /// Created the first time the UseDefaultProxyCommand getter runs.
        /// </summary>
        private Clarity.MVVM.DelegateCommand<bool> _delegateDefaultProxy;
        #endregion

        #region Public Members
        /// <summary>
        /// Marks "no port" in stored settings; the constructor maps it to a null Port.
        /// </summary>
        public int DefaultPortIndicator => -1;

        public Boolean ShowPasswordIsEnabled
        {
            get { return _showPasswordIsEnabled; }
            set { SetProperty(ref _showPasswordIsEnabled, value, "ShowPasswordIsEnabled"); }
        }

        public Boolean UseAuthentication
        {
            get
            {
                return _useAuthentication;
            }
            set
            {
                // The extra name passed alongside UseAuthentication is UseAuthenticationIsEnabled,
                // whose value the helpers below recompute.
                SetProperty(ref _useAuthentication, value, "UseAuthentication", "UseAuthenticationIsEnabled");
                // This cascade runs on every assignment, even when the value is unchanged.
                if (_useAuthentication)
                    AuthenticationDetailsEnabled();
                else
                    AuthenticationDetailsDisabled();
            }
        }

        public bool UseDefaultProxyEnabled
        {
            get { return Extensions.Common.IsControlEnabled(); }
        }

        public Boolean UseDefaultProxy
        {
            get
            {
                return _useDefaultProxy;
            }
            set
            {
                // The extra names cover every enabled flag that the cascade below rewrites.
                SetProperty(ref _useDefaultProxy, value, "UseDefaultProxy", "UseAuthenticationIsEnabled", "UseAuthenticationEnabled", "ServerEnabled", "PortEnabled");
                // True disables the custom proxy fields; false re-enables them under the shared
                // control check.
                if (_useDefaultProxy)
                    CustomProxySettingsDisabled();
                else
                    CustomProxySettingsEnabled();
            }
        }

        public System.Windows.Input.ICommand UseDefaultProxyCommand
        {
            get
            {
                if (_delegateDefaultProxy == null)
                    _delegateDefaultProxy = new Clarity.MVVM.DelegateCommand<bool>(UseDefaultProxyChanged);

                return _delegateDefaultProxy;
            }
        }

        public void EnableShowPassword(bool isUserTyping)
        {
            // Example: a null or empty password gives true; a 5-character password gives false
            // unless isUserTyping is true.
            ShowPasswordIsEnabled = (Password == null || Password.Length <= 0) || isUserTyping;
        }

        public Boolean UseCustomProxy
        {
            get
            {
                return _useCustomProxy;
            }
            set
            {
                SetProperty(ref _useCustomProxy, value, "UseCustomProxy");
            }
        }

        public Boolean ServerEnabled
        {
            get
            {
                return _serverEnabled;
            }
            set
            {
                SetProperty(ref _serverEnabled, value, "ServerEnabled");
            }
        }

        public Boolean PortEnabled
        {
            get
            {
                return _portEnabled;
            }
            set
            {
                SetProperty(ref _portEnabled, value, "PortEnabled");
            }
        }

        public Boolean UseAuthenticationEnabled
        {
            get
            {
                return _useAuthenticationEnabled;
            }
            set
            {
                SetProperty(ref _useAuthenticationEnabled, value, "UseAuthenticationEnabled");
            }
        }

        public Boolean UseAuthenticationIsEnabled
        {
            get
            {
                return _useAuthenticationIsEnabled;
            }
            set
            {
                SetProperty(ref _useAuthenticationIsEnabled, value, "UseAuthenticationIsEnabled");
            }
        }

        public System.Security.SecureString Password
        {
            get
            {
                return _password;
            }
            set
            {
                // Setting the password does not refresh ShowPasswordIsEnabled; callers run
                // EnableShowPassword for that.
                SetProperty(ref _password, value, "Password");
            }
        }

        public Int32? Port
        {
            get
            {
                return _port;
            }
            set
            {
                SetProperty(ref _port, value, "Port");
            }
        }

        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                SetProperty(ref _server, value, "Server");
            }
        }

        public string UserName
        {
            get { return _userName; }
            set
            {
                SetProperty(ref _userName, value, "UserName");
            }
        }

        public bool MandatoryServerTextIsEnabled
        {
            get { return _mandatoryServerTextIsEnabled; }
            set
            {
                SetProperty(ref _mandatoryServerTextIsEnabled, value, "MandatoryServerTextIsEnabled");
            }
        }

        public bool MandatoryUnameTextIsEnabled
        {
            get
            {
                return _mandatoryUnameTextIsEnabled;
            }
            set
            {
                SetProperty(ref _mandatoryUnameTextIsEnabled, value, "MandatoryUnameTextIsEnabled");
            }
        }

        public bool ValidatePortIsEnabled
        {
            get { return _validatePortIsEnabled; }
            set { SetProperty(ref _validatePortIsEnabled, value, "ValidatePortIsEnabled"); }
        }

        public bool ValidateServerIsEnabled
        {
            get { return _validateServerIsEnabled; }
            set { SetProperty(ref _validateServerIsEnabled, value, "ValidateServerIsEnabled"); }
        }

        #endregion

        #region Ctor
        public ProxySettingsViewModelBase()
        {
            // Password must be set first, because the UseAuthentication and UseDefaultProxy
            // setters below call EnableShowPassword, which reads it.
            Password = Clarity.Controls.PasswordManager.ConvertStringToSecureString(Settings.General.CustomProxySettings.ProxyAuthentication.Password);
            UseAuthentication = Settings.General.CustomProxySettings.UseAuthentication;
            UseDefaultProxy = Settings.General.CustomProxySettings.UseDefaultProxy;
            Port = Settings.General.CustomProxySettings.Port;
            // Example: a stored 8080 stays 8080, and a stored -1 becomes null.
            Port = Port == DefaultPortIndicator ? null : Port;
            Server = Settings.General.CustomProxySettings.Server;
            UserName = Settings.General.CustomProxySettings.ProxyAuthentication.UserName;
            // These four lines overwrite the flags the setters above computed, using App.IsAdmin
            // in place of the shared control check, so non-admins start with all custom fields
            // disabled.
            ServerEnabled = !UseDefaultProxy && App.IsAdmin;
            PortEnabled = !UseDefaultProxy && App.IsAdmin;
            UseAuthenticationEnabled = !UseDefaultProxy && App.IsAdmin;
            UseAuthenticationIsEnabled = !UseDefaultProxy && UseAuthentication && App.IsAdmin;
        }

        private void UseDefaultProxyChanged(bool value)
        {
            // Assigning only on a change keeps the setter's cascade from running twice for the
            // same value.
            if (UseDefaultProxy != value) // Used to trigger event
            {
                UseDefaultProxy = value;
            }
            // Runs even when the value did not change, so the command always reapplies the enabled
            // state. Choosing a custom proxy sets UseCustomProxy to true, and nothing in this
            // class resets it.
            if (!UseDefaultProxy)
            {
                UseCustomProxy = true;
                CustomProxySettingsEnabled();
            }
            else
            {
                CustomProxySettingsDisabled();
            }
        }

        #endregion

        #region private methods
        private void CustomProxySettingsEnabled()
        {
            // Gated by UseDefaultProxyEnabled, not App.IsAdmin as in the constructor.
            ServerEnabled = !UseDefaultProxy && UseDefaultProxyEnabled;
            PortEnabled = !UseDefaultProxy && UseDefaultProxyEnabled;
            UseAuthenticationEnabled = !UseDefaultProxy && UseDefaultProxyEnabled;
            // Authentication fields are re-enabled only if authentication was already chosen.
            if (UseAuthentication)
                AuthenticationDetailsEnabled();
        }

        private void AuthenticationDetailsEnabled()
        {
            // Enabled only with a custom proxy selected and the shared check passing.
            UseAuthenticationIsEnabled = !UseDefaultProxy && UseDefaultProxyEnabled;
            EnableShowPassword(false);
        }

        private void CustomProxySettingsDisabled()
        {
            // Both callers run this while UseDefaultProxy is true, so every !UseDefaultProxy here
            // is false, and all fields, required-field markers and server/port validation are
            // switched off.
            ServerEnabled = !UseDefaultProxy;
            PortEnabled = !UseDefaultProxy;
            UseAuthenticationEnabled = !UseDefaultProxy;
            AuthenticationDetailsDisabled();
            MandatoryServerTextIsEnabled = !UseDefaultProxy;
            ValidateServerIsEnabled = !UseDefaultProxy;
            ValidatePortIsEnabled = !UseDefaultProxy;
        }

        private void AuthenticationDetailsDisabled()
        {
            // Its callers either have UseAuthentication false or UseDefaultProxy true, so this
            // expression is false in both paths.
            UseAuthenticationIsEnabled = !UseDefaultProxy && UseAuthentication;
            EnableShowPassword(false);
            // Always cleared here; no code in this class sets it to true.
            MandatoryUnameTextIsEnabled = false;
        }
        #endregion
    }
}
