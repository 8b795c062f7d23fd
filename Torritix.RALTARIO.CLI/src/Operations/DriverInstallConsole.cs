using System;
using System.IO;
using System.Threading;

using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;

using Torritix.RALTARIO.CLI.Log;

namespace Torritix.RALTARIO.CLI.Operations
{
    #region DriverInstallConsole class

    /// <summary>
    /// Installs one driver library (a cab) through the engine: shows the extraction and
    /// validation, prints each driver's result as it comes and a summary, and handles a needed
    /// reboot. Every exit path sets Program.ReturnCode.
    /// </summary>
    public class DriverInstallConsole : IConsoleProcess
    {
        #region Private Constants

        private const string MSG_APP_ERROR = "Driver install action ended due to an unknown error.";

        private const int POLL_INTERVAL_MILLISECONDS = 250;

        /// <summary>
        /// The engine's stages of a driver-library install, in the order they run.
        /// </summary>
        private static readonly ProgressStage[] STAGES = { ProgressStage.Downloading, ProgressStage.CollectingInventory, ProgressStage.Installing };

        #endregion

        #region Private Fields

        private readonly string _driverLibraryLocation;
        private readonly bool _rebootConsent;
        private int _stagesShown;
        private int _extractionShown;
        private readonly object _progressLock = new object();

        #endregion

        #region Constructor

        /// <param name="driverLibraryLocation">The path of the library's cab.</param>
        /// <param name="rebootConsent">Whether the computer restarts when a driver needs it (-reboot=enable).</param>
        public DriverInstallConsole(string driverLibraryLocation, bool rebootConsent)
        {
            _driverLibraryLocation = Path.GetFullPath(driverLibraryLocation);
            _rebootConsent = rebootConsent;
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether the install is running.
        /// </summary>
        public bool IsRunning
        {
            get;
            private set;
        }

        public void Run()
        {
            IsRunning = true;
            try
            {
                Torritix.Obviria.Update.Update engine = UpdateCliModel.Engine;
                Guid operationId = engine.StartDriverLibraryInstall(UpdateCliModel.APPLICATION_NAME, _driverLibraryLocation, DriverInstalled);
                // Ctrl+C waits until the engine has stopped the operation.
                UpdateCliModel.CancelWaitsForService = true;
                OperationProgress progress = UpdateCliModel.WaitForOperation(ShowProgress, POLL_INTERVAL_MILLISECONDS);
                ShowProgress(progress);
                if (progress.IsCanceled)
                {
                    CliLog.LogInfo("The driver install operation was canceled.", true, true);
                    Program.ReturnCode = ReturnCodes.DriverInstallCancelledError;
                }
                else if (progress.IsFaulted)
                {
                    DriverInstall_Failed(progress.Exception);
                }
                else
                {
                    DriverInstall_Complete(engine.GetDriverLibraryResult(operationId));
                }
            }
            catch (Exception ex)
            {
                CliLog.LogDebug(ex.Message, ex);
                CliLog.LogInfo(MSG_APP_ERROR, true, true);
                Program.ReturnCode = ReturnCodes.FatalError;
            }
            finally
            {
                IsRunning = false;
            }
        }

        #region Private Methods

        /// <summary>
        /// Shows the stages up to the current one that were not shown yet, and the extraction's
        /// completion in steps of 10 %. Runs on the polling and on the engine's thread.
        /// </summary>
        private void ShowProgress(OperationProgress progress)
        {
            lock (_progressLock)
            {
                int current = Array.IndexOf(STAGES, progress.Stage);
                while (_stagesShown <= current)
                {
                    switch (STAGES[_stagesShown++])
                    {
                        case ProgressStage.Downloading:
                            CliLog.LogInfo(string.Format("Extracting the driver library '{0}'...", progress.ItemName ?? _driverLibraryLocation), true, true);
                            break;
                        case ProgressStage.CollectingInventory:
                            ShowExtraction(100);
                            CliLog.LogInfo("Validating the driver library for this system...", true, true);
                            break;
                        case ProgressStage.Installing:
                            CliLog.LogInfo(string.Format("Installing {0} driver(s)...", progress.TotalItem), true, true);
                            break;
                    }
                }

                if (progress.Stage == ProgressStage.Downloading)
                {
                    ShowExtraction((int)(progress.StageCompletion * 10) * 10);
                }
            }
        }

        private void ShowExtraction(int percent)
        {
            if (percent > _extractionShown)
            {
                _extractionShown = percent;
                CliLog.LogInfo(string.Format("Extracted: {0} %", percent), false, true);
            }
        }

        /// <summary>
        /// Prints one driver's result; called on the engine's thread as each driver ends. A driver
        /// that was not installed failed, even though its IsCompleted is true.
        /// </summary>
        private void DriverInstalled(DriverInstallResult result)
        {
            // The stage lines come first, even when the last poll has not seen them yet.
            ShowProgress(UpdateCliModel.Engine.GetProgress());
            string state = !result.IsInstalled ? "failed"
                         : result.IsRebootRequired ? "installed, reboot needed"
                         : "installed";
            CliLog.LogInfo(string.Format("{0}: {1}", result.DeviceName, state), true, true);
        }

        /// <summary>
        /// A faulted install: the cab could not be extracted, or an unknown error.
        /// </summary>
        private void DriverInstall_Failed(Exception ex)
        {
            CliLog.LogDebug(ex.Message, ex);
            if (ex.InnerException is InvalidDataException)
            {
                CliLog.LogInfo(string.Format("Unable to extract the driver library '{0}'.", _driverLibraryLocation), true, true);
                Program.ReturnCode = ReturnCodes.DriverInstallExtractionError;
            }
            else
            {
                CliLog.LogInfo(MSG_APP_ERROR, true, true);
                Program.ReturnCode = ReturnCodes.FatalError;
            }
        }

        /// <summary>
        /// The summary of a completed install, or why the library was refused, and the reboot.
        /// </summary>
        private void DriverInstall_Complete(DriverLibraryOperationResult result)
        {
            if (result.ErrorMessage != null)
            {
                CliLog.LogInfo(result.ErrorMessage, true, true);
                Program.ReturnCode = result.IsNotForThisSystem ? ReturnCodes.DriverInstallNotForThisSystemError : ReturnCodes.DriverInstallInvalidLibraryError;
                return;
            }

            int installed = result.Drivers.FindAll(driver => driver.IsInstalled).Count;
            int failed = result.Drivers.Count - installed;
            CliLog.LogInfo(string.Format("Driver install completed: {0} installed, {1} failed of {2} driver(s).", installed, failed, result.Drivers.Count), true, true);

            Program.ReturnCode = failed > 0 ? ReturnCodes.DriverInstallDriverFailedError : ReturnCodes.Normal;
            if (result.IsRebootRequired && UpdateCliModel.HandleRequiredReboot(_rebootConsent, "driver install") && failed == 0)
            {
                Program.ReturnCode = ReturnCodes.RebootRequired;
            }
        }

        #endregion
    }
    #endregion
}
