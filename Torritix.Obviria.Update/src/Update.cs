using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.App.Core.Configuration;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Common;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.DTO;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// Where the programs call the update engine. It runs one operation at a time in the
    /// background: start it, poll GetProgress until IsCompleted, then read the result by the id
    /// Start returned. Results stay readable for a minute after completion.
    /// </summary>
    public class Update
    {
        /// <summary>
        /// The appname of the activity-log entries that apply writes.
        /// </summary>
        public const string ActivityLogApplicationName = "Obviria";

        private readonly OperationContainer _operationContainer = new OperationContainer();

        /// <summary>
        /// True while an operation of this instance is still running.
        /// </summary>
        public bool IsBusy
        {
            get { return _operationContainer.IsCompleted == false; }
        }

        /// <summary>
        /// Starts a scan for the updates of the catalog that apply to this computer. The catalog
        /// location is a local path, a file URI or an http, https or ftp URL (downloaded with the
        /// proxy, or the system's). Throws InvalidOperationException while another operation runs.
        /// </summary>
        /// <param name="applicationName">The client; only it may cancel the scan.</param>
        /// <returns>The operation id, for GetScanResult.</returns>
        public Guid StartScan(string applicationName, string catalogLocation, ProxyInfo proxyInfo = null)
        {
            return _operationContainer.Start(new ScanOperation(applicationName, catalogLocation, proxyInfo));
        }

        /// <summary>
        /// Starts installing the updates that a scan of the catalog finds, or those of them that
        /// the selection picks (null: all). Prerequisites take the place of the updates that need
        /// them, updates whose prerequisites are not among them are skipped, and the rest are
        /// downloaded from the catalog's location, checked against the catalog's hash and run in
        /// dependency order. Each result is written to the install history and to the activity log
        /// (ServiceCfg.ActivityLogPathName). Progress stages: LoadingCatalog, CollectingInventory,
        /// AnalyzingUpdates, then Downloading and Installing per update (ItemName, CurrentItem,
        /// TotalItem). Throws InvalidOperationException while another operation runs.
        /// </summary>
        /// <param name="applicationName">The client; only it may cancel, and it is the entries' source.</param>
        /// <param name="options">The download folder, BIOS password and BitLocker choice; null gives the defaults.</param>
        /// <returns>The operation id, for GetApplyResult.</returns>
        public Guid StartApply(string applicationName, string catalogLocation, Predicate<ComponentInfo> selection, ApplyOptions options, ProxyInfo proxyInfo = null)
        {
            return _operationContainer.Start(new ApplyOperation(applicationName, catalogLocation, selection, options, proxyInfo));
        }

        /// <summary>
        /// The result of a completed apply: each update's status and message, and whether the
        /// computer must restart. Null while it runs and when it faulted or was cancelled.
        /// </summary>
        public ApplyOperationResult GetApplyResult(Guid operationId)
        {
            return _operationContainer.GetResult(operationId) as ApplyOperationResult;
        }

        /// <summary>
        /// The update history: a stream of the activity log (UTF-16 XML, a LogEntries root) with
        /// the entries of the application that record a successful install. Throws
        /// FileNotFoundException while the activity log does not exist.
        /// </summary>
        public Stream UpdateHistoryGetStream(string applicationName = ActivityLogApplicationName)
        {
            return new ActivityLog().UpdateHistoryGetStream(ServiceCfg.ActivityLogPathName, applicationName);
        }

        /// <summary>
        /// A stream of the activity log (UTF-16 XML, a LogEntries root) with the application's
        /// entries whose timestamp (local time) falls in the range, given in UTC (From included, To
        /// excluded). Throws FileNotFoundException while the activity log does not exist.
        /// </summary>
        public Stream ActivityLogGetStream(TimeRange timeRange, string applicationName = ActivityLogApplicationName)
        {
            return new ActivityLog().ActivityLogGetStream(ServiceCfg.ActivityLogPathName, applicationName, timeRange, Language.English);
        }

        /// <summary>
        /// The progress of the latest operation. A faulted operation's Exception wraps the cause
        /// (a RemoteDownloadException when the catalog could not be downloaded). Throws
        /// InvalidOperationException when no operation was started or its result has expired.
        /// </summary>
        public OperationProgress GetProgress()
        {
            return _operationContainer.GetProgress();
        }

        /// <summary>
        /// The updates a completed scan found, as DupCatalogAnalyzer.GetSystemUpdates returns them:
        /// the ones that match a device of the computer (SystemApplicability Inventory) first, then
        /// the other packages of the catalog for this model that are not installed (Catalog). Null
        /// while the scan runs or when it faulted or was cancelled.
        /// </summary>
        public List<ComponentInfo> GetScanResult(Guid operationId)
        {
            ScanOperationResult result = _operationContainer.GetResult(operationId) as ScanOperationResult;
            if (result != null)
            {
                RALTARIOCfg.LastCheck = DateTime.Now;
            }
            return result == null ? null : result.Updates;
        }

        /// <summary>
        /// When a scan last gave its result (GetScanResult); MinValue before the first.
        /// </summary>
        public DateTime GetLastCheck()
        {
            return RALTARIOCfg.LastCheck;
        }

        /// <summary>
        /// Asks the latest operation to stop. Throws InvalidOperationException when another
        /// application started it.
        /// </summary>
        public void Cancel(string applicationName)
        {
            _operationContainer.Cancel(applicationName);
        }

        /// <summary>
        /// True when the catalog has packages for this computer's model (its system ID).
        /// </summary>
        public bool IsCatalogSupported(string applicationName, string catalogLocation, ProxyInfo proxyInfo = null)
        {
            CatalogInfo catalog = CatalogLoader.Load(applicationName, catalogLocation, proxyInfo, CancellationToken.None);
            string systemId = new ScanInventory(InventoryCollector.Collect()).SystemId;
            return catalog.Manifest.SoftwareComponents.Any(component => component.SupportedSystems.Contains(systemId, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Starts installing a driver library (a cab): extracts it into a working folder of its own
        /// (deleted at the end), checks that its Manifest.xml has drivers for this computer's model
        /// and devices, and installs each with DPInst. driverInstalled, when given, is called on the
        /// engine's thread with each driver's result as it comes. A cab that cannot be extracted
        /// faults the operation. Throws InvalidOperationException while another operation runs.
        /// </summary>
        /// <param name="applicationName">The client; only it may cancel the operation.</param>
        /// <param name="driverLibraryLocation">The path of the library's cab.</param>
        /// <returns>The operation id, for GetDriverLibraryResult.</returns>
        public Guid StartDriverLibraryInstall(string applicationName, string driverLibraryLocation, Action<DriverInstallResult> driverInstalled = null)
        {
            return _operationContainer.Start(new DriverLibraryOperation(applicationName, driverLibraryLocation, driverInstalled));
        }

        /// <summary>
        /// The result of a completed driver-library install: each attempted driver's result, whether
        /// a restart is needed, or why the library was refused. Null while it runs and when it
        /// faulted or was cancelled.
        /// </summary>
        public DriverLibraryOperationResult GetDriverLibraryResult(Guid operationId)
        {
            return _operationContainer.GetResult(operationId) as DriverLibraryOperationResult;
        }
    }
}
