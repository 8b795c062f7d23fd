using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Logger.Layout
{
    /// <summary>
    /// Turns a logging event into the text an appender writes.
    /// </summary>
    public abstract class LogLayout
    {
        /// <summary>
        /// True when the layout leaves the event's exception out, so that the appender writes it
        /// on the lines after the text; false when the layout writes the exception itself.
        /// </summary>
        public bool IgnoresException { get; set; } = true;

        public abstract string Format(LoggingEvent loggingEvent);
    }
}
