namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// The level of a log message, from the least to the most severe.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
