using System;
using System.Net.Http;
using Torritix.Obviria.Update.Operations.DTO;

namespace Torritix.Obviria.ServiceShell.Proxy
{
    /// <summary>
    /// Chooses the proxy for a download.
    /// </summary>
    public static class ProxySelector
    {
        /// <summary>
        /// Returns the given proxy when it has an address. Otherwise, for http and https, returns
        /// the system's proxy for the URL (on this machine: the http_proxy, https_proxy and no_proxy
        /// variables) with the given credential, or the given value when the URL bypasses it.
        /// </summary>
        public static ProxyInfo AutoSelectProxy(Uri remote, ProxyInfo proxyInfo)
        {
            if (proxyInfo?.Address != null || remote == null || remote.IsFile)
            {
                return proxyInfo;
            }

            if (!HttpClient.DefaultProxy.IsBypassed(remote))
            {
                Uri address = HttpClient.DefaultProxy.GetProxy(remote);
                if (address != null && address != remote)
                {
                    return new ProxyInfo { Address = address, Credential = proxyInfo?.Credential };
                }
            }
            return proxyInfo;
        }
    }
}
