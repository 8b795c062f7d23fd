using System.Threading.Tasks;

namespace Torritix.Obviria.Execution
{
    /// <summary>
    /// One run of a program, started with StartAsync.
    /// </summary>
    public interface IExecutionOperation
    {
        /// <summary>
        /// The exit code, set once the process has ended.
        /// </summary>
        int ExitCode { get; }

        /// <summary>
        /// Everything the process wrote to its standard output.
        /// </summary>
        string StandardExecutionOutput { get; }

        /// <summary>
        /// Runs the process to its end.
        /// </summary>
        Task<ExecutionStatus> StartAsync();
    }
}
