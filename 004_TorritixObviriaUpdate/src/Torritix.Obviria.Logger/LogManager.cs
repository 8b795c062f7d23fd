using System;
using System.Diagnostics;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// Hands out loggers named after a type. Messages are written through System.Diagnostics.Trace,
    /// so a program chooses where they go by adding trace listeners.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new TraceLog(type.FullName);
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

            public void Debug(object message) { Write("DEBUG", message, null); }

            public void Debug(object message, Exception exception) { Write("DEBUG", message, exception); }

            public void Info(object message) { Write("INFO", message, null); }

            public void Info(object message, Exception exception) { Write("INFO", message, exception); }

            public void Warn(object message) { Write("WARN", message, null); }

            public void Warn(object message, Exception exception) { Write("WARN", message, exception); }

            public void Error(object message) { Write("ERROR", message, null); }

            public void Error(object message, Exception exception) { Write("ERROR", message, exception); }

            private void Write(string level, object message, Exception exception)
            {
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {{{1}->{2}}} {3}", DateTime.Now, _name, level, message);
                if (exception != null)
                {
                    line += Environment.NewLine + exception;
                }
                Trace.WriteLine(line);
            }
        }
    }
}
