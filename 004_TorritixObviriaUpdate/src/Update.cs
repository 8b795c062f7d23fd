using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
            return result == null ? null : result.Updates;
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
    }
}
