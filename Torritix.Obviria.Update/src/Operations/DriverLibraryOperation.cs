using System;
using System.IO;
using System.Threading;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Installs a driver library (a cab): extracts it into a working folder of its own, checks
    /// with DriverLibraryInstaller.Validate that its Manifest.xml has drivers for this computer's
    /// model and devices, and installs them (InstallAll), handing each driver's result to the
    /// callback as it comes. The working folder is deleted at the end. The result is a
    /// DriverLibraryOperationResult.
    /// </summary>
    internal sealed class DriverLibraryOperation : Operation
    {
        /// <summary>
        /// The invocation name of the operation's request and progress.
        /// </summary>
        public const string InvocationName = "DriverInstall";

        /// <summary>
        /// Validate's message for a library without drivers for this model and its devices.
        /// </summary>
        private const string NOT_FOR_THIS_SYSTEM_MESSAGE = "The driver package is not for this system.";

        // Stages (until ProgressStage has its own): extraction, validation, install.
        private const ProgressStage EXTRACTING_STAGE = ProgressStage.Downloading;
        private const ProgressStage VALIDATING_STAGE = ProgressStage.CollectingInventory;
        private const ProgressStage INSTALLING_STAGE = ProgressStage.Installing;

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DriverLibraryOperation));

        private readonly Action<DriverInstallResult> _driverInstalled;

        /// <param name="driverLibraryLocation">The path of the library's cab.</param>
        /// <param name="driverInstalled">Called on the operation's thread after each driver; may be null.</param>
        public DriverLibraryOperation(string applicationName, string driverLibraryLocation, Action<DriverInstallResult> driverInstalled)
            : base(applicationName, new OperationRequest(InvocationName, driverLibraryLocation))
        {
            _driverInstalled = driverInstalled;
        }

        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            string cabPath = OperationRequest.CatalogLocation;
            string workingFolder = Path.Combine(Path.GetTempPath(), "RALTARIO", "DriverLibrary", Id.ToString("N"));
            try
            {
                SetStage(EXTRACTING_STAGE, 0f, cabPath);
                if (!RemoteFile.ExtractAllFilesFromCab(cabPath, workingFolder, ReportExtraction))
                {
                    throw new InvalidDataException(string.Format("Unable to extract the driver library [{0}].", cabPath));
                }
                cancellationToken.ThrowIfCancellationRequested();

                SetStage(VALIDATING_STAGE, 0.2f, null);
                DriverLibraryInstaller installer = new DriverLibraryInstaller(workingFolder, InventoryCollector.Collect());
                string errorMessage;
                if (!installer.Validate(out errorMessage))
                {
                    _Logger.Info(string.Format("Driver library [{0}] refused: {1}", cabPath, errorMessage));
                    return new DriverLibraryOperationResult(errorMessage, errorMessage == NOT_FOR_THIS_SYSTEM_MESSAGE);
                }
                cancellationToken.ThrowIfCancellationRequested();

                SetStage(INSTALLING_STAGE, 0.3f, null, 0, installer.Drivers.Count);
                installer.InstallAll(ReportDriver);

                using (ProgressState.Access())
                {
                    ProgressState.StageCompletion = 1f;
                    ProgressState.Completion = 1f;
                }
                return new DriverLibraryOperationResult(installer.InstallResults, installer.IsRebootRequired);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(workingFolder))
                    {
                        Directory.Delete(workingFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Warn(string.Format("Unable to delete [{0}]", workingFolder), ex);
                }
            }
        }

        private void ReportExtraction(float completion)
        {
            using (ProgressState.Access())
            {
                // RemoteFile's poller may report once more after extraction has ended.
                if (ProgressState.Stage == EXTRACTING_STAGE)
                {
                    ProgressState.StageCompletion = Math.Min(completion, 1f);
                    ProgressState.Completion = 0.2f * ProgressState.StageCompletion;
                }
            }
        }

        private void ReportDriver(DriverLibraryInstaller.InstallProgress progress)
        {
            using (ProgressState.Access())
            {
                ProgressState.ItemName = progress.Driver.DeviceDescription;
                ProgressState.CurrentItem = progress.Index + 1;
                ProgressState.TotalItem = progress.Total;
                ProgressState.StageCompletion = (float)(progress.Index + 1) / progress.Total;
                ProgressState.Completion = 0.3f + 0.7f * ProgressState.StageCompletion;
            }

            // An exception thrown here is logged by InstallAll and records this driver as not
            // installed.
            if (_driverInstalled != null)
            {
                _driverInstalled(progress.InstallResult);
            }
        }
    }
}
