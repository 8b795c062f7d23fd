using System;
using System.Text.RegularExpressions;

namespace Torritix.Obviria.FrameworkCore.IO
{
    /// <summary>
    /// Builds the address of a proxy server from a host (with or without scheme and port) and a
    /// port.
    /// </summary>
    public static class ProxyUriUtility
    {
        public enum ReturnCodes
        {
            Successful,
            InvalidOptionForScheme,
            InvalidScheme,
            HostNamePortMismatch,
            InvalidPort
        }

        /// <summary>
        /// The port written in the host, as in "proxy:8080" or "http://[::1]:8080".
        /// </summary>
        private static readonly Regex _authorityPort = new Regex(@"^(?:\[[^\]]*\]|[^:\[\]]*):(\d+)$");

        public static bool IsPortNumberInRange(int port)
        {
            return port >= 0 && port <= 65535;
        }

        /// <summary>
        /// Makes the proxy address. A port written in the host must agree with the port given;
        /// a port of -1 or null means none given. The scheme is http when the host names none.
        /// </summary>
        /// <param name="host">The proxy host, such as "proxy", "proxy:8080" or "https://proxy".</param>
        /// <param name="port">The proxy port.</param>
        /// <param name="exceptionReporter">Receives an exception raised while building the address.</param>
        /// <param name="proxyUri">The proxy address; null unless Successful is returned.</param>
        public static ReturnCodes MakeProxyUri(string host, int? port, Action<Exception> exceptionReporter, out Uri proxyUri)
        {
            proxyUri = null;
            if (string.IsNullOrWhiteSpace(host))
            {
                return ReturnCodes.InvalidOptionForScheme;
            }

            string text = host.Contains("://") ? host : Uri.UriSchemeHttp + "://" + host;
            Uri parsed;
            if (!Uri.TryCreate(text, UriKind.Absolute, out parsed))
            {
                return ReturnCodes.InvalidOptionForScheme;
            }

            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            {
                return ReturnCodes.InvalidScheme;
            }

            if (parsed.AbsolutePath != "/" || parsed.Query.Length > 0 || parsed.Fragment.Length > 0 || parsed.UserInfo.Length > 0)
            {
                return ReturnCodes.InvalidOptionForScheme;
            }

            string authority = text.Substring(text.IndexOf("://", StringComparison.Ordinal) + 3).TrimEnd('/');
            Match hostPort = _authorityPort.Match(authority);
            int? givenPort = (port.HasValue && port.Value != -1) ? port : null;
            int? effectivePort = givenPort;
            if (hostPort.Success)
            {
                if (givenPort.HasValue && givenPort.Value != parsed.Port)
                {
                    return ReturnCodes.HostNamePortMismatch;
                }

                effectivePort = parsed.Port;
            }

            if (!effectivePort.HasValue || !IsPortNumberInRange(effectivePort.Value))
            {
                return ReturnCodes.InvalidPort;
            }

            try
            {
                proxyUri = new UriBuilder(parsed.Scheme, parsed.Host, effectivePort.Value).Uri;
                return ReturnCodes.Successful;
            }
            catch (Exception ex)
            {
                if (exceptionReporter != null)
                {
                    exceptionReporter(ex);
                }

                return ReturnCodes.InvalidOptionForScheme;
            }
        }
    }
}
