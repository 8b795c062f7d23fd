using System;
using System.Net;

namespace Torritix.Obviria.Transfer
{
    /// <summary>
    /// One download of a remote file (local path, file, http or https URL) to a local path.
    /// </summary>
    public interface IFileTransferOperation
    {
        /// <summary>
        /// The proxy for http and https; null means no proxy.
        /// </summary>
        IWebProxy Proxy { get; set; }

        /// <summary>
        /// Seconds to wait before retrying after a transient error.
        /// </summary>
        uint MinimumRetryDelay { get; set; }

        /// <summary>
        /// Seconds without progress after which the transfer fails.
        /// </summary>
        uint NoProgressTimeout { get; set; }

        TransferOperationStatus TransferStatus { get; }

        /// <summary>
        /// The last error, or null.
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// Starts the transfer in the background; TransferStatus tells how it goes.
        /// </summary>
        void Start();

        void Cancel();
    }
}
