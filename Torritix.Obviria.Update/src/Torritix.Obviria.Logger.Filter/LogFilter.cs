using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Logger.Filter
{
    /// <summary>
    /// Decides whether an appender writes an event; an appender writes only the events that
    /// every filter of its list passes.
    /// </summary>
    public abstract class LogFilter
    {
        public abstract bool Decide(LoggingEvent loggingEvent);
    }
}
