using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Execution
{
    /// <summary>
    /// Creates process runs (System.Diagnostics.Process) whose standard output is captured.
    /// </summary>
    public static class ExecutionFactory
    {
        /// <param name="filePath">The program; a bare name is looked up on PATH.</param>
        /// <param name="arguments">The command line arguments.</param>
        /// <param name="checkExitCode">True: the status is Success for exit code 0, else Failed. False: Completed.</param>
        /// <param name="createNoWindow">Whether the process is started without a window.</param>
        /// <param name="workingDirectory">The working directory; null gives the program's folder, or the current one for a bare name.</param>
        public static IExecutionOperation CreateExecution(string filePath, string arguments, bool checkExitCode, bool createNoWindow, string workingDirectory = null)
        {
            return new ProcessExecution(filePath, arguments, checkExitCode, createNoWindow, workingDirectory);
        }

        private sealed class ProcessExecution : IExecutionOperation
        {
            private static readonly ILog _Logger = LogManager.GetLogger(typeof(ExecutionFactory));

            private readonly ProcessStartInfo _startInfo;
            private readonly bool _checkExitCode;

            public ProcessExecution(string filePath, string arguments, bool checkExitCode, bool createNoWindow, string workingDirectory)
            {
                _checkExitCode = checkExitCode;
                _startInfo = new ProcessStartInfo(filePath, arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    CreateNoWindow = createNoWindow,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(filePath) ?? string.Empty
                };
                ExitCode = -1;
            }

            public int ExitCode { get; private set; }

            public string StandardExecutionOutput { get; private set; }

            public async Task<ExecutionStatus> StartAsync()
            {
                try
                {
                    using (Process process = Process.Start(_startInfo))
                    {
                        Task<string> output = process.StandardOutput.ReadToEndAsync();
                        Task<string> error = process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync().ConfigureAwait(false);
                        StandardExecutionOutput = await output.ConfigureAwait(false);
                        string errorText = await error.ConfigureAwait(false);
                        ExitCode = process.ExitCode;
                        _Logger.Debug(string.Format("[{0}] exited with {1}. {2}", _startInfo.FileName, ExitCode, errorText));
                    }
                }
                catch (Exception e)
                {
                    _Logger.Error(string.Format("Unable to run [{0}]", _startInfo.FileName), e);
                    return ExecutionStatus.Failed;
                }

                if (!_checkExitCode)
                {
                    return ExecutionStatus.Completed;
                }
                return ExitCode == 0 ? ExecutionStatus.Success : ExecutionStatus.Failed;
            }
        }
    }
}
