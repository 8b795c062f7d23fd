using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Torritix.App.Core.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Client;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;

namespace Torritix.RALTARIO.ViewModels
{
    /// <summary>
    /// The desktop program's calls of the update engine (through InstanceHandler): a scan that
    /// keeps the updates the stored update filter passes, and an apply of chosen updates. Both
    /// wait for the operation; the catalog and proxy come from the settings.
    /// </summary>
    internal static class UpdateOperations
    {
        private const int POLL_INTERVAL_MILLISECONDS = 250;
        private const int START_TRIES = 3;

        private static readonly InstanceHandler _instanceHandler = new InstanceHandler(App.AppInfo);

        /// <summary>
        /// The applicable updates that pass the update filter; null when the scan was cancelled.
        /// Throws the fault of a failed scan (an AggregateException around the cause).
        /// </summary>
        public static List<UpdateComponentViewModel> Scan(Action<OperationProgress> onProgress)
        {
            string catalogLocation = CatalogLocation;
            ProxyInfo proxyInfo = Proxy;
            Guid operationId = Guid.Empty;
            _instanceHandler.ExecuteClient(T => { operationId = T.StartScan(App.AppInfo.Name, catalogLocation, proxyInfo); }, START_TRIES);
            if (!Wait(onProgress))
            {
                return null;
            }

            List<ComponentInfo> updates = null;
            _instanceHandler.ExecuteClient(T => { updates = T.GetScanResult(operationId); }, 1);
            Predicate<SoftwareComponentFilter> filter = SoftwareComponentFilter.Create(
                Selected(new[] { "bios", "firmware", "driver", "application", "utility", SoftwareComponentFilter.OTHERS },
                         Settings.UpdateFilter.UpdateType.IsBiosSelected, Settings.UpdateFilter.UpdateType.IsFirmwareSelected,
                         Settings.UpdateFilter.UpdateType.IsDriverSelected, Settings.UpdateFilter.UpdateType.IsApplicationSelected,
                         Settings.UpdateFilter.UpdateType.IsUtilitySelected, Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected),
                Selected(new[] { "critical", "recommended", "optional" },
                         Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected, Settings.UpdateFilter.RecommendedLevel.IsRecommendedUpdatesSelected,
                         Settings.UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected),
                Selected(new[] { "audio", "chipset", "input", "network", "storage", "video", SoftwareComponentFilter.OTHERS },
                         Settings.UpdateFilter.DeviceCategory.IsAudioSelected, Settings.UpdateFilter.DeviceCategory.IsChipsetSelected,
                         Settings.UpdateFilter.DeviceCategory.IsInputSelected, Settings.UpdateFilter.DeviceCategory.IsNetworkSelected,
                         Settings.UpdateFilter.DeviceCategory.IsStorageSelected, Settings.UpdateFilter.DeviceCategory.IsVideoSelected,
                         Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected)).Compile();
            bool inventoryOnly = Settings.UpdateFilter.FilterApplicableMode == FilterApplicableModes.InventoryComponentsOnly;
            return updates.Where(update => filter(new SoftwareComponentFilter(update.SoftwareComponent))
                                           && (!inventoryOnly || update.SystemApplicability == SystemApplicabilityType.Inventory))
                          .Select(update => new UpdateComponentViewModel(update))
                          .ToList();
        }

        /// <summary>
        /// Installs the updates of the release IDs (with their prerequisites), with the stored
        /// download folder, BIOS password and BitLocker choice. Null when cancelled; throws the
        /// fault of a failed apply.
        /// </summary>
        public static ApplyOperationResult Apply(ICollection<string> releaseIds, Action<OperationProgress> onProgress)
        {
            string catalogLocation = CatalogLocation;
            ProxyInfo proxyInfo = Proxy;
            string downloadFolder = Settings.General.DownloadLocation;
            ApplyOptions options = new ApplyOptions
            {
                DownloadFolder = string.IsNullOrEmpty(downloadFolder) ? null : downloadFolder,
                BiosPassword = Settings.General.BiosPassword,
                AutoSuspendBitLocker = Settings.General.AutoSuspendBitLocker
            };
            Guid operationId = Guid.Empty;
            _instanceHandler.ExecuteClient(T => { operationId = T.StartApply(App.AppInfo.Name, catalogLocation, update => releaseIds.Contains(update.ReleaseID), options, proxyInfo); }, START_TRIES);
            if (!Wait(onProgress))
            {
                return null;
            }

            ApplyOperationResult result = null;
            _instanceHandler.ExecuteClient(T => { result = T.GetApplyResult(operationId); }, 1);
            return result;
        }

        /// <summary>
        /// True while an operation of the engine runs.
        /// </summary>
        public static bool IsBusy
        {
            get
            {
                bool isBusy = false;
                _instanceHandler.ExecuteClient(T => { isBusy = T.IsBusy; }, 1);
                return isBusy;
            }
        }

        /// <summary>
        /// Polls the operation until it ends; false when it was cancelled.
        /// </summary>
        private static bool Wait(Action<OperationProgress> onProgress)
        {
            while (true)
            {
                OperationProgress progress = null;
                _instanceHandler.ExecuteClient(T => { progress = T.GetProgress(); }, 1);
                onProgress(progress);
                if (progress.IsCompleted)
                {
                    if (progress.IsFaulted)
                    {
                        throw progress.Exception;
                    }

                    return !progress.IsCanceled;
                }

                Thread.Sleep(POLL_INTERVAL_MILLISECONDS);
            }
        }

        /// <summary>
        /// The stored catalog location (the first of several), else the default catalog.
        /// </summary>
        private static string CatalogLocation
        {
            get
            {
                string catalogLocation = Settings.General.CatalogLocation;
                if (string.IsNullOrEmpty(catalogLocation))
                {
                    catalogLocation = RALTARIOCfg.DefaultCatalogLocation;
                }

                return catalogLocation.Split(';')[0].Trim();
            }
        }

        /// <summary>
        /// The stored custom proxy; null for the system's.
        /// </summary>
        private static ProxyInfo Proxy
        {
            get
            {
                string server = Settings.General.CustomProxySettings.Server;
                if (Settings.General.CustomProxySettings.UseDefaultProxy || string.IsNullOrEmpty(server))
                {
                    return null;
                }

                return new ProxyInfo
                {
                    Address = new UriBuilder(Uri.UriSchemeHttp, server, Settings.General.CustomProxySettings.Port).Uri,
                    Credential = Settings.General.CustomProxySettings.UseAuthentication
                        ? new NetworkCredential(Settings.General.CustomProxySettings.ProxyAuthentication.UserName, Settings.General.CustomProxySettings.ProxyAuthentication.Password)
                        : null
                };
            }
        }

        private static IEnumerable<string> Selected(string[] names, params bool[] selected)
        {
            return names.Where((name, index) => selected[index]);
        }
    }
}
