/*
 * Installs the updates that a catalog scan selects for this computer. Execute loads the catalog
 * and collects the inventory, then has DupCatalogAnalyzer pick the applicable updates, add their
 * prerequisites and drop those whose prerequisites are missing. It orders the rest so that each
 * prerequisite comes before the updates that need it. Install then handles each update in turn: it
 * checks the recorded results of its prerequisites, downloads the package relative to the catalog,
 * verifies its hash and runs it. Every outcome, dropped updates included, goes through Record into
 * one ApplyOperationResult, and Install reads that list back to judge later prerequisites, so each
 * result must be recorded before the next update is installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.App.Core.ServiceAccessor;
using Torritix.Obviria.Execution;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Dispatch;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Update.Operations.Common;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Installs the updates that a scan finds (those the selection picks): puts prerequisites in
    /// place of the updates that need them, drops the updates whose prerequisites are missing and,
    /// in the order of the dependency tree, downloads each package from the catalog's location,
    /// checks its MD5 hash against the catalog and runs it silently (/s; BIOS packages also get
    /// /p=&lt;BIOS password&gt;). Package exit codes: 0 installed, 2 installed and a restart is
    /// needed, any other failed. Each result goes to the install history (IgnoreList) and the
    /// activity log. The result is an ApplyOperationResult.
    /// </summary>
    internal sealed class ApplyOperation : Operation
    {
        /// <summary>
        /// Any exit code other than these two is recorded as Failed.
        /// </summary>
        private const int EXIT_CODE_SUCCESS = 0;
        private const int EXIT_CODE_REBOOT_REQUIRED = 2;
        private const string SILENT_SWITCH = "/s";
        private const string COMPONENT_TYPE_BIOS = "BIOS";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ApplyOperation));

        /// <summary>
        /// When null, every update the analysis finds is kept; otherwise only the updates for which
        /// it returns true.
        /// </summary>
        private readonly Predicate<ComponentInfo> _selection;
        private readonly ApplyOptions _options;
        private readonly ProxyInfo _proxyInfo;

        public ApplyOperation(string applicationName, string catalogLocation, Predicate<ComponentInfo> selection, ApplyOptions options, ProxyInfo proxyInfo)
            : base(applicationName, new OperationRequest(InvocationNames.Apply, catalogLocation))
        {
            _selection = selection;
            // A null options argument falls back to default ApplyOptions, so later reads of
            // DownloadFolder, BiosPassword and AutoSuspendBitLocker need no null check.
            _options = options ?? new ApplyOptions();
            _proxyInfo = proxyInfo;
        }

        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            // Progress runs from 0 for the catalog, 0.05 for the inventory and 0.1 for the
            // analysis; the installs share the remaining 0.9.
            SetStage(ProgressStage.LoadingCatalog, 0f, OperationRequest.CatalogLocation);
            CatalogInfo catalog = CatalogLoader.Load(ApplicationName, OperationRequest.CatalogLocation, _proxyInfo, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            SetStage(ProgressStage.CollectingInventory, 0.05f, null);
            ScanInventory inventory = new ScanInventory(InventoryCollector.Collect());

            SetStage(ProgressStage.AnalyzingUpdates, 0.1f, null);
            DupCatalogAnalyzer analyzer = new DupCatalogAnalyzer(inventory, catalog, ClientCatalogType.Pdk);
            // The selection filters after the analysis, so it only ever narrows the analyzer's
            // list.
            List<ComponentInfo> selected = analyzer.GetSystemUpdates(null, null).Where(update => _selection == null || _selection(update)).ToList();
            // withPrerequisites holds the selected updates plus the prerequisites they need.
            List<ComponentInfo> withPrerequisites = analyzer.GetPrerequisiteComponents(selected);
            // installable is the part of withPrerequisites whose prerequisites are all present;
            // the rest is recorded as Skipped before any install starts.
            List<ComponentInfo> installable = analyzer.RemoveComponentsWithMissingDependencies(withPrerequisites);

            ApplyOperationResult result = new ApplyOperationResult();
            // Dropped updates are recorded first, so they come ahead of the installed ones in
            // result.Updates.
            foreach (ComponentInfo dropped in withPrerequisites.Except(installable))
            {
                Record(result, dropped, new UpdateInstallResult(dropped, UpdateInstallStatus.Skipped, "A prerequisite of the update is not among the updates to install."));
            }

            // GetDependencyInformation refuses an empty list.
            List<ComponentInfo> ordered = installable.Count == 0 ? installable : InstallOrder(analyzer.GetDependencyInformation(installable));
            // Manifest paths are resolved against the catalog location. A location that is not an
            // absolute URI is taken as a file path relative to the current folder, so catalog
            // "cat\c.xml" with ManifestPath "pkg/a.exe" resolves to <current
            // folder>\cat\pkg\a.exe.
            Uri catalogUri;
            if (!Uri.TryCreate(OperationRequest.CatalogLocation, UriKind.Absolute, out catalogUri))
            {
                catalogUri = new Uri(Path.GetFullPath(OperationRequest.CatalogLocation));
            }
            // Without a configured folder, packages go to RALTARIO\Downloads under the temporary
            // folder.
            string downloadFolder = _options.DownloadFolder ?? Path.Combine(Path.GetTempPath(), "RALTARIO", "Downloads");

            // Updates install one at a time in dependency order. Cancellation is checked before
            // each one and leaves Execute by an exception, so results already recorded stay in the
            // history and activity log.
            for (int i = 0; i < ordered.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Record(result, ordered[i], Install(ordered[i], i, ordered.Count, catalogUri, downloadFolder, result, cancellationToken));
            }

            // Completion is set to 1 here even when nothing was installable.
            using (ProgressState.Access())
            {
                ProgressState.StageCompletion = 1f;
                ProgressState.Completion = 1f;
            }
            return result;
        }

        /// <summary>
        /// The updates with each one's prerequisites (its children in the dependency tree) before
        /// it, otherwise in the order of the analysis.
        /// </summary>
        private static List<ComponentInfo> InstallOrder(List<ComponentInfo> updates)
        {
            List<ComponentInfo> ordered = new List<ComponentInfo>();
            // This is a depth-first walk. Given A (which needs B) followed by B, A's turn adds B
            // and then A, and B's own turn finds B already placed.
            foreach (ComponentInfo update in updates)
            {
                AddInOrder(update, updates, ordered);
            }
            return ordered;
        }

        private static void AddInOrder(ComponentInfo update, List<ComponentInfo> updates, List<ComponentInfo> ordered)
        {
            // An update that is already placed ends the walk, so a prerequisite shared by several
            // updates is added only once.
            if (ordered.Contains(update))
            {
                return;
            }
            // Only prerequisites that are themselves in the list are ordered here; for any other
            // prerequisite, Install finds no recorded result and skips the dependent update.
            foreach (DependencyTreeNode prerequisite in Prerequisites(update).Where(node => updates.Contains(node.Component)))
            {
                AddInOrder(prerequisite.Component, updates, ordered);
            }
            ordered.Add(update);
        }

        private static IEnumerable<DependencyTreeNode> Prerequisites(ComponentInfo update)
        {
            // An update without dependency information has no prerequisites.
            return update.Dependency?.ChildDependencyComponents ?? Enumerable.Empty<DependencyTreeNode>();
        }

        private UpdateInstallResult Install(ComponentInfo update, int index, int count, Uri catalogUri, string downloadFolder, ApplyOperationResult result, CancellationToken cancellationToken)
        {
            SoftwareComponent component = update.SoftwareComponent;
            string name = component.Name?.Display?.Value;

            // Uses the latest result recorded for each prerequisite's release ID. Because
            // prerequisites are ordered first, that result exists whenever the prerequisite was in
            // the list.
            foreach (DependencyTreeNode prerequisite in Prerequisites(update))
            {
                UpdateInstallResult prerequisiteResult = result.Updates.LastOrDefault(done => done.ReleaseId == prerequisite.Component.ReleaseID);
                // Only Installed and RebootRequired count as done. A prerequisite that failed, was
                // skipped or has no result makes this update Skipped before anything is
                // downloaded.
                if (prerequisiteResult == null || (prerequisiteResult.Status != UpdateInstallStatus.Installed && prerequisiteResult.Status != UpdateInstallStatus.RebootRequired))
                {
                    return new UpdateInstallResult(update, UpdateInstallStatus.Skipped, string.Format("Its prerequisite {0} was not installed.", prerequisite.Component.ReleaseID));
                }
                // Even after a successful install, a prerequisite marked RequiresRebootToContinue
                // holds back the dependent update for this run and sets the reboot flag on the
                // whole result.
                if (prerequisite.Component.RequiresRebootToContinue)
                {
                    result.IsRebootRequired = true;
                    return new UpdateInstallResult(update, UpdateInstallStatus.Skipped, string.Format("The computer must restart after its prerequisite {0} first.", prerequisite.Component.ReleaseID));
                }
            }

            // The type is compared without case, so "bios" also counts as a BIOS package.
            bool isBios = string.Equals(component.ComponentType?.Value, COMPONENT_TYPE_BIOS, StringComparison.OrdinalIgnoreCase);
            // BitLocker is queried only for BIOS packages. If it is on and automatic suspension is
            // not allowed, the update is skipped before any download.
            bool suspendBitLocker = isBios && WindowsManagement.IsBitLockerOn();
            if (suspendBitLocker && !_options.AutoSuspendBitLocker)
            {
                return new UpdateInstallResult(update, UpdateInstallStatus.Skipped, "BitLocker is on: a BIOS update needs BitLocker to be suspended automatically (autoSuspendBitLocker).");
            }

            // An update at position index of count starts downloading at 0.1 + 0.9 × index / count
            // and starts installing half a step later. With 4 updates, the third (index 2)
            // downloads at 0.55 and installs at 0.1 + 0.9 × 2.5 / 4 = 0.6625.
            SetStage(ProgressStage.Downloading, 0.1f + 0.9f * index / count, name, index + 1, count);
            Uri remote = new Uri(catalogUri, component.ManifestPath);
            // Only the last segment of the manifest path names the local file; any folders in that
            // path are dropped.
            string local = Path.Combine(downloadFolder, Path.GetFileName(component.ManifestPath));
            // Cancellation is checked first, so a cancelled transfer leaves by exception and is
            // not recorded as DownloadFailed.
            if (!RemoteFile.Download(ApplicationName, remote, local, _proxyInfo, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new UpdateInstallResult(update, UpdateInstallStatus.DownloadFailed, string.Format("Unable to download [{0}].", remote));
            }
            // A file whose hash does not match is deleted and never run.
            if (!VerificationProvider.VerifyHash(local, component.HashMD5, HashType.Md5))
            {
                File.Delete(local);
                return new UpdateInstallResult(update, UpdateInstallStatus.HashMismatch, "The downloaded package does not have the catalog's hash; it was not run.");
            }

            SetStage(ProgressStage.Installing, 0.1f + 0.9f * (index + 0.5f) / count, name, index + 1, count);
            // BitLocker is suspended only after the package has been downloaded and verified, just
            // before it runs.
            if (suspendBitLocker)
            {
                WindowsManagement.SuspendBitLocker();
            }
            if (!OperatingSystem.IsWindows())
            {
                // A download has no execute permission on Unix, where the stand-in packages are scripts.
                File.SetUnixFileMode(local, File.GetUnixFileMode(local) | UnixFileMode.UserExecute);
            }
            // BIOS packages with a configured password get the silent switch followed by a quoted
            // /p= argument; every other package gets /s alone.
            string arguments = isBios && !string.IsNullOrEmpty(_options.BiosPassword) ? string.Format("{0} \"/p={1}\"", SILENT_SWITCH, _options.BiosPassword) : SILENT_SWITCH;
            IExecutionOperation execution = ExecutionFactory.CreateExecution(local, arguments, false, true);
            // This blocks until StartAsync completes. A Failed status means the package did not
            // run; otherwise the exit code decides the result.
            if (execution.StartAsync().Result == ExecutionStatus.Failed)
            {
                return new UpdateInstallResult(update, UpdateInstallStatus.Failed, "The package could not be run.");
            }

            switch (execution.ExitCode)
            {
                case EXIT_CODE_SUCCESS:
                    return new UpdateInstallResult(update, UpdateInstallStatus.Installed, "Installed.");
                case EXIT_CODE_REBOOT_REQUIRED:
                    return new UpdateInstallResult(update, UpdateInstallStatus.RebootRequired, "Installed; the computer must restart to complete it.");
                default:
                    return new UpdateInstallResult(update, UpdateInstallStatus.Failed, string.Format("The package exited with code {0}.", execution.ExitCode));
            }
        }

        /// <summary>
        /// Adds the result and records it: a package that ran goes to the install history, and
        /// every result gets an activity-log entry (level Normal for a package that ran, else
        /// Diagnostic).
        /// </summary>
        private void Record(ApplyOperationResult result, ComponentInfo update, UpdateInstallResult installResult)
        {
            _Logger.Info(string.Format("{0}: {1}. {2}", installResult.ReleaseId, installResult.Status, installResult.Message));
            result.Updates.Add(installResult);
            // The |= only ever turns the flag on, so one update needing a restart marks the whole
            // result.
            result.IsRebootRequired |= installResult.Status == UpdateInstallStatus.RebootRequired;

            bool succeeded = installResult.Status == UpdateInstallStatus.Installed || installResult.Status == UpdateInstallStatus.RebootRequired;
            // Installed, RebootRequired and Failed mean the package ran, and only those are
            // written to the install history along with whether they succeeded; Skipped,
            // DownloadFailed and HashMismatch are not.
            bool ran = succeeded || installResult.Status == UpdateInstallStatus.Failed;
            if (ran)
            {
                IgnoreList.RememberInstalledUpdate(update.ReleaseID, succeeded, DateTime.UtcNow);
            }
            // For example, a HashMismatch is logged at Diagnostic level with action Download and
            // outcome Failure, while a Failed exit code is logged at Normal level with action
            // Install and outcome Failure.
            bool downloading = installResult.Status == UpdateInstallStatus.DownloadFailed || installResult.Status == UpdateInstallStatus.HashMismatch;
            ActivityLogWriter.Append(ServiceCfg.ActivityLogPathName, Update.ActivityLogApplicationName, ApplicationName ?? string.Empty,
                                     ran ? CustomLevel.Normal : CustomLevel.Diagnostic, installResult.Message, DateTime.Now,
                                     downloading ? "Download" : "Install", succeeded ? "Success" : installResult.Status == UpdateInstallStatus.Skipped ? "Skipped" : "Failure",
                                     installResult.Name, update.SoftwareComponent.ComponentType?.Value, update.Version);
        }
    }
}
