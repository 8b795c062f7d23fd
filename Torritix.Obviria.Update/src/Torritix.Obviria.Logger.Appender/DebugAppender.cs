using System.Diagnostics;

namespace Torritix.Obviria.Logger.Appender
{
    /// <summary>
    /// Writes to the trace listeners; the default one writes to the attached debugger.
    /// </summary>
    public class DebugAppender : LogAppender
    {
        protected override void Append(string text)
        {
            Trace.WriteLine(text);
        }
    }
}
