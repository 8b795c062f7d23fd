using System;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Logger.Layout
{
    /// <summary>
    /// The text that the pattern function makes of the event.
    /// </summary>
    public class PatternLayout : LogLayout
    {
        private readonly Func<LoggingEvent, string> _pattern;

        public PatternLayout(Func<LoggingEvent, string> pattern)
        {
            _pattern = pattern;
        }

        public override string Format(LoggingEvent loggingEvent)
        {
            return _pattern(loggingEvent);
        }
    }
}
