using System;
using System.IO;
using System.Threading;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations.Common
{
    /// <summary>
    /// Loads the catalog that operations work on from a local path, a file URI or, downloaded
    /// through RemoteFile into a temporary folder that is deleted once it is read, an http, https
    /// or ftp URL.
    /// </summary>
    internal static class CatalogLoader
    {
        public static CatalogInfo Load(string applicationName, string catalogLocation, ProxyInfo proxyInfo, CancellationToken cancellationToken)
        {
            if (!RemoteFile.IsValidUri(catalogLocation))
            {
                return new CatalogInfo { Manifest = CatalogInfo.LoadCatalogFile(catalogLocation, null, ClientCatalogType.Pdk) };
            }

            Uri remote = new Uri(catalogLocation);
            string folder = Path.Combine(Path.GetTempPath(), "RALTARIO", Guid.NewGuid().ToString("N"));
            string catalogPath = Path.Combine(folder, Path.GetFileName(remote.LocalPath));
            try
            {
                if (!RemoteFile.Download(applicationName, remote, catalogPath, proxyInfo, cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new RemoteDownloadException(string.Format("Unable to download the catalog [{0}]", catalogLocation));
                }
                return new CatalogInfo { Manifest = CatalogInfo.LoadCatalogFile(catalogPath, null, ClientCatalogType.Pdk) };
            }
            finally
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
