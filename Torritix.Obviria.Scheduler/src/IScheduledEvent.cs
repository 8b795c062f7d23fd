/*
 * Read-only view of one registered event: its owner, recurrence settings, and the created and
 * last-triggered times the scheduler compares to decide when it is due.
 */
using System;

namespace Torritix.Obviria.Scheduler
{
    public interface IScheduledEvent : ICloneable
    {
        string AppID { get; }
        int EventID { get; }
        RecurrenceType RecurrenceType { get; }
        TimeSpan TimeOfDay { get; }
        DateTime? ExactTime { get; }
        int? DayInterval { get; }
        int? Day { get; }
        DayOfWeek? DayOfWeek { get; }
        DateTime CreatedTime { get; }
        DateTime? LastTriggeredTime { get; }
    }
}
