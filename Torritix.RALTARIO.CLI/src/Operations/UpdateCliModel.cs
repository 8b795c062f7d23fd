using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using ServiceAccessor = Torritix.App.Core.ServiceAccessor;
using Torritix.App.Core.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Client;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.RALTARIO.CLI.Log;
using Settings = Torritix.Obviria.UserSettings.Configuration.Settings;

namespace Torritix.RALTARIO.CLI.Operations
{
    /// <summary>
    /// The command-line program's access to the update engine, which runs in this process: scans
    /// the catalog at CatalogPath and hands back the updates that pass Filter.
    /// </summary>
    public class UpdateCliModel
    {
        #region Constants

        /// <summary>
        /// The name this program gives the engine; only this name may cancel its operations.
        /// </summary>
        public const string APPLICATION_NAME = "Torritix.RALTARIO.CLI";

        private const int POLL_INTERVAL_MILLISECONDS = 250;

        #endregion

        #region Private Fields

        /// <summary>
        /// The engine, one for every operation of this process.
        /// </summary>
        private static readonly Torritix.Obviria.Update.Update _engine = new Torritix.Obviria.Update.Update();

        #endregion

        #region Public Properties

        /// <summary>
        /// Whether a cancellation (Ctrl+C) waits until the engine has stopped the operation before
        /// the cancelled callback; when false the callback runs at once.
        /// </summary>
        public static bool CancelWaitsForService { get; set; }

        /// <summary>
        /// The engine, one for every operation of this process.
        /// </summary>
        internal static Torritix.Obviria.Update.Update Engine
        {
            get { return _engine; }
        }

        /// <summary>
        /// The updates to keep; null keeps every one.
        /// </summary>
        public Expression<Predicate<SoftwareComponentFilter>> Filter { get; set; }

        /// <summary>
        /// The catalog to scan: a file or an http(s) address.
        /// </summary>
        public Uri CatalogPath { get; set; }

        /// <summary>
        /// Whether the user allows a restart after installing updates (-reboot=enable).
        /// </summary>
        public bool RebootConsent { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Restarts the computer when the user consented (-reboot=enable); else records the pending
        /// reboot, which the next scan compares as text with the last boot time.
        /// </summary>
        /// <param name="operationName">What the reboot completes, for the message.</param>
        /// <returns>True when the reboot is left pending.</returns>
        internal static bool HandleRequiredReboot(bool rebootConsent, string operationName)
        {
            if (rebootConsent)
            {
                CliLog.LogInfo(string.Format("The system restarts to complete the {0}.", operationName), true, true);
                ServiceAccessor.WindowsManagement.Restart();
                return false;
            }

            RALTARIOCfg.RequiredRebootPending = ServiceAccessor.WindowsManagement.LastRebootTime().ToString();
            CliLog.LogInfo(string.Format("A reboot is required to complete the {0}.", operationName), true, true);
            return true;
        }


        /// <summary>
        /// The filter of -updateType, -updateSeverity and -updateDeviceCategory (comma-separated
        /// values); for an option that is null, the stored update filter settings.
        /// </summary>
        public static Expression<Predicate<SoftwareComponentFilter>> CreateFilter(string updateTypes, string updateSeverities, string deviceCategories)
        {
            return SoftwareComponentFilter.Create(
                Values(updateTypes, UpdateConfigureSettings.UpdateTypeValues,
                       Settings.UpdateFilter.UpdateType.IsBiosSelected, Settings.UpdateFilter.UpdateType.IsFirmwareSelected,
                       Settings.UpdateFilter.UpdateType.IsDriverSelected, Settings.UpdateFilter.UpdateType.IsApplicationSelected,
                       Settings.UpdateFilter.UpdateType.IsUtilitySelected, Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected),
                Values(updateSeverities, UpdateConfigureSettings.UpdateSeverityValues,
                       Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected, Settings.UpdateFilter.RecommendedLevel.IsRecommendedUpdatesSelected,
                       Settings.UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected),
                Values(deviceCategories, UpdateConfigureSettings.UpdateDeviceCategoryValues,
                       Settings.UpdateFilter.DeviceCategory.IsAudioSelected, Settings.UpdateFilter.DeviceCategory.IsChipsetSelected,
                       Settings.UpdateFilter.DeviceCategory.IsInputSelected, Settings.UpdateFilter.DeviceCategory.IsNetworkSelected,
                       Settings.UpdateFilter.DeviceCategory.IsStorageSelected, Settings.UpdateFilter.DeviceCategory.IsVideoSelected,
                       Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected));
        }

        /// <summary>
        /// Whether an operation of the engine is still running. When it is, waits a moment before
        /// answering, so that callers can poll in a loop.
        /// </summary>
        /// <param name="logState">Whether to write the answer to the log file.</param>
        public bool CheckIfServiceBusy(bool logState)
        {
            bool isBusy = _engine.IsBusy;
            if (logState)
            {
                CliLog.LogDebug(string.Format("Update engine busy: {0}", isBusy), null);
            }

            if (isBusy)
            {
                Thread.Sleep(POLL_INTERVAL_MILLISECONDS);
            }

            return isBusy;
        }

        /// <summary>
        /// Whether the catalog has updates for this computer's model. An error reading the catalog
        /// is thrown as an AggregateException around its cause, as the scan reports it.
        /// </summary>
        public bool IsTorritixCatalogSupported()
        {
            try
            {
                return _engine.IsCatalogSupported(APPLICATION_NAME, CatalogLocation);
            }
            catch (Exception ex)
            {
                CliLog.LogDebug(ex.Message, ex);
                throw new AggregateException(ex);
            }
        }

        /// <summary>
        /// Scans in the background and calls one of the callbacks: complete with the updates that
        /// pass Filter, failed with the error, or cancelled when Ctrl+C stopped the scan.
        /// </summary>
        public void GetApplicableUpdates(Action<List<TorritixUpdatePackageInfo>> complete, Action<Exception> failed, Action<Exception> cancelled)
        {
            Task.Run(() =>
            {
                OperationProgress progress = null;
                List<TorritixUpdatePackageInfo> updates = null;
                Exception error = null;
                try
                {
                    Guid operationId = _engine.StartScan(APPLICATION_NAME, CatalogLocation);
                    progress = WaitForOperation(polled => { }, POLL_INTERVAL_MILLISECONDS);
                    if (progress != null && progress.IsFaulted)
                    {
                        error = progress.Exception;
                    }
                    else if (progress != null && !progress.IsCanceled)
                    {
                        updates = Select(_engine.GetScanResult(operationId));
                    }
                }
                catch (Exception ex)
                {
                    error = new AggregateException(ex);
                }

                if (error != null)
                {
                    CliLog.LogDebug(error.Message, error);
                    failed(error);
                }
                else if (progress == null || progress.IsCanceled)
                {
                    cancelled(new OperationCanceledException("The scan was cancelled."));
                }
                else
                {
                    complete(updates);
                }
            });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The catalog location as the engine takes it: a local path or an address.
        /// </summary>
        internal string CatalogLocation
        {
            get { return CatalogPath.IsFile ? CatalogPath.LocalPath : CatalogPath.AbsoluteUri; }
        }

        /// <summary>
        /// Polls the running operation until it ends, shows each progress it polls and passes
        /// Ctrl+C on to it. Returns its last progress, or null when the cancellation does not wait
        /// for the engine.
        /// </summary>
        internal static OperationProgress WaitForOperation(Action<OperationProgress> showProgress, int pollIntervalMilliseconds)
        {
            bool cancelSent = false;
            OperationProgress progress = _engine.GetProgress();
            while (!progress.IsCompleted)
            {
                if (Program.IsCancellationRequested && !cancelSent)
                {
                    _engine.Cancel(APPLICATION_NAME);
                    cancelSent = true;
                    if (!CancelWaitsForService)
                    {
                        return null;
                    }
                }

                showProgress(progress);
                Thread.Sleep(pollIntervalMilliseconds);
                progress = _engine.GetProgress();
            }

            return progress;
        }

        /// <summary>
        /// The scan's updates that pass Filter; null when the scan gave no result.
        /// </summary>
        private List<TorritixUpdatePackageInfo> Select(List<ComponentInfo> components)
        {
            if (components == null)
            {
                return null;
            }

            Predicate<SoftwareComponentFilter> filter = Filter == null ? null : Filter.Compile();
            return components.Where(component => filter == null || filter(new SoftwareComponentFilter(component.SoftwareComponent)))
                             .Select(component => new TorritixUpdatePackageInfo(component))
                             .ToList();
        }

        /// <summary>
        /// The named values that are selected: those of the option when it is given, else those
        /// whose stored setting is true (in the order of names).
        /// </summary>
        private static IEnumerable<string> Values(string option, string[] names, params bool[] stored)
        {
            if (option != null)
            {
                return option.Split(',').Select(value => value.Trim());
            }

            return names.Where((name, index) => stored[index]);
        }

        #endregion
    }
}
