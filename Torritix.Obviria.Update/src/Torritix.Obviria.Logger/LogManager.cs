using System;
using System.Diagnostics;
using System.Reflection;
using Torritix.Obviria.Logger.Appender;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// Hands out loggers named after a type. Messages are written through System.Diagnostics.Trace,
    /// so a program chooses where they go by adding trace listeners, until a program configures
    /// appenders, which then take the messages of every logger of the process.
    /// </summary>
    public static class LogManager
    {
        private static LogAppender[] _appenders;

        public static ILog GetLogger(Type type)
        {
            return new TraceLog(type.FullName);
        }

        /// <summary>
        /// Sends the messages of every logger, from now on, to the appenders instead of Trace.
        /// </summary>
        /// <param name="assembly">The program that configures its logging.</param>
        /// <param name="appenders">Each message goes to each appender, which filters it.</param>
        public static void Configure(Assembly assembly, LogAppender[] appenders)
        {
            _appenders = appenders;
        }

        /// <summary>
        /// Writes one line per message: time, logger name, level, message, then the exception.
        /// </summary>
        private sealed class TraceLog : ILog
        {
            private readonly string _name;

            public TraceLog(string name)
            {
                _name = name;
            }

            public void Debug(object message) { Write(LogLevel.Debug, message, null); }

            public void Debug(object message, Exception exception) { Write(LogLevel.Debug, message, exception); }

            public void Info(object message) { Write(LogLevel.Info, message, null); }

            public void Info(object message, Exception exception) { Write(LogLevel.Info, message, exception); }

            public void Warn(object message) { Write(LogLevel.Warn, message, null); }

            public void Warn(object message, Exception exception) { Write(LogLevel.Warn, message, exception); }

            public void Error(object message) { Write(LogLevel.Error, message, null); }

            public void Error(object message, Exception exception) { Write(LogLevel.Error, message, exception); }

            private void Write(LogLevel level, object message, Exception exception)
            {
                LogAppender[] appenders = _appenders;
                if (appenders != null)
                {
                    LoggingEvent loggingEvent = new LoggingEvent(DateTime.Now, _name, level, message == null ? null : message.ToString(), exception);
                    foreach (LogAppender appender in appenders)
                    {
                        appender.DoAppend(loggingEvent);
                    }
                    return;
                }

                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {{{1}->{2}}} {3}", DateTime.Now, _name, level.ToString().ToUpperInvariant(), message);
                if (exception != null)
                {
                    line += Environment.NewLine + exception;
                }
                Trace.WriteLine(line);
            }
        }
    }
}
