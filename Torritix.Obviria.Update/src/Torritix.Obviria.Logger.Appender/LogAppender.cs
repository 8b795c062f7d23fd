using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Logger.Filter;
using Torritix.Obviria.Logger.Layout;

namespace Torritix.Obviria.Logger.Appender
{
    /// <summary>
    /// Writes the logging events that pass its filters, in the form its layout gives them.
    /// </summary>
    public abstract class LogAppender
    {
        private readonly object _sync = new object();

        /// <summary>
        /// Null writes the message alone.
        /// </summary>
        public LogLayout Layout { get; set; }

        public List<LogFilter> FilterList { get; } = new List<LogFilter>();

        public void DoAppend(LoggingEvent loggingEvent)
        {
            foreach (LogFilter filter in FilterList)
            {
                if (!filter.Decide(loggingEvent))
                {
                    return;
                }
            }

            string text = Layout == null ? loggingEvent.Message : Layout.Format(loggingEvent);
            if ((Layout == null || Layout.IgnoresException) && loggingEvent.ExceptionObject != null)
            {
                text += Environment.NewLine + loggingEvent.ExceptionObject;
            }

            lock (_sync)
            {
                try
                {
                    Append(text);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A log that cannot be written does not stop the caller.
                    Trace.WriteLine(string.Format("{0} could not write a log message: {1}", GetType().Name, ex.Message));
                }
            }
        }

        /// <summary>
        /// Writes one event's text; calls come one at a time.
        /// </summary>
        protected abstract void Append(string text);
    }
}
