namespace Torritix.Obviria.Execution
{
    /// <summary>
    /// How a process run ended. Success and Failed are given when the exit code is checked (zero
    /// or not); Completed when the process ran to its end and the caller reads the exit code.
    /// Failed is also given when the process could not be started.
    /// </summary>
    public enum ExecutionStatus
    {
        Success,
        Completed,
        Failed
    }
}
