/*
 * Finds the updates that apply to this computer without installing anything. It loads the catalog
 * through the given proxy, collects the inventory and has DupCatalogAnalyzer list the system
 * updates, and that list becomes the ScanOperationResult. Progress moves through stages at 0, 0.3
 * and 0.6 and is set complete at the end.
 */
using System.Threading;
using Torritix.Obviria.ServiceShell.Dispatch;
using Torritix.Obviria.Update.Operations.Common;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Finds the updates that apply to the computer: loads the catalog, reads the inventory and
    /// analyses them (DupCatalogAnalyzer.GetSystemUpdates). The result is a ScanOperationResult.
    /// </summary>
    internal sealed class ScanOperation : Operation
    {
        private readonly ProxyInfo _proxyInfo;

        public ScanOperation(string applicationName, string catalogLocation, ProxyInfo proxyInfo)
            : base(applicationName, new OperationRequest(InvocationNames.Scan, catalogLocation))
        {
            _proxyInfo = proxyInfo;
        }

        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            SetStage(ProgressStage.LoadingCatalog, 0f, OperationRequest.CatalogLocation);
            CatalogInfo catalog = CatalogLoader.Load(ApplicationName, OperationRequest.CatalogLocation, _proxyInfo, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            SetStage(ProgressStage.CollectingInventory, 0.3f, null);
            ScanInventory inventory = new ScanInventory(InventoryCollector.Collect());
            // Cancellation is checked only between steps, so a request made during a step takes
            // effect once that step returns.
            cancellationToken.ThrowIfCancellationRequested();

            SetStage(ProgressStage.AnalyzingUpdates, 0.6f, null);
            ScanOperationResult result = new ScanOperationResult(new DupCatalogAnalyzer(inventory, catalog, ClientCatalogType.Pdk).GetSystemUpdates(null, null));
            cancellationToken.ThrowIfCancellationRequested();

            using (ProgressState.Access())
            {
                ProgressState.StageCompletion = 1f;
                ProgressState.Completion = 1f;
            }
            return result;
        }
    }
}
