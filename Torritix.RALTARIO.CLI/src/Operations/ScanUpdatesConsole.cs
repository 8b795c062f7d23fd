/*
 * Runs an update scan from the command line and reports the outcome through Program.ReturnCode.
 * Run sets IsRunning, starts CheckForUpdates and then sleeps in a loop until the flag is cleared.
 * CheckForUpdates stops early when a stored pending-reboot marker matches the current last boot
 * time. Otherwise it waits for the management service to be free, checks that the catalog supports
 * the system model, and passes three handlers to UpdateCliModel.GetApplicableUpdates. The
 * completion, failure and cancellation handlers each set a return code and clear IsRunning, and
 * clearing that flag is what lets Run return.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading;

using Torritix.App.Core;
using ServiceAccessor = Torritix.App.Core.ServiceAccessor;
using cfg = Torritix.App.Core.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Client;

using Torritix.RALTARIO.CLI.Log;
using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;
using Settings = Torritix.Obviria.UserSettings.Configuration.Settings;

namespace Torritix.RALTARIO.CLI.Operations
{
    #region ScanUpdatesConsole class

    /// <summary>
    /// IsRunning is the only state shared between Run's wait loop and the scan handlers, and every
    /// path that ends a scan must set it to false.
    /// </summary>
    public class ScanUpdatesConsole : IConsoleProcess
    {
        #region Private Constants

        /// <summary>
        /// Application error message
        /// </summary>
        private const string MSG_APP_ERROR = "Scan updates action ended due to an unknown error.";

        /// <summary>
        /// Gets a value indicating whether the scan process is running.
        /// </summary>
        /// <value><c>true</c> if this process is running; otherwise, <c>false</c>.</value>
        public bool IsRunning
        {
            // Only this class can change the flag, so callers can read whether a scan is still
            // running but cannot stop the wait themselves.
            get;
            private set;
        }

        /// <summary>
        /// When this is null or empty, no report file is written and the results only go to the
        /// log.
        /// </summary>
        public string ReportPath
        {
            get;
            set;
        }

        #endregion

        #region Private Fields
        /// <summary>
        /// Store the last recorded time when system boots up
        /// </summary>
        private DateTime _lastSystemBootUpTime = DateTime.Now.ToUniversalTime();

        /// <summary>
        /// Holds the filter, catalog path and reboot consent, and performs the service busy checks,
        /// the catalog support check and the scan itself.
        /// </summary>
        private UpdateCliModel _updateCliModel;

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ScanUpdatesConsole"/> class.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="catalogPath">The catalog path.</param>
        public ScanUpdatesConsole(Expression<Predicate<SoftwareComponentFilter>> filter = null, Uri catalogPath = null, bool rebootConsent = false, string reportPath = null)
        {
            IsRunning = false;
            // The constructor only stores options. Nothing touches the service or the catalog
            // until Run is called.
            _updateCliModel = new UpdateCliModel();
            _updateCliModel.Filter = filter;
            _updateCliModel.CatalogPath = catalogPath;
            _updateCliModel.RebootConsent = rebootConsent;
            ReportPath = reportPath;
        }
        #endregion

        public void Run()
        {
            // The flag is set before CheckForUpdates because that method can clear it at once, for
            // example on a pending reboot, an unsupported model or a failure. Setting it
            // afterwards would overwrite that false and leave the loop waiting forever.
            IsRunning = true;
            Program.ShowWorkingIndicator();
            try
            {
                CheckForUpdates();
                // Wait until the scan is completed.
                while (IsRunning)
                {
                    // The flag is polled every 1250 ms, so Run can return up to about that long
                    // after a handler clears it.
                    Thread.Sleep(1250);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged in full only at debug level, while the user sees the
                // generic message. The run then ends with FatalError.
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo(MSG_APP_ERROR, true, true);
                Program.ReturnCode = ReturnCodes.FatalError;
            }
        }
        
        #region Private Methods

        /// <summary>
        /// Checks for updates.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                // The stored marker is read as a string and compared with the string form of the
                // boot time, so the two values must be formatted the same way to match.
                string requiredRebootPending = (string)cfg.RALTARIOCfg.RequiredRebootPending;
           
                _lastSystemBootUpTime = ServiceAccessor.WindowsManagement.LastRebootTime();
                // Equal strings block the scan. If the marker holds the current boot time, the
                // machine has not restarted since it was written. After a reboot LastRebootTime
                // differs, the strings no longer match, and the scan goes ahead.
                if (requiredRebootPending == _lastSystemBootUpTime.ToString())
                {
                    CliLog.LogInfo("Previous updates require a reboot to complete. Once the system restarts you can continue checking for more updates.", false, true);
                    Program.ReturnCode = ReturnCodes.RebootPendingError;
                    IsRunning = false;
                }
                else
                {
                    // Starts as true so the first busy check and the busy notice are logged, then
                    // false so the loop does not repeat the notice on every poll.
                    bool logBusyMessage = true;

                    // Wait while the service is busy
                    while (_updateCliModel.CheckIfServiceBusy(logBusyMessage))
                    {
                        if (logBusyMessage == true)
                        {
                            logBusyMessage = false;
                            CliLog.LogInfo(String.Format("{0} is busy. Waiting for service to be available...", "TorritixClientManagementService"), false, true);
                        }
                    }
                           // The service is polled once more after the wait loop, so the scan
                           // starts only if it is still free at this point; if it became busy
                           // again the check starts over and waits again.
                           if (_updateCliModel.CheckIfServiceBusy(false) == false)
                            {
                                CliLog.LogInfo("Checking for updates...", false, true);
                                if (_updateCliModel.IsTorritixCatalogSupported())
                                {
                                    // CancelWaitsForService is a static member, so setting it
                                    // affects every UpdateCliModel instance and not only this one.
                                    UpdateCliModel.CancelWaitsForService = true;
                                    // This call only starts the scan. The results arrive later
                                    // through one of the three handlers, and Run keeps waiting on
                                    // IsRunning until then.
                                    _updateCliModel.GetApplicableUpdates(CheckForUpdates_Complete, CheckForUpdates_Failed, DoScan_Cancellation);
                                }
                                else
                                {
                                    CliLog.LogInfo("This application does not currently support your system model.", true, true);
                                    Program.ReturnCode = ReturnCodes.UnsupportedModelError;
                                    IsRunning = false;
                                }
                            }
                           else
                            {
                                CheckForUpdates();
                            }

                }
             }
            catch (Exception ex)
            {
                // Any error in the check, including reading the configuration or looking up the
                // boot time, goes to the failure handler so that IsRunning is still cleared.
                CheckForUpdates_Failed(ex);
            }
        }
        /// <summary>
        /// Checks for updates failed.
        /// </summary>
        /// <param name="ex">The error.</param>
        private void CheckForUpdates_Failed(Exception ex)
        {
            // A network problem is recognised only when the exception wraps an inner exception. A
            // bare exception with no inner one always ends as FatalError, even if it came from a
            // download.
            if (ex.InnerException != null)
            {
                string internetErrorDetails;
                if (Torritix.Obviria.Update.RemoteDownloadException.IsRemoteDownloadException(ex, out internetErrorDetails))
                {
                    CliLog.LogInfo("A problem occurred attempting to connect to your network. Please check your network settings and try again.", true, true);
                    Program.ReturnCode = ReturnCodes.ScanDownloadError;
                }
                else
                {
                    CliLog.LogInfo(MSG_APP_ERROR, true, true);
                    Program.ReturnCode = ReturnCodes.FatalError;
                }
            }
            else
            {
                CliLog.LogInfo(MSG_APP_ERROR, true, true);
                Program.ReturnCode = ReturnCodes.FatalError;
            }
            // Cleared after every branch, so a failure always releases the wait in Run.
            IsRunning = false;
        }

        /// <summary>
        /// Checks for updates completed.
        /// </summary>
        /// <param name="availableUpdates">The available updates.</param>
        public void CheckForUpdates_Complete(List<TorritixUpdatePackageInfo> availableUpdates)
        {
            try
            {
                // A cancellation requested through the program is checked first and ends with
                // Normal. This differs from DoScan_Cancellation, which returns the cancelled error
                // code.
                if (Program.IsCancellationRequested)
                {
                    Program.ReturnCode = ReturnCodes.Normal;
                    IsRunning = false;
                    return;
                }

                // Null is treated as an error, but an empty list is not. An empty list logs a
                // count of 0 and can still produce an empty report.
                if (availableUpdates == null)
                {
                    CliLog.LogInfo("Unable to determine updates.", true, true);
                    Program.ReturnCode = ReturnCodes.ScanUnableToDetermineUpdatesError;
                    IsRunning = false;
                    return;
                }

                CliLog.LogInfo("Check for updates completed", false, true);
                CliLog.LogDebug("Following updates apply for system model", null);
                foreach (TorritixUpdatePackageInfo updatePackageInfo in availableUpdates)
                {
                    CliLog.LogDebug(string.Format("{0}: {1} - {2}", updatePackageInfo.ReleaseId, updatePackageInfo.Name, updatePackageInfo.ComponentType.Name), null);
                }

                CliLog.LogDebug(string.Format("Filter the update based on registry key FilterApplicableMode - {0}", Settings.UpdateFilter.FilterApplicableMode.ToString()), null);
                // Any mode other than None keeps only inventory components. For example, 5
                // applicable updates of which 2 are inventory components leaves a logged count of
                // 2. AsParallel does not keep the original order unless AsOrdered is used.
                if (((Constants.FilterApplicableModes)Settings.UpdateFilter.FilterApplicableMode) != Constants.FilterApplicableModes.None)
                {

                    availableUpdates = availableUpdates.AsParallel().Where(c => c.IsInventoryComponent).ToList();

                }
                CliLog.LogInfo(string.Format("Number of applicable updates for the current system configuration: {0}", availableUpdates.Count), false, true);
                foreach (TorritixUpdatePackageInfo updatePackageInfo in availableUpdates)
                {
                    CliLog.LogInfo(string.Format("{0}: {1} - {2} -- {3} -- {4}", updatePackageInfo.ReleaseId, updatePackageInfo.Name, updatePackageInfo.ComponentType.Name,updatePackageInfo.Criticality,updatePackageInfo.Category.Value), true, true);
                }

                // The report is built from the list after filtering, so it matches the count and
                // entries logged above.
                if (!string.IsNullOrEmpty(ReportPath))
                {
                    var report = new ReportData();

                    report.GenerateReport(availableUpdates,ReportPath);
                }

                Program.ReturnCode = ReturnCodes.Normal;
                IsRunning = false;
            }
            catch (Exception ex)
            {
                // Failures while logging or writing the report still set FatalError and clear
                // IsRunning, so Run does not keep waiting.
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo(MSG_APP_ERROR, false, true);
                Program.ReturnCode = ReturnCodes.FatalError;
                IsRunning = false;
            }
        }

        /// <summary>
        /// Called when the scan is cancelled.
        /// </summary>
        /// <param name="cancelEx">The cancel ex.</param>
        private void DoScan_Cancellation(Exception cancelEx)
        {
            // Ends the run with a cancelled code rather than Normal, which lets callers tell a
            // cancellation from the service apart from a clean scan.
            CliLog.LogInfo("The scan for updates operation was canceled.", false, true);
            Program.ReturnCode = ReturnCodes.ScanCheckForUpdatesCancelledError;
            IsRunning = false;
        }

        #endregion
    }
    #endregion
}
