using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Logger.Filter
{
    /// <summary>
    /// Passes the events of one level.
    /// </summary>
    public class LevelMatchFilter : LogFilter
    {
        public LogLevel LogLevelToMatch { get; set; }

        public override bool Decide(LoggingEvent loggingEvent)
        {
            return loggingEvent.Level == LogLevelToMatch;
        }
    }
}
