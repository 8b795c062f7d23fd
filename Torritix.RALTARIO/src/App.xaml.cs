using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Windows.Storage;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.RemoteStorage;
using Torritix.Obviria.Configuration.Selector;
using Torritix.Obviria.Configuration.Storage;
using Torritix.Obviria.FrameworkCore.ApplicationModel;
using Torritix.Obviria.FrameworkCore.RequestHandler;
using Torritix.Obviria.FrameworkCore.Shell;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Logger.Appender;
using Torritix.Obviria.Logger.Filter;
using Torritix.Obviria.Logger.Layout;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.ServiceShell.Core.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Client;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;
using Torritix.App.Core.Configuration;
using Torritix.App.Core.ServiceAccessor;
using Torritix.Clarity.Controls;
using Torritix.RALTARIO.Toast;
using Torritix.RALTARIO.TrayElements;
using Torritix.RALTARIO.ViewModels;
using Torritix.RALTARIO.ViewModels.Base;
using Torritix.RALTARIO.ViewModels.Concrete;
using Torritix.RALTARIO.Views;
using Torritix.GUI.Core.Controls;
using Torritix.GUI.Core.Extensions;
using Torritix.GUI.Core.Interop;
using Torritix.GUI.Core.TrayElements;


namespace Torritix.RALTARIO {
    public sealed class App : Application {
        private bool _contentLoaded;

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }

            _contentLoaded = true;
            DispatcherUnhandledException += Application_DispatcherUnhandledException;
            System.Uri resourceLocater = new System.Uri("/ObveLia;component/app.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [STAThread]
        public static void Main() {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private const String PROCESS_START_MUTEX_NAME = @"Global\TorritixClientSystemUpdate";
        private const String REGISTRY_STORAGE_RALTARIO_CFG_LOCATION = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\UpdateService\Clients\CommandUpdate\Preferences\Cfg";
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(App));
        public static Dictionary<string, string> dictionaryImportedKey = new Dictionary<string, string>();

        private readonly SingleInstance _SingleInstance;

        private readonly UriHandler _toastHandler;
        private StartupEventArgs startupEventArgs;

        public static ApplicationInfo ApplicationInfo {
            get { return ClientApplicationInfo.GetRALTARIOAppInfo(); }
        }

        private enum ExitCode {
            Normal = 0,
            RebootRequired = 1,
            AlreadyRunning = 2,
            InvalidSystem = 3
        }

        private bool ServiceIsRunning {
            get {
                return ServiceHelper.GetServiceRunningStatus("TorritixClientManagementService");
            }
        }
        public static bool IsAdmin {
            get {
                return IsUserAdministrator();
            }
        }
        public static bool IsRunningUnattended { get; set; }
        public static bool IsRunningOutOfBoxExperience { get; set; }
        public static bool IsRunningChainedUpdate { get; set; }

        public string LanguageName { get; set; }

        public ViewModelLocator ViewModelLocator {
            get;
        }

        public static bool IsOEM {
            get {
                return false;
            }
        }

        public String SessionAwareId {
            get {
                using (Process currentProc = Process.GetCurrentProcess()) {
                    return String.Format("RALTARIO-{0}", currentProc.SessionId);
                }
            }
        }

        public static new App Current {
            get {
                return (App)System.Windows.Application.Current;
            }
        }

        public SysTrayIcon SystemTrayIcon { get; set; }
        public static ApplicationInfo AppInfo {
            get {
                return ClientApplicationInfo.GetRALTARIOAppInfo();
            }
        }
        public List<UpdateComponentViewModel> AvailableUpdates { get; set; }

        public Boolean NewUpdatesToDownload { get; set; }
        public Boolean NewUpdatesReadyToApply { get; set; }
        public Boolean SystemRebootScheduled { get; set; }
        public Boolean FirstScanAfterOOBE { get; set; }
        public Boolean MeteredConnection { get; set; }
        public Boolean UpdatesApplied { get; set; }
        public Boolean UpdatesAppliedRequiresReboot { get; set; }
        public Boolean BiosUpdatesRequiresReboot { get; set; }
        public Boolean CanShowMainWindow = true;

        public App() {
            InitializeComponent();

            if (!ServiceIsRunning) {
                DisplaySplash();
            }

            ResourceLookUps.SetupLocalization(Resources, Current, true);
            try {
                var raltarioCfgPathName = "RALTARIOCfg.xml";
                var commonCfgPathName = "Common.cfg";
                
                if (ApplicationRuntime.IsContainerized)
                {
                   GetUWPConfigurationPath(ref raltarioCfgPathName, ref commonCfgPathName);
                }

                ConfigManager.Configure(typeof(RALTARIOCfg),
                    new FirstReadLastWriteSelector(
                        new XmlFileStorage(raltarioCfgPathName),
                        new RemoteRegistryStorage(REGISTRY_STORAGE_RALTARIO_CFG_LOCATION)), true);

                ConfigManager.Configure(typeof(Torritix.Obviria.UserSettings.Configuration.Settings),
                    new FirstReadLastWriteSelector(
                        Torritix.Obviria.UserSettings.Configuration.SettingsStorage.RemoteSettingsRegistryStorage), true);

                ConfigManager.Configure(typeof(CommonCfg),
                    new FirstReadLastWriteSelector(
                        new XmlFileStorage(commonCfgPathName),
                        new RegistryStorage(@"HKLM\SOFTWARE\TORRITIX\UpdateService\Common")), true);

                // The engine runs in this process: its settings (install history, ...) are kept too.
                ConfigManager.Configure(typeof(ServiceCfg), new RegistryStorage(@"HKLM\SOFTWARE\TORRITIX\UpdateService\Service"), true);

                Assembly asm = Assembly.GetAssembly(typeof(App));
                LogManager.Configure(asm, new LogAppender[] {
                    new DebugAppender() {
                        Layout = new SimpleLayout(),
                        FilterList = {
                            new LevelMatchFilter() {
                                LogLevelToMatch = LogLevel.Debug
                            }
                        }
                    },
                    new FileAppender() {
                        File = Torritix.Obviria.UserSettings.Configuration.Settings.General.ClientLogPathName,
                        LockingModel = new FileAppender.InterProcessLock(),
                        Layout = new PatternLayout(CLIENT_PATTERN) {
                            IgnoresException = false
                        },
                        FilterList = {
                            new LevelRangeFilter() {
                                LogLevelMax = LogLevel.Fatal,
                                LogLevelMin = LogLevel.Debug
                            }
                        }
                    }
                });
                _Logger.Info(string.Format("Initialized to use {0}", CommonCfg.BindingMode));
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                ViewModelLocator = (ViewModelLocator)Resources["ViewModelLocator"];

                _SingleInstance = new SingleInstance(PROCESS_START_MUTEX_NAME, SessionAwareId);
                _SingleInstance.ArgumentsReady += new ArgumentsReadyEventHandler(SingleInstance_ArgumentsReady);
                _toastHandler = new UriHandler();
                _toastHandler.AddBinding("toasthandler", new ToastPathHandlerFactory());

                ResourceLookUps.SetupLocalization(Resources, Current, false);
                Torritix_MessageBox.DefaultTitle = this.FindResource("localApplicationTitle") as string;
                Torritix_MessageBox.DefaultIcon = this.FindResource("productIcon") as System.Windows.Media.ImageSource;
                Torritix_MessageBox.OkText = this.FindResource(OKBUTTONTEXT) as string;
                Torritix_MessageBox.CancelText = this.FindResource("localCancelButton") as string;
                Torritix_MessageBox.YesText = this.FindResource("localYesButton") as string;
                Torritix_MessageBox.NoText = this.FindResource("localNoButton") as string;
            } catch (ServiceNotInstalledException) {
                Trace.WriteLine("Service is unavailable. ServiceName: TorritixClientManagementService");
                var appTitle = (string)Current.FindResource("localApplicationTitle");
                var serviceInstallationWarningText = (string)Current.FindResource("localServiceNotFound");
                var serviceInstallationWarningTextBeforeTheLink = serviceInstallationWarningText.Substring(0, serviceInstallationWarningText.LastIndexOf(' '));
                var serviceInstallationWarningTextHyperLink = serviceInstallationWarningText.Substring(serviceInstallationWarningText.LastIndexOf(' ') + 1);
                Torritix_MessageBoxWithLink.ShowMessageWithLink(appTitle, serviceInstallationWarningTextBeforeTheLink, serviceInstallationWarningTextHyperLink, RALTARIOCfg.TorritixCommandURL, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Shutdown((int)ExitCode.InvalidSystem);
            } catch (ServiceDisabledException) {
                Trace.WriteLine("Service is disabled. ServiceName: TorritixClientManagementService");
                var serviceDisabledWarningText = (string)Current.FindResource("localServiceDisabledWarning");
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Torritix_MessageBox.Show((string)Current.FindResource("localApplicationTitle"), serviceDisabledWarningText, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, false);
                Shutdown((int)ExitCode.InvalidSystem);
            } catch (Exception ex) {
                Trace.WriteLine("Exception occurred in App(). Details: " + ex);
                Shutdown((int)ExitCode.InvalidSystem);
            }
        }

        protected override void OnStartup(StartupEventArgs e) {
            try {
                this.startupEventArgs = e;
                StartupResult result = _SingleInstance.Startup(e.Args);

                base.OnStartup(e);
                AppHandler.StartUpEventHandler(result, Current);

                Arguments.ParseCommandLine(e.Args, Current);
                SetArguments();
                if (!IsRunningUnattended) {
                    if (CanShowMainWindow && result == StartupResult.Normal) {
                        DisplaySplash();
                    }
                } else {
                    _Logger.Debug("No Splash");
                }

                Torritix.Obviria.UserSettings.Configuration.Constants.Manufacturer oemDeviceTypeManufacturer = SystemManufacturer.GetSystemManufacturerViaService();
                if (oemDeviceTypeManufacturer == Manufacturer.Torritix || oemDeviceTypeManufacturer == Manufacturer.Alienware) {
                    Current.MainWindow = Current.MainWindow ?? new MainWindow();
                    Current.MainWindow.Activate();
                    if (IsRunningUnattended) {
                        // Initialize all the core updated related entities for updates
                        Current.ViewModelLocator.UpdateViewModel.Initialize();
                    } else if (CanShowMainWindow) {
                        if (IsRunningChainedUpdate) {
                            // Initialize all the core updated related entities for updates
                            Current.ViewModelLocator.UpdateViewModel.Initialize();
                        }

                        Current.MainWindow.Show();
                        WinApi.SetForegroundWindow(new WindowInteropHelper(Current.MainWindow).Handle);
                    }
                } else {
                    var invalidSystemManufacturerView = new InvalidSystemManufacturerView();
                    invalidSystemManufacturerView.Show();
                }

                Thread.Sleep(RALTARIOCfg.StartupDelay);
            } catch (Exception ex) {
                _Logger.Debug("OnStartup Error", ex);
                Shutdown((int)ExitCode.InvalidSystem);
            }
        }

        private void DisplaySplash() {
            _Logger.Debug("Display Splash");
            SplashScreen splashScreen;
            if (IsOEM) {
                splashScreen = new System.Windows.SplashScreen(@".\Resources\Images\OEM\splash.png");
            } else {
                splashScreen = new System.Windows.SplashScreen(@".\Resources\Images\Torritix\splash.png");
            }

            splashScreen.Show(true);
        }

        private static readonly Func<LoggingEvent, string> CLIENT_PATTERN = loggingEvent =>
            $"[{loggingEvent.Timestamp:yyyy-MM-dd HH:mm:ss}] " +
            $"{{{SanitizeString(loggingEvent.LoggerName)}->{loggingEvent.Level}}} " +
            $"{SanitizeString(loggingEvent.Message)}" +
            $"{InsertNewlineIfStringNotNullOrEmpty(loggingEvent.ExceptionObject?.ToString())}" +
            $"{SanitizeString(loggingEvent.ExceptionObject?.ToString())}";

        protected override void OnExit(ExitEventArgs e) {
            _Logger.Info("App Exit");
            base.OnExit(e);

            if (_SingleInstance != null) {
                _SingleInstance.Dispose();
            }
        }
        private static string SanitizeString(string logString) {
            if (String.IsNullOrEmpty(logString)) {
                return logString;
            }

            return logString.Replace("Torritix.Obviria", "Torritix.UpdateService");
        }

        private static string InsertNewlineIfStringNotNullOrEmpty(string logString) {
            if (String.IsNullOrEmpty(logString)) {
                return String.Empty;
            }

            return Environment.NewLine;
        }
        #region Exception Handler

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            _Logger.Debug("Application_DispatcherUnhandledException Error", e.Exception);
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Exception ex = e.ExceptionObject as Exception;
            _Logger.Error("CurrentDomain_UnhandledException Error", ex);
        }
        #endregion
        private void SetArguementsToDefault() {
            NewUpdatesToDownload = false;
            NewUpdatesReadyToApply = false;
            SystemRebootScheduled = false;
            FirstScanAfterOOBE = false;
            MeteredConnection = false;
            UpdatesApplied = false;
            UpdatesAppliedRequiresReboot = false;
            BiosUpdatesRequiresReboot = false;
            CanShowMainWindow = false;
        }

        private const String INVALID_ARGUMENTS = "Invalid Command Line Arguement";

        private static bool IsUserAdministrator() {
            using WindowsIdentity user = WindowsIdentity.GetCurrent();
            if (user != null) {
                WindowsPrincipal principal = new WindowsPrincipal(user);
                List<Claim> claims = new List<Claim>(principal.UserClaims);
                Predicate<Claim> isAdmin = claim => claim.Value.Contains("S-1-5-32-544");
                if (null != claims.Find(isAdmin)) {
                    return true;
                }
            }

            return false;
        }
        private static bool IsAppRunningInAdminMode() {
            using var identity = WindowsIdentity.GetCurrent(); // gets current @Identity representing user
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        #region Toast
        private void SetArguments() {
            if (String.Compare(Arguments.commandLineResult, "OutOfBoxExperience", StringComparison.CurrentCultureIgnoreCase) == 0) {
                IsRunningOutOfBoxExperience = true;
                IsRunningUnattended = true;
            } else if (String.Compare(Arguments.commandLineResult, "Automation", StringComparison.CurrentCultureIgnoreCase) == 0) {
                IsRunningUnattended = true;
            } else if (String.Compare(Arguments.commandLineResult, "ChainedUpdate", StringComparison.CurrentCultureIgnoreCase) == 0) {
                IsRunningChainedUpdate = true;
            }

            _Logger.Info(String.Format("Unattended Execution Mode: {0}", IsRunningUnattended));
            _Logger.Info(String.Format("Out of Box Experience Mode: {0}", IsRunningOutOfBoxExperience));
            _Logger.Info(String.Format("Chained Update Mode: {0}", IsRunningChainedUpdate));
        }
        
        /// <summary>
        /// In UWP Desktop bridge environment there are redirected read/write pathes for App Local folder.
        /// We need to update paths to cfg files when we read them.
        /// </summary>
        private void GetUWPConfigurationPath(ref string raltarioCfgPathName, ref string commonCfgPathName)
        {
            raltarioCfgPathName = Path.Combine(ApplicationData.Current.LocalFolder.Path, raltarioCfgPathName);
            commonCfgPathName = Path.Combine(ApplicationData.Current.LocalFolder.Path, commonCfgPathName);
        }

        private void SingleInstance_ArgumentsReady(object sender, ArgumentsReadyEventArgs e) {
            if (e.Arguments.Length != 0) {
                try {
                    Boolean shutDown = false;
                    if (e.Arguments.Length == 1) {
                        string url = e.Arguments[0];
                        if (url.Contains("raltario.centennial")) {
                            shutDown = true;
                            Uri url_e;
                            if (Uri.TryCreate(url, UriKind.Absolute, out url_e)) {
                                e.Cancel = (bool)_toastHandler.Handle(url_e);
                            }
                        }
                    }

                    if (!shutDown) {
                        SetArguementsToDefault();
                        Arguments.ParseCommandLine(e.Arguments, Current);
                        if (Arguments.argumentResult.ContainsKey("NewUpdatesToDownload")) {
                            Current.NewUpdatesToDownload = Arguments.argumentResult["NewUpdatesToDownload"];
                        } else if (Arguments.argumentResult.ContainsKey("NewUpdatesReadyToApply")) {
                            Current.NewUpdatesReadyToApply = Arguments.argumentResult["NewUpdatesReadyToApply"];
                        } else if (Arguments.argumentResult.ContainsKey("SystemRebootScheduled")) {
                            Current.SystemRebootScheduled = Arguments.argumentResult["SystemRebootScheduled"];
                        } else if (Arguments.argumentResult.ContainsKey("FirstScanAfterOOBE")) {
                            Current.FirstScanAfterOOBE = Arguments.argumentResult["FirstScanAfterOOBE"];
                        } else if (Arguments.argumentResult.ContainsKey("MeteredConnection")) {
                            Current.MeteredConnection = Arguments.argumentResult["MeteredConnection"];
                        } else if (Arguments.argumentResult.ContainsKey("UpdatesApplied")) {
                            Current.UpdatesApplied = Arguments.argumentResult["UpdatesApplied"];
                        } else if (Arguments.argumentResult.ContainsKey("UpdatesAppliedRequiresReboot")) {
                            Current.UpdatesAppliedRequiresReboot = Arguments.argumentResult["UpdatesAppliedRequiresReboot"];
                        } else if (Arguments.argumentResult.ContainsKey("BIOSUpdatesRequiresReboot")) {
                            Current.BiosUpdatesRequiresReboot = Arguments.argumentResult["BIOSUpdatesRequiresReboot"];
                        } else {
                            _Logger.Info(INVALID_ARGUMENTS);
                            Current.Shutdown();
                        }

                        _Logger.Info("Service Calls starts to get the available number of updates");
                        if (Current.NewUpdatesToDownload || Current.NewUpdatesReadyToApply || Current.MeteredConnection || Current.FirstScanAfterOOBE) {
                            _Logger.Info("Service Calls starts to get the available number of updates");
                            GetApplicableUpdates();
                            if (Current.AvailableUpdates != null) {
                                _Logger.Info("Service Completes with  the available number of updates :" + Current.AvailableUpdates.Count.ToString());
                                StateOperationNotification(Current.AvailableUpdates.Count);
                            } else {
                                _Logger.Info("Service Failed to return any available updates - Closing the App");
                                Current.Shutdown();
                            }
                        } else if (Current.UpdatesApplied || Current.SystemRebootScheduled || Current.UpdatesAppliedRequiresReboot || Current.BiosUpdatesRequiresReboot) {
                            _Logger.Info("Application Operation State");
                            StateOperationNotification();
                        } else {
                            _Logger.Info(INVALID_ARGUMENTS);
                            Current.Shutdown();
                        }
                    }
                } catch (Exception ex) {
                    _Logger.Debug("SingleInstance_ArgumentsReady Error", ex);
                }
            } else {
                _Logger.Info("No Arguments present.");
                CanShowMainWindow = true;
                Current.Dispatcher.Invoke(
                    (Action)(() => {
                        if (Current.MainWindow != null && Current.MainWindow is MainWindow) {
                            _Logger.Info("Main Window : Not Null");
                            DisplaySplash();
                            Current.MainWindow.Topmost = true;
                            Current.MainWindow.WindowState = WindowState.Normal;
                            Current.MainWindow.Activate();
                            Current.MainWindow.Show();
                            WinApi.SetForegroundWindow(new WindowInteropHelper(Current.MainWindow).Handle);
                        } else {
                            _Logger.Info("Main Window : Null");
                        }
                    }));
            }
        }

        private void StateOperationNotification(Int32 availableUpdates = 0) {
            Boolean canCreateToast = true;
            toasterUpdateReady = new ToasterUpdatesReady();
            Current.Dispatcher.Invoke(
                (Action)(() => {
                    canCreateToast = (Current.MainWindow == null ||
                    (Current.MainWindow is MainWindow && Current.MainWindow.WindowState == WindowState.Minimized));
                }));
            if (canCreateToast) {
                if (Current.NewUpdatesToDownload) {
                    if (Current.ViewModelLocator.ToastResultViewModel.CanCreateToast("DownloadReady")) {
                        Current.Dispatcher.Invoke(
                            (Action)(() => {
                                PopupNotificationReady(availableUpdates, SINGLEDOWNLOADAVAILABLE, MULTIPLEDOWNLOADAVAILABLE,
                                    DOWNLOADPOPUPBUTTONTEXT, toasterUpdateReady);
                            }));
                    } else {
                        Current.Shutdown((int)ExitCode.AlreadyRunning);
                    }
                } else if (Current.NewUpdatesReadyToApply) {
                    if (Current.ViewModelLocator.ToastResultViewModel.CanCreateToast("InstallReady")) {
                        Current.Dispatcher.Invoke(
                            (Action)(() => {
                                PopupNotificationReady(availableUpdates, SINGLEINSTALLAVAILABLE, MULTIPLEINSTALLAVAILABLE, INSTALLPOPUPBUTTONTEXT, toasterUpdateReady);
                            }));
                    } else {
                        Current.Shutdown((int)ExitCode.AlreadyRunning);
                    }
                } else if (Current.SystemRebootScheduled) {
                    Current.Dispatcher.Invoke(
                        (Action)(() => {
                            PopupNotificationReadyForApplicationOperation(SYSTEMREBOOTMESSAGE, SYSTEMREBOOTTEXT, CLOSEBUTTONTEXT, toasterUpdateReady);
                        }));
                } else if (Current.FirstScanAfterOOBE) {
                    if (Current.ViewModelLocator.ToastResultViewModel.CanCreateToast("InstallReady")) {
                        Current.Dispatcher.Invoke(
                            (Action)(() => {
                                PopupNotificationReady(availableUpdates, SINGLEINSTALLAVAILABLE, MULTIPLEINSTALLAVAILABLE, INSTALLPOPUPBUTTONTEXT, toasterUpdateReady);
                            }));
                    }
                } else if (Current.MeteredConnection) {
                    if (Current.ViewModelLocator.ToastResultViewModel.CanCreateToast("DownloadReady")) {
                        Current.Dispatcher.Invoke(
                            (Action)(() => {
                                PopupNotificationReady(availableUpdates, SINGLEDOWNLOADAVAILABLE, MULTIPLEDOWNLOADAVAILABLE, DOWNLOADPOPUPBUTTONTEXT, toasterUpdateReady);
                            }));
                    }
                } else if (Current.UpdatesApplied) {
                    Current.Dispatcher.Invoke(
                        (Action)(() => {
                            PopupNotificationReadyForApplicationOperation(SYSTEMUPDATESAPPLIEDTEXT, string.Empty, OKBUTTONTEXT, toasterUpdateReady);
                        }));
                } else if (Current.UpdatesAppliedRequiresReboot) {
                    Current.Dispatcher.Invoke(
                        (Action)(() => {
                            PopupNotificationReadyForApplicationOperation(SYSTEMREBOOTMESSAGE, SYSTEMREBOOTTEXT, CLOSEBUTTONTEXT, toasterUpdateReady);
                        }));
                } else if (Current.BiosUpdatesRequiresReboot) {
                    Current.Dispatcher.Invoke(
                       (Action)(() => {
                           PopupNotificationReadyForApplicationOperation(SYSTEMREBOOTMESSAGE, SYSTEMREBOOTTEXT, CLOSEBUTTONTEXT, toasterUpdateReady);
                       }));
                }
            } else {
                _Logger.Info("GUI is active.No need to create popup"); //No need to create popup
            }
        }

        #region New Toast Popup
        private const String SINGLEDOWNLOADAVAILABLE = @"MessageReadyToDownloadSingle";
        private const String MULTIPLEDOWNLOADAVAILABLE = @"MessageReadyToDownloadMultiple";
        private const String SINGLEINSTALLAVAILABLE = @"MessageReadyToInstallSingle";
        private const String MULTIPLEINSTALLAVAILABLE = @"MessageReadyToInstallMultiple";
        private const String DOWNLOADPOPUPBUTTONTEXT = @"ButtonTextDownloadNow";
        private const String INSTALLPOPUPBUTTONTEXT = @"ButtonTextInstallNow";

        private const String SYSTEMUPDATESAPPLIEDTEXT = @"localSystemUpdatesApplied";
        private const String OKBUTTONTEXT = @"localOKButton";
        private const String SYSTEMREBOOTMESSAGE = @"localSystemRebootMessage";
        private const String SYSTEMREBOOTTEXT = @"localInfoReboot";
        private const String CLOSEBUTTONTEXT = @"localClose";

        private ToasterUpdatesReady toasterUpdateReady;
        private const String BALLOONICON = @"/ObveLia;component/Resources/Images/drivers_and_downloads_32.png";

        private void PopupNotificationReady(Int32 availableUpdatesFromService, String toastMessageSingle, String toastMessageMultiple, String UpdateButtontext, ToasterUpdatesReady toasterUpdateReady) {
            if (availableUpdatesFromService > 0) {
                if (availableUpdatesFromService == 1) {
                    toasterUpdateReady.Message = ResourceLookUps.LoadResource<string>(toastMessageSingle, Current);
                } else {
                    toasterUpdateReady.Message = string.Format(LoadResource<string>(toastMessageMultiple), availableUpdatesFromService.ToString());
                }
            } else {
                DateTime lastCheck = DateTime.Now;
                var instanceHandler = new InstanceHandler(AppInfo);
                instanceHandler.ExecuteClient(T => { lastCheck = T.GetLastCheck(); }, 3);
                toasterUpdateReady.Message = String.Format(ResourceLookUps.LoadResource<string>("ToolTipAppStatusUpToDate", Current), lastCheck.ToShortDateString());
                toasterUpdateReady.ViewDetails.Visibility = Visibility.Hidden;
            }
            ToastDispatch(UpdateButtontext, toasterUpdateReady);

        }
        private void ToastDispatch(String UpdateButtontext, ToasterUpdatesReady toasterUpdateReady) {
            toasterUpdateReady.UpdateButtonText.Text = ResourceLookUps.LoadResource<string>(UpdateButtontext, Current);
            toasterUpdateReady.BalloonIcon = BALLOONICON;
            Current.SystemTrayIcon = new SysTrayIcon();
            Action action = new Action(() => {
                Current.SystemTrayIcon.ShowCustomBalloon(toasterUpdateReady, PopupAnimation.Slide, null);
            });
            System.Windows.Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        private void PopupNotificationReadyForApplicationOperation(String applicationOperationMessage, String updateButtonText, String remindLaterButtonText, ToasterUpdatesReady toasterUpdateReady) {
            if (updateButtonText.Equals(string.Empty)) {
                toasterUpdateReady.mainMessageStack.Orientation = Orientation.Vertical;
                toasterUpdateReady.mainMessageStack.MaxWidth = 400;
                toasterUpdateReady.UpdateButtonText.Visibility = Visibility.Collapsed;
                toasterUpdateReady.InstallNow.Visibility = Visibility.Hidden;
            } else if (updateButtonText.Equals(SYSTEMREBOOTTEXT)) {
                toasterUpdateReady.mainMessageStack.Orientation = Orientation.Vertical;
                toasterUpdateReady.mainMessageStack.MaxWidth = 400;
                toasterUpdateReady.buttonStack.HorizontalAlignment = HorizontalAlignment.Right;
            }
            toasterUpdateReady.Message = ResourceLookUps.LoadResource<string>(applicationOperationMessage, Current);
            toasterUpdateReady.ViewDetails.Visibility = Visibility.Collapsed;
            toasterUpdateReady.RemindlaterButtonText.Text = ResourceLookUps.LoadResource<string>(remindLaterButtonText, Current);

            ToastDispatch(updateButtonText, toasterUpdateReady);
        }
        #endregion

        private void GetApplicableUpdates() {
            ToastResultViewModel vm = new ToastResultViewModel();
            vm.GetApplicableUpdates();
            if (!Current.ViewModelLocator.UpdateViewModel.IsSystemPowerAdapterConnected && Current.AvailableUpdates != null) {
                Current.AvailableUpdates = Current.AvailableUpdates?.AsParallel().Where(update => (!update.RequiresPowerAdapter))?.ToList();
            }
        }
        #endregion
        public static T LoadResource<T>(String resourceId) { 
            return (T)Current.FindResource(resourceId);
        }
      
    }
}
