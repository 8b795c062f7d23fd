using System;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// A download from the network failed: the proxy could not be reached, or a catalog or
    /// package could not be downloaded.
    /// </summary>
    public class RemoteDownloadException : Exception
    {
        public RemoteDownloadException(string message)
            : base(message)
        {
        }

        public RemoteDownloadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// True when the exception or one it wraps (inner exceptions, the exceptions of an
        /// AggregateException) is a RemoteDownloadException; details then holds its message and
        /// that of its cause.
        /// </summary>
        public static bool IsRemoteDownloadException(Exception ex, out string details)
        {
            details = null;
            if (ex == null)
            {
                return false;
            }

            RemoteDownloadException downloadException = ex as RemoteDownloadException;
            if (downloadException != null)
            {
                details = downloadException.InnerException == null
                    ? downloadException.Message
                    : string.Format("{0} {1}", downloadException.Message, downloadException.InnerException.Message);
                return true;
            }

            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    if (IsRemoteDownloadException(inner, out details))
                    {
                        return true;
                    }
                }
                return false;
            }

            return IsRemoteDownloadException(ex.InnerException, out details);
        }
    }
}
