/*
 * Copies one file per operation from a local path or an HTTP(S) server into a local file.
 * CreateOperationAsync only builds the operation. The caller sets Proxy, MinimumRetryDelay and
 * NoProgressTimeout, calls Start, and then polls TransferStatus and Exception, because Run works
 * on a pool thread and reports only through them. Run retries transient failures, waiting
 * MinimumRetryDelay seconds between attempts, until the time since the last data plus that delay
 * exceeds NoProgressTimeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Transfer
{
    /// <summary>
    /// Creates the file transfers of one application.
    /// </summary>
    public sealed class FileTransferManager
    {
        private readonly string _applicationName;

        internal FileTransferManager(string applicationName)
        {
            _applicationName = applicationName;
        }

        /// <param name="remote">The source: a file URI (also made from a local path) or an http or https URL.</param>
        /// <param name="local">The local file to write.</param>
        /// <param name="credentials">Credentials for the server, or null.</param>
        public Task<IFileTransferOperation> CreateOperationAsync(Uri remote, string local, ICredentials credentials)
        {
            // Nothing starts here; the operation stays Queued until Start.
            return Task.FromResult<IFileTransferOperation>(new FileTransferOperation(_applicationName, remote, local, credentials));
        }

        /// <summary>
        /// Copies the source to a ".part" file beside the target and moves it into place when
        /// complete. Transient errors (network, I/O other than a missing file, server errors,
        /// no data for NoProgressTimeout) are retried after MinimumRetryDelay until
        /// NoProgressTimeout has passed without progress; other errors fail at once.
        /// </summary>
        private sealed class FileTransferOperation : IFileTransferOperation
        {
            private static readonly ILog _Logger = LogManager.GetLogger(typeof(FileTransferManager));

            private readonly string _applicationName;
            private readonly Uri _remote;
            private readonly string _local;
            private readonly ICredentials _credentials;
            /// <summary>
            /// Cancel signals this source, and the HTTP request, every read and write, and the
            /// retry wait all observe it.
            /// </summary>
            private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
            /// <summary>
            /// Volatile because Run writes the status on a pool thread while callers poll it from
            /// theirs.
            /// </summary>
            private volatile TransferOperationStatus _status = TransferOperationStatus.Queued;
            /// <summary>
            /// This is the time of the last chunk written, or of the start. It carries across
            /// attempts, so the retry limit counts the total time without progress.
            /// </summary>
            private DateTime _lastProgress;

            public FileTransferOperation(string applicationName, Uri remote, string local, ICredentials credentials)
            {
                _applicationName = applicationName;
                _remote = remote;
                _local = local;
                _credentials = credentials;
            }

            public IWebProxy Proxy { get; set; }

            public uint MinimumRetryDelay { get; set; }

            public uint NoProgressTimeout { get; set; }

            public TransferOperationStatus TransferStatus
            {
                get { return _status; }
            }

            public Exception Exception { get; private set; }

            public void Start()
            {
                _status = TransferOperationStatus.Transferring;
                // Run is not awaited; its outcome shows only through TransferStatus and Exception.
                Task.Run(Run);
            }

            public void Cancel()
            {
                _cancellation.Cancel();
                // The status turns Cancelled at once, while Run may still be unwinding; Run ends
                // in Cancelled too whenever the token is set.
                _status = TransferOperationStatus.Cancelled;
            }

            private async Task Run()
            {
                // Every attempt writes the .part file from its first byte, since File.Create
                // truncates what an earlier attempt left.
                string partial = _local + ".part";
                _lastProgress = DateTime.UtcNow;
                while (true)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_local)));
                        // File URIs need no HttpClient, and a null resource in a using statement
                        // is simply not disposed.
                        using (HttpClient client = _remote.IsFile ? null : CreateClient())
                        using (Stream source = _remote.IsFile ? File.OpenRead(_remote.LocalPath) : await OpenHttpAsync(client).ConfigureAwait(false))
                        using (FileStream target = File.Create(partial))
                        {
                            // Data is copied in 80 KB chunks, and each chunk written counts as
                            // progress.
                            byte[] buffer = new byte[81920];
                            int read;
                            while ((read = await ReadAsync(source, buffer).ConfigureAwait(false)) > 0)
                            {
                                await target.WriteAsync(buffer, 0, read, _cancellation.Token).ConfigureAwait(false);
                                _lastProgress = DateTime.UtcNow;
                            }
                        }
                        // The target is replaced only after the whole copy succeeds, so a failed
                        // transfer never leaves partial data under the target's name.
                        File.Move(partial, _local, true);
                        _Logger.Debug(string.Format("{0}: downloaded [{1}]", _applicationName, _remote));
                        // A Cancel that arrives after the last read still reports Cancelled,
                        // although the file has already been moved into place.
                        _status = _cancellation.IsCancellationRequested ? TransferOperationStatus.Cancelled : TransferOperationStatus.Completed;
                        return;
                    }
                    catch (Exception e)
                    {
                        // Exception holds the most recent error.
                        Exception = e;
                        TryDelete(partial);
                        if (_cancellation.IsCancellationRequested)
                        {
                            _status = TransferOperationStatus.Cancelled;
                            return;
                        }
                        HttpRequestException httpError = e as HttpRequestException;
                        // Transient errors are I/O errors other than a missing file or folder,
                        // read timeouts, HTTP failures with no status code, and 5xx responses; 4xx
                        // responses and every other exception fail at once.
                        bool transient = (e is IOException && !(e is FileNotFoundException) && !(e is DirectoryNotFoundException)) || e is TimeoutException
                            || (httpError != null && (httpError.StatusCode == null || (int)httpError.StatusCode >= 500));
                        // Example: with MinimumRetryDelay 10 and NoProgressTimeout 60, an error 55
                        // s after the last progress fails because 55 + 10 > 60, while one after 45
                        // s is retried after a 10 s wait. With both left at 0, almost any elapsed
                        // time fails at once.
                        if (!transient || (DateTime.UtcNow - _lastProgress).TotalSeconds + MinimumRetryDelay > NoProgressTimeout)
                        {
                            _Logger.Debug(string.Format("{0}: transfer of [{1}] failed: {2}", _applicationName, _remote, e.Message));
                            _status = TransferOperationStatus.Failed;
                            return;
                        }
                    }

                    try
                    {
                        // Cancelling during the wait ends the operation as Cancelled without
                        // another attempt.
                        await Task.Delay(TimeSpan.FromSeconds(MinimumRetryDelay), _cancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        _status = TransferOperationStatus.Cancelled;
                        return;
                    }
                }
            }

            private HttpClient CreateClient()
            {
                HttpClientHandler handler = new HttpClientHandler
                {
                    Proxy = Proxy,
                    UseProxy = Proxy != null,
                    Credentials = _credentials
                };
                // The client has no overall timeout, so a long download that keeps progressing is
                // never cut off; ReadAsync detects stalls per read instead.
                return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            }

            private async Task<Stream> OpenHttpAsync(HttpClient client)
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
                // through the read loop instead of being buffered.
                HttpResponseMessage response = await client.GetAsync(_remote, HttpCompletionOption.ResponseHeadersRead, _cancellation.Token).ConfigureAwait(false);
                // A failure status throws HttpRequestException carrying the status code, which the
                // retry rule checks.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync(_cancellation.Token).ConfigureAwait(false);
            }

            /// <summary>
            /// One read that fails with a TimeoutException when no data comes within NoProgressTimeout.
            /// </summary>
            private async Task<int> ReadAsync(Stream source, byte[] buffer)
            {
                // A new linked source for each read means Cancel also stops the read, and the
                // NoProgressTimeout timer restarts with every read.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token))
                {
                    // A NoProgressTimeout of 0 sets no timer, so a read can wait without limit.
                    if (NoProgressTimeout > 0)
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(NoProgressTimeout));
                    }
                    try
                    {
                        return await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!_cancellation.IsCancellationRequested)
                    {
                        // Only the timer's expiry becomes a TimeoutException, which counts as
                        // transient; a real Cancel passes through as OperationCanceledException.
                        throw new TimeoutException(string.Format("No data received for {0} seconds", NoProgressTimeout));
                    }
                }
            }

            private static void TryDelete(string path)
            {
                try
                {
                    // Deleting a file that does not exist is not an error for File.Delete.
                    File.Delete(path);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
