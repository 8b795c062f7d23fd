/*
 * Downloads a remote file through a transfer operation and extracts CAB archives by running
 * expand.exe. Download may route through an auto-selected proxy, which is first probed with a TCP
 * connect, and then polls the operation once a second until it reaches a terminal state, honouring
 * a cancellation token and a caller hook on each poll. Full extraction can report progress: it
 * lists the archive with expand first to get a file total, then a background task counts extracted
 * files until a shared flag shows that extraction has returned. Single-file extraction also checks
 * that the target file exists and stamps its write time.
 */
using Torritix.Obviria.Execution;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Dispatch;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.Update.Operations.Common;
using Torritix.Obviria.Update.Operations.DTO;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Obviria.Update.Operations.Domain
{
    class RemoteFile
    {
        /// <summary>
        /// Becomes the operation's NoProgressTimeout when useLongTimeOut is false; LongJobTimeout
        /// is used when it is true.
        /// </summary>
        protected const uint ShortJobTimeout = 30;
        protected const uint LongJobTimeout = 3600;
        /// <summary>
        /// These retry delays are static but not readonly, so they can be changed at runtime;
        /// Download assigns the foreground value as MinimumRetryDelay on every operation.
        /// </summary>
        protected static uint ForegroundDownloadRetryDelay = 10;
        protected static uint BackgroundDownloadRetryDelay = 600;
        static readonly ILog _Logger = LogManager.GetLogger(typeof(RemoteFile));
        /// <summary>
        /// Milliseconds between progress polls, passed to Task.Delay.
        /// </summary>
        protected static readonly int FileExtractionProgressReportInterval = 5000;

        /// <summary>
        /// Resolved under the system directory rather than through PATH.
        /// </summary>
        private static string ExpandExePath => Path.Combine(Environment.SystemDirectory, "expand.exe");

        public static bool Download(
            string appName,
            Uri remote,
            string local,
            ProxyInfo proxyInfo = null,
            CancellationToken? cancellationToken = null,
            bool useLongTimeOut = false,
            Action<IFileTransferOperation> interruptFunction = null)
        {
            // AutoSelectProxy may replace the passed proxy. The probe runs only when an address
            // results and configuration does not disable it, and its RemoteDownloadException ends
            // Download before any operation is created.
            proxyInfo = ProxySelector.AutoSelectProxy(remote, proxyInfo);
            if ((proxyInfo?.Address != null) &&
                (!ServiceCfg.DisableProxyCheck))
            {
                TestProxy(proxyInfo);
            }

            // Blocks on the asynchronous creation with Result, so a failure surfaces here as an
            // exception rather than as a false return.
            var transferOperation = FileTransferManagerFactory.GetTransferManager(appName).CreateOperationAsync(remote, local, null).Result;
            if (proxyInfo?.Address != null)
            {
                transferOperation.Proxy = new WebProxy(proxyInfo.Address);
                var pc = proxyInfo.Credential;
                // Credentials are attached only when the proxy info carries them; otherwise the
                // WebProxy has none set.
                if (pc != null)
                {
                    transferOperation.Proxy.Credentials = new NetworkCredential(pc.UserName, pc.Password, pc.Domain);
                }
            }
            transferOperation.MinimumRetryDelay = ForegroundDownloadRetryDelay;
            // For example, useLongTimeOut true gives 3600 and false gives 30.
            transferOperation.NoProgressTimeout = useLongTimeOut ? LongJobTimeout : ShortJobTimeout;
            _Logger.Debug($"Downloading [{remote}] to [{local}]. NoProgressTimeout [{transferOperation.NoProgressTimeout}] MinimumRetryDelay [{transferOperation.MinimumRetryDelay}]");

            transferOperation.Start();
            // The loop ends on Completed, Failed, Cancelled or Paused.
            while (transferOperation.TransferStatus != TransferOperationStatus.Completed &&
                   transferOperation.TransferStatus != TransferOperationStatus.Failed &&
                   transferOperation.TransferStatus != TransferOperationStatus.Cancelled &&
                   transferOperation.TransferStatus != TransferOperationStatus.Paused)
            {
                if (cancellationToken.HasValue)
                {
                    // Cancellation is seen only once per poll, so it can take up to about a second
                    // to act. After Cancel, the loop is left without waiting for the status to
                    // change.
                    if (cancellationToken.Value.IsCancellationRequested)
                    {
                        transferOperation.Cancel();
                        break;
                    }
                }
                if (interruptFunction != null)
                {
                    // Runs on every poll with the live operation; a status it leaves as Completed,
                    // Failed, Cancelled or Paused ends the loop at the next check.
                    interruptFunction(transferOperation);
                }
                Thread.Sleep(1000);
            }
            // The operation's exception is only logged; callers learn of the failure through the
            // false return.
            if (transferOperation.Exception != null)
            {
                _Logger.Debug(transferOperation.Exception);
            }
            // Only Completed counts as success; Failed, Cancelled and Paused return false.
            if (transferOperation.TransferStatus == TransferOperationStatus.Completed)
            {
                _Logger.Debug($"Download complete.");
                return true;
            }

            _Logger.Debug($"Download incomplete.");
            return false;
        }

        private static void TestProxy(ProxyInfo proxyInfo)
        {
            try
            {
                // The constructor opens a TCP connection, so success only shows that the host and
                // port accept connections. The client is disposed at once.
                using (var tcpclient = new TcpClient(proxyInfo.Address.Host, proxyInfo.Address.Port))
                {
                    _Logger.Info($"The proxy specified [{proxyInfo.Address.ToString()}] is valid");
                }
            }
            catch (SocketException e)
            {
                // Connection-level failures get the "unable to reach" message; any other exception
                // below is reported as an invalid proxy.
                throw new RemoteDownloadException($"Unable to reach the proxy specified [{proxyInfo.Address.ToString()}]", e);
            }
            catch (Exception e)
            {
                throw new RemoteDownloadException($"The proxy specified [{proxyInfo.Address.ToString()}] is invalid", e);
            }
        }

        public static bool ExtractAllFilesFromCab(string sourceCabFilePath, string targetDirectory, Action<float> progress = null)
        {
            _Logger.Debug($"Extracting [{sourceCabFilePath}] to [{targetDirectory}]");
            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            // Shared with the progress task, which loops until this is true; both extraction paths
            // below set it before returning.
            bool isFileTransferComplete = false;
            // progress reporting setup
            if (progress != null)
            {
                try
                {
                    // -1 means the total is unknown, and then no progress task is started.
                    var allcount = -1;
                    // The -d switch makes expand list the archive's contents without extracting
                    // them.
                    var getListArgs = string.Format("-d \"{0}\"", sourceCabFilePath);
                    var executor = ExecutionFactory.CreateExecution(ExpandExePath, getListArgs, true, true);
                    var status = executor.StartAsync().Result;
                    if (status == ExecutionStatus.Success)
                    {
                        allcount = GetExpandedFileCount(executor.StandardExecutionOutput, sourceCabFilePath);
                        _Logger.Debug($"All Count {allcount}");
                    }
                    if (allcount != -1)
                    {
                        // Fire-and-forget task that is never awaited. It can keep polling for up
                        // to one interval after extraction ends.
                        Task.Run(async () =>
                        {
                            while (!isFileTransferComplete)
                            {

                                try
                                {
                                    var count = Directory.GetFiles(targetDirectory, "*", SearchOption.AllDirectories).Length;
                                    // Counts every file under the target tree recursively; for
                                    // example, 12 files against a total of 48 reports 0.25.
                                    progress?.Invoke((float)count / allcount);
                                }
                                catch (Exception e)
                                {
                                    _Logger.Warn("Unhandled exception while reporting progress", e);
                                }

                                await Task.Delay(FileExtractionProgressReportInterval).ConfigureAwait(false);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    // A failure while listing only loses progress reporting; extraction below
                    // still runs.
                    _Logger.Error(e.ToString(), e);
                }
            }

            try
            {
                // -f:* selects every file in the archive for extraction into the target directory.
                var args = string.Format("-r -f:* \"{0}\" \"{1}\"", sourceCabFilePath, targetDirectory);
                var executor = ExecutionFactory.CreateExecution(ExpandExePath, args, true, true);
                var status = executor.StartAsync().Result;

                // Set before returning so the progress task stops on its next check.
                isFileTransferComplete = true;
                return status == ExecutionStatus.Success;
            }
            catch (Exception e)
            {
                _Logger.Error(e.ToString(), e);
                isFileTransferComplete = true;
                return false;
            }
        }

        public static bool ExtractSingleFileFromCab(string sourceCabFilePath, string targetFilePath)
        {
            _Logger.Debug($"Extracting [{sourceCabFilePath}] to [{targetFilePath}]");
            var targetDir = Path.GetDirectoryName(targetFilePath);
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            try
            {
                var targetFileName = Path.GetFileName(targetFilePath);
                // Only the file name is passed to -f, so the archive entry must carry the same
                // name as the target file. The destination given to expand is the directory.
                var args = $"-r -f:\"{targetFileName}\" \"{sourceCabFilePath}\" \"{targetDir}\"";
                var executor = ExecutionFactory.CreateExecution(ExpandExePath, args, true, true);
                var startExtractTime = DateTime.Now;
                // A successful exit status is not enough; the file must also be present at the
                // target path.
                if((executor.StartAsync().Result != ExecutionStatus.Success) ||
                   (!File.Exists(targetFilePath)))
                {
                    _Logger.Debug($"Extraction failed.");
                    return false;
                }

                var elapsedTime = DateTime.Now - startExtractTime;
                _Logger.Debug($"Extraction duration: {elapsedTime.ToString()}");
                // The write time becomes the moment extraction started, not the time stored in the
                // archive.
                File.SetLastWriteTime(targetFilePath, startExtractTime);
                return true;
            }
            catch (Exception e)
            {
                _Logger.Error(e.ToString(), e);
                return false;
            }
        }

        public static string GetDefaultProtocol()
        {
            // The protocol is always https; there are no inputs.
            var protocol = "https";
            _Logger.Info($"Using default protocol: {protocol}");
            return protocol;
        }

        private static int GetExpandedFileCount(string standardExecutionOutput, string cabFile)
        {
            // Returns -1 when neither the summary line nor any listing line yields a count.
            int allcount = -1;
            if (string.IsNullOrEmpty(standardExecutionOutput))
            {
                return allcount;
            }

            string[] separator = { "\r\n" };
            var lines = standardExecutionOutput.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            if (standardExecutionOutput.Contains("files total."))
            {
                var totalFileLine = lines.First(o => o.Contains("files total."));
                // The count is the first space-separated token, so a line "3 files total." gives
                // 3; a non-numeric token falls through to line counting.
                var totalFilecount = totalFileLine.Split(' ')[0];

                if (int.TryParse(totalFilecount, out allcount))
                {
                    return allcount;
                }
            }

            // Fallback: count listing lines that begin with "<cabFile>: ", compared
            // case-insensitively. Zero matches leave allcount as it is.
            var lineHeader = cabFile + ": ";
            // For example, with cabFile "C:\a.cab", a line "c:\A.cab: x.dll" counts because case
            // is ignored.
            var parsedCount = lines.Count(o => o.StartsWith(lineHeader, StringComparison.InvariantCultureIgnoreCase));
            if (parsedCount > 0)
            {
                allcount = parsedCount;
            }

            return allcount;
        }

        public static bool IsValidUri(string path)
        {
            _Logger.Info($"Checking URI validity.");
            // Only absolute URIs pass, so relative paths fail. On failure outUri is null, the
            // scheme is null and so counts as unsupported.
            var isValidUri = Uri.TryCreate(path, UriKind.Absolute, out Uri outUri);
            var scheme = outUri?.Scheme;
            // Only ftp, http and https are accepted; any other scheme, such as file, makes the
            // result false.
            bool isSchemeSupported = scheme == Uri.UriSchemeFtp 
                || scheme == Uri.UriSchemeHttp 
                || scheme == Uri.UriSchemeHttps;

            var isValid = isValidUri && isSchemeSupported;
            _Logger.Info($"{path} is URI: {isValidUri} and is schema " +
                $"supported: {isSchemeSupported}.");
            return isValid;
        }
    }
}
