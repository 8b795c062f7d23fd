using System;
using System.Linq.Expressions;
using System.Threading;

using ServiceAccessor = Torritix.App.Core.ServiceAccessor;
using Torritix.App.Core.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Client;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.Update.XmlModels;

using Torritix.RALTARIO.CLI.Log;
using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;
using Settings = Torritix.Obviria.UserSettings.Configuration.Settings;

namespace Torritix.RALTARIO.CLI.Operations
{
    #region ApplyUpdatesConsole class

    /// <summary>
    /// Downloads and installs the updates that /scan with the same filters lists: checks the
    /// pending reboot and the model as the scan does, shows the progress, prints each update's
    /// result and a summary, and handles a needed reboot. Every exit path sets Program.ReturnCode.
    /// </summary>
    public class ApplyUpdatesConsole : IConsoleProcess
    {
        #region Private Constants

        private const string MSG_APP_ERROR = "Apply updates action ended due to an unknown error.";

        private const int POLL_INTERVAL_MILLISECONDS = 50;

        #endregion

        #region Private Fields

        private readonly UpdateCliModel _updateCliModel;
        private readonly ApplyOptions _options;
        private readonly ProxyInfo _proxyInfo;
        private ProgressStage _shownStage;
        private int _shownItem;

        #endregion

        #region Constructor

        /// <param name="filter">The updates to install, as /scan filters them; null installs all.</param>
        /// <param name="catalogPath">The catalog.</param>
        /// <param name="rebootConsent">Whether the computer restarts when an update needs it (-reboot=enable).</param>
        /// <param name="options">The download folder, BIOS password and BitLocker choice.</param>
        /// <param name="proxyInfo">The custom proxy; null for the default one.</param>
        public ApplyUpdatesConsole(Expression<Predicate<SoftwareComponentFilter>> filter, Uri catalogPath, bool rebootConsent, ApplyOptions options, ProxyInfo proxyInfo)
        {
            _updateCliModel = new UpdateCliModel();
            _updateCliModel.Filter = filter;
            _updateCliModel.CatalogPath = catalogPath;
            _updateCliModel.RebootConsent = rebootConsent;
            _options = options;
            _proxyInfo = proxyInfo;
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether the apply is running.
        /// </summary>
        public bool IsRunning
        {
            get;
            private set;
        }

        public void Run()
        {
            IsRunning = true;
            Program.ShowWorkingIndicator();
            try
            {
                // Compared as text, as the scan compares it: no restart since updates asked for one.
                if ((string)RALTARIOCfg.RequiredRebootPending == ServiceAccessor.WindowsManagement.LastRebootTime().ToString())
                {
                    CliLog.LogInfo("Previous updates require a reboot to complete. Once the system restarts you can continue applying updates.", false, true);
                    Program.ReturnCode = ReturnCodes.RebootPendingError;
                    return;
                }

                bool logBusyMessage = true;
                while (_updateCliModel.CheckIfServiceBusy(logBusyMessage))
                {
                    if (logBusyMessage)
                    {
                        logBusyMessage = false;
                        CliLog.LogInfo(string.Format("{0} is busy. Waiting for service to be available...", "TorritixClientManagementService"), false, true);
                    }
                }

                if (!_updateCliModel.IsTorritixCatalogSupported())
                {
                    CliLog.LogInfo("This application does not currently support your system model.", true, true);
                    Program.ReturnCode = ReturnCodes.UnsupportedModelError;
                    return;
                }

                CliLog.LogInfo("Applying updates...", true, true);
                Torritix.Obviria.Update.Update engine = UpdateCliModel.Engine;
                Guid operationId = engine.StartApply(UpdateCliModel.APPLICATION_NAME, _updateCliModel.CatalogLocation, Selection(), _options, _proxyInfo);
                // Ctrl+C waits until the engine has stopped the operation.
                UpdateCliModel.CancelWaitsForService = true;
                OperationProgress progress = UpdateCliModel.WaitForOperation(ShowProgress, POLL_INTERVAL_MILLISECONDS);
                if (progress.IsCanceled)
                {
                    CliLog.LogInfo("The apply updates operation was canceled.", true, true);
                    Program.ReturnCode = ReturnCodes.ApplyUpdatesCancelledError;
                }
                else if (progress.IsFaulted)
                {
                    Failed(progress.Exception);
                }
                else
                {
                    Complete(engine.GetApplyResult(operationId));
                }
            }
            catch (Exception ex)
            {
                Failed(ex is AggregateException ? ex : new AggregateException(ex));
            }
            finally
            {
                IsRunning = false;
            }
        }

        #region Private Methods

        /// <summary>
        /// The updates that /scan lists with the same filter and FilterApplicableMode.
        /// </summary>
        private Predicate<ComponentInfo> Selection()
        {
            Predicate<SoftwareComponentFilter> filter = _updateCliModel.Filter == null ? null : _updateCliModel.Filter.Compile();
            bool inventoryOnly = (Constants.FilterApplicableModes)Settings.UpdateFilter.FilterApplicableMode != Constants.FilterApplicableModes.None;
            return component => (filter == null || filter(new SoftwareComponentFilter(component.SoftwareComponent)))
                                && (!inventoryOnly || component.SystemApplicability == SystemApplicabilityType.Inventory);
        }

        private void ShowProgress(OperationProgress progress)
        {
            if ((progress.Stage == ProgressStage.Downloading || progress.Stage == ProgressStage.Installing) &&
                (progress.Stage != _shownStage || progress.CurrentItem != _shownItem))
            {
                _shownStage = progress.Stage;
                _shownItem = progress.CurrentItem;
                CliLog.LogInfo(string.Format("{0} update {1} of {2}: {3}...", progress.Stage, progress.CurrentItem, progress.TotalItem, progress.ItemName), false, true);
            }
        }

        /// <summary>
        /// A faulted apply: the catalog could not be downloaded, or an unknown error.
        /// </summary>
        private void Failed(Exception ex)
        {
            CliLog.LogDebug(ex.Message, ex);
            string internetErrorDetails;
            if (ex.InnerException != null && RemoteDownloadException.IsRemoteDownloadException(ex, out internetErrorDetails))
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

        /// <summary>
        /// Prints each update's result and the summary, and handles the reboot: a failed update
        /// gives the failure code, else a reboot that is not done gives the reboot-required code.
        /// </summary>
        private void Complete(ApplyOperationResult result)
        {
            int installed = 0;
            int failed = 0;
            foreach (UpdateInstallResult update in result.Updates)
            {
                CliLog.LogInfo(string.Format("{0}: {1} - {2} -- {3}", update.ReleaseId, update.Name, update.Status, update.Message), true, true);
                if (update.Status == UpdateInstallStatus.Installed || update.Status == UpdateInstallStatus.RebootRequired)
                {
                    installed++;
                }
                else if (update.Status != UpdateInstallStatus.Skipped)
                {
                    failed++;
                }
            }

            CliLog.LogInfo(string.Format("Apply updates completed: {0} installed, {1} failed, {2} skipped of {3} update(s).",
                                         installed, failed, result.Updates.Count - installed - failed, result.Updates.Count), true, true);

            Program.ReturnCode = failed > 0 ? ReturnCodes.ApplyUpdatesFailedError : ReturnCodes.Normal;
            if (result.IsRebootRequired && UpdateCliModel.HandleRequiredReboot(_updateCliModel.RebootConsent, "updates") && failed == 0)
            {
                Program.ReturnCode = ReturnCodes.RebootRequired;
            }
        }

        #endregion
    }
    #endregion
}
