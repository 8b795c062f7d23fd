using System;
using System.Net;

namespace Torritix.Obviria.Update.Operations.DTO
{
    /// <summary>
    /// The proxy a client asks the engine to use for downloads: its address and, when it needs
    /// one, its credential.
    /// </summary>
    public class ProxyInfo
    {
        public Uri Address { get; set; }

        public NetworkCredential Credential { get; set; }
    }
}
