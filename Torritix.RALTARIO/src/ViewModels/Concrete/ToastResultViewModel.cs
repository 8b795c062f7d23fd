using System;
using System.Linq;
using Torritix.Obviria.Logger;

namespace Torritix.RALTARIO.ViewModels.Concrete
{
    /// <summary>
    /// What a notification's toast shows: the applicable updates and whether a toast may show.
    /// </summary>
    public class ToastResultViewModel
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ToastResultViewModel));

        /// <summary>
        /// Toasts are for a user: a run without one (out-of-box experience, automation) shows
        /// none.
        /// </summary>
        /// <param name="toastType">DownloadReady or InstallReady.</param>
        public bool CanCreateToast(string toastType)
        {
            bool canCreate = !App.IsRunningUnattended;
            _logger.Info(string.Format("Toast {0}: {1}", toastType, canCreate ? "shown" : "not shown in an unattended run"));
            return canCreate;
        }

        /// <summary>
        /// Checks for updates, waiting for the check, and puts the updates that pass the filter
        /// in App.AvailableUpdates; null when the check failed or was cancelled. While the main
        /// window's operation runs, its list is taken instead.
        /// </summary>
        public void GetApplicableUpdates()
        {
            UpdateViewModel updateViewModel = App.Current.ViewModelLocator.UpdateViewModel;
            if (updateViewModel.IsUpdateOperationInProgress || UpdateOperations.IsBusy)
            {
                App.Current.AvailableUpdates = updateViewModel.Updates.ToList();
                return;
            }

            try
            {
                App.Current.AvailableUpdates = UpdateOperations.Scan(progress => { });
            }
            catch (Exception ex)
            {
                _logger.Error("The check for updates of a notification failed", ex);
                App.Current.AvailableUpdates = null;
            }
        }
    }
}
