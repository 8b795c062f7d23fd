using System;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// One message of a logger, as the appenders, layouts and filters see it.
    /// </summary>
    public sealed class LoggingEvent
    {
        public LoggingEvent(DateTime timestamp, string loggerName, LogLevel level, string message, Exception exceptionObject)
        {
            Timestamp = timestamp;
            LoggerName = loggerName;
            Level = level;
            Message = message;
            ExceptionObject = exceptionObject;
        }

        /// <summary>
        /// Local time of the message.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// The full name of the type the logger is named after.
        /// </summary>
        public string LoggerName { get; private set; }

        public LogLevel Level { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// The exception the message is about; null when there is none.
        /// </summary>
        public Exception ExceptionObject { get; private set; }
    }
}
