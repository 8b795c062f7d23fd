using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Logger.Filter
{
    /// <summary>
    /// Passes the events whose level lies from LogLevelMin to LogLevelMax, both included.
    /// </summary>
    public class LevelRangeFilter : LogFilter
    {
        public LogLevel LogLevelMin { get; set; } = LogLevel.Debug;

        public LogLevel LogLevelMax { get; set; } = LogLevel.Fatal;

        public override bool Decide(LoggingEvent loggingEvent)
        {
            return loggingEvent.Level >= LogLevelMin && loggingEvent.Level <= LogLevelMax;
        }
    }
}
