using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Logger.Layout
{
    /// <summary>
    /// The level and the message: "DEBUG - message".
    /// </summary>
    public class SimpleLayout : LogLayout
    {
        public override string Format(LoggingEvent loggingEvent)
        {
            return string.Format("{0} - {1}", loggingEvent.Level.ToString().ToUpperInvariant(), loggingEvent.Message);
        }
    }
}
