using System;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The language of an activity-log output.
    /// </summary>
    public sealed class Language
    {
        public static readonly Language English = new Language("English");

        private Language(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// How much of each activity-log entry is written out.
    /// </summary>
    public enum LogFormat
    {
        Info,
        Partial
    }

    /// <summary>
    /// The package type an activity-log query is for.
    /// </summary>
    public enum PackageType
    {
        System,
        All
    }

    /// <summary>
    /// A time range from From (included) to To (excluded).
    /// </summary>
    public struct TimeRange
    {
        public TimeRange(DateTime from, DateTime to)
        {
            From = from;
            To = to;
        }

        public DateTime From { get; private set; }

        public DateTime To { get; private set; }
    }
}
