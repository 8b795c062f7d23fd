/*
 * Drives the main window's update list. Initialize and InstallUpdates each hand an engine call to
 * Run, which sets IsUpdateOperationInProgress, runs the call on a pool thread and sends results,
 * progress text and failures back to the UI thread through Dispatch. The in-progress flag makes
 * both starters return early and disables both commands. Run's finally clears it and asks WPF to
 * re-query the commands. Scan results replace the list in ShowUpdates, apply results set each
 * update's Status in ShowResult, and a required reboot is recorded and offered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Torritix.App.Core.Configuration;
using Torritix.App.Core.ServiceAccessor;
using Torritix.Clarity.Controls;
using Torritix.Clarity.MVVM;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update;
using Torritix.RALTARIO.ViewModels.Base;

namespace Torritix.RALTARIO.ViewModels.Concrete
{
    /// <summary>
    /// The main window's updates: check for updates (an engine scan) fills the list, install
    /// applies the chosen ones. One operation at a time runs in the background; a failure is
    /// reported through MainViewModel.ApplicationError.
    /// </summary>
    public class UpdateViewModel : ViewModel
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UpdateViewModel));

        private bool _isUpdateOperationInProgress;
        private bool _hasChecked;
        private string _statusText = string.Empty;
        private DelegateCommand _checkForUpdatesCommand;
        private DelegateCommand _installCommand;

        public UpdateViewModel()
        {
            // A changed update filter changes the list. The view model lives as long as the
            // program, so the static event's handler is never detached.
            MainViewModelBase.OnDownloadFilterChanged += (sender, e) =>
            {
                // A filter change before the first check starts no scan. Afterwards, every change
                // re-scans unless an operation is running, in which case Initialize drops it.
                if (_hasChecked)
                {
                    Initialize();
                }
            };
        }

        /// <summary>
        /// Changed only on the UI thread. ToastResultViewModel copies this list instead of scanning
        /// while an operation is in progress.
        /// </summary>
        public ObservableCollection<UpdateComponentViewModel> Updates { get; } = new ObservableCollection<UpdateComponentViewModel>();

        public bool IsUpdateOperationInProgress
        {
            get { return _isUpdateOperationInProgress; }
            private set { SetProperty(ref _isUpdateOperationInProgress, value, "IsUpdateOperationInProgress"); }
        }

        public bool IsSystemPowerAdapterConnected
        {
            // Only Offline counts as missing power, so Online and Unknown both allow power-adapter
            // updates.
            get { return SystemParameters.PowerLineStatus != PowerLineStatus.Offline; }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value, "StatusText"); }
        }

        public ICommand CheckForUpdatesCommand
        {
            get { return _checkForUpdatesCommand ?? (_checkForUpdatesCommand = new DelegateCommand(Initialize, () => !IsUpdateOperationInProgress)); }
        }

        public ICommand InstallCommand
        {
            get
            {
                // The selection is read when the command executes, not when it is created. Install
                // is enabled only when something is selected and no operation runs.
                return _installCommand ?? (_installCommand = new DelegateCommand(
                    () => InstallUpdates(Updates.Where(update => update.IsSelected).ToList()),
                    () => !IsUpdateOperationInProgress && Updates.Any(update => update.IsSelected)));
            }
        }

        /// <summary>
        /// Starts a check for updates; the list shows what it finds.
        /// </summary>
        public void Initialize()
        {
            if (IsUpdateOperationInProgress)
            {
                return;
            }

            // This is set before the scan runs, so later filter changes re-scan even if this check
            // fails or is cancelled.
            _hasChecked = true;
            StatusText = App.LoadResource<string>("localCheckingForUpdates");
            Run(() =>
            {
                // Scan blocks this pool thread while it polls the engine. It returns null on
                // cancel, and its exceptions reach Run's catch.
                List<UpdateComponentViewModel> updates = UpdateOperations.Scan(ShowProgress);
                // Updates and StatusText are bound to the window, so they change on the dispatcher
                // thread.
                Dispatch(() => ShowUpdates(updates));
            });
        }

        /// <summary>
        /// Shows the updates in the list (null: the check was cancelled).
        /// </summary>
        public void ShowUpdates(List<UpdateComponentViewModel> updates)
        {
            Updates.Clear();
            // A null list is treated as empty, so a cancelled check still clears the old entries.
            foreach (UpdateComponentViewModel update in updates ?? new List<UpdateComponentViewModel>())
            {
                Updates.Add(update);
            }

            // For example, 3 updates give localUpdatesFound formatted with 3, 0 updates give
            // localNoUpdatesFound, and null gives localOperationCancelled.
            StatusText = updates == null ? App.LoadResource<string>("localOperationCancelled")
                : updates.Count == 0 ? App.LoadResource<string>("localNoUpdatesFound")
                : string.Format(App.LoadResource<string>("localUpdatesFound"), updates.Count);
        }

        /// <summary>
        /// Starts installing the updates. Without the power adapter, those that need it are left
        /// out. Each update's status then tells its result; a needed restart is recorded and
        /// offered.
        /// </summary>
        public void InstallUpdates(List<UpdateComponentViewModel> updates)
        {
            if (IsUpdateOperationInProgress)
            {
                return;
            }

            // Read once so that the marking and the ID filter below agree. On battery with a BIOS
            // and a driver update, the BIOS gets the power-adapter status and only the driver's
            // release ID goes to Apply.
            bool hasPower = IsSystemPowerAdapterConnected;
            foreach (UpdateComponentViewModel update in updates.Where(update => !hasPower && update.RequiresPowerAdapter))
            {
                update.Status = App.LoadResource<string>("localNeedsPowerAdapter");
            }

            List<string> releaseIds = updates.Where(update => hasPower || !update.RequiresPowerAdapter).Select(update => update.ReleaseId).ToList();
            Run(() =>
            {
                ApplyOperationResult result = UpdateOperations.Apply(releaseIds, ShowProgress);
                // The full list is passed, so updates skipped for power keep their status unless
                // the result names them.
                Dispatch(() => ShowResult(updates, result));
            });
        }

        private void ShowResult(List<UpdateComponentViewModel> updates, ApplyOperationResult result)
        {
            if (result == null)
            {
                StatusText = App.LoadResource<string>("localOperationCancelled");
                return;
            }

            foreach (UpdateInstallResult installResult in result.Updates)
            {
                // Results are matched by ReleaseId. A result with no matching update is ignored,
                // and with duplicate IDs only the first gets the message.
                UpdateComponentViewModel update = updates.FirstOrDefault(item => item.ReleaseId == installResult.ReleaseId);
                if (update != null)
                {
                    update.Status = installResult.Message;
                }
            }

            StatusText = App.LoadResource<string>(result.IsRebootRequired ? "localInstallDoneReboot" : "localInstallDone");
            if (result.IsRebootRequired)
            {
                // As the command-line program does: the boot time at which a reboot is pending.
                RALTARIOCfg.RequiredRebootPending = WindowsManagement.LastRebootTime().ToString();
                // The pending reboot is already recorded, so answering No leaves it stored. Yes
                // restarts at once.
                if (Torritix_MessageBox.Show(null, App.LoadResource<string>("localRestartQuestion"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes, false) == MessageBoxResult.Yes)
                {
                    WindowsManagement.Restart();
                }
            }
        }

        private void ShowProgress(OperationProgress progress)
        {
            // Any other stage leaves StatusText unchanged, so the checking text stays up during a
            // scan.
            if (progress.Stage == ProgressStage.Downloading || progress.Stage == ProgressStage.Installing)
            {
                string stage = progress.Stage == ProgressStage.Downloading ? "localDownloading" : "localInstalling";
                // This runs on the pool thread inside UpdateOperations.Wait, so the text is set
                // through the dispatcher.
                Dispatch(() => StatusText = string.Format(App.LoadResource<string>(stage), progress.ItemName, progress.CurrentItem, progress.TotalItem));
            }
        }

        private void Run(Action operation)
        {
            // Set on the calling thread before the task starts, so a second call right after
            // already sees the flag.
            IsUpdateOperationInProgress = true;
            Task.Run(() =>
            {
                try
                {
                    operation();
                }
                catch (Exception ex)
                {
                    // A failure is logged, the status text is cleared and the main view model
                    // reports the error. Cancellation is not a failure; it arrives as a null
                    // result.
                    _logger.Error("Update operation failed", ex);
                    Dispatch(() =>
                    {
                        StatusText = string.Empty;
                        App.Current.ViewModelLocator.MainViewModel.ApplicationError();
                    });
                }
                finally
                {
                    // The flag is cleared whether the operation succeeded, failed or was
                    // cancelled. The requery makes the commands' can-execute checks see the
                    // cleared flag.
                    Dispatch(() =>
                    {
                        IsUpdateOperationInProgress = false;
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            });
        }

        private static void Dispatch(Action action)
        {
            // Invoke is synchronous, so the pool thread waits for the UI action. This makes
            // ShowUpdates or ShowResult finish before the finally block clears the in-progress
            // flag.
            Application.Current.Dispatcher.Invoke(action);
        }
    }
}
