using System;

namespace Torritix.RALTARIO.CLI
{
    /// <summary>
    /// An operation that a command runs on the console.
    /// </summary>
    public interface IConsoleProcess
    {
        /// <summary>
        /// Whether the operation is still running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Runs the operation and returns when it has ended; the result is in Program.ReturnCode.
        /// </summary>
        void Run();
    }
}
