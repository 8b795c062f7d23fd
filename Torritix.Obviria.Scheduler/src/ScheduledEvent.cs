/*
 * Mutable event record behind IScheduledEvent, built by the scheduler on register and by the XML
 * store on load. For one-time events TimeOfDay reads and writes the time part of ExactTime, so
 * RecurrenceType and ExactTime must be set before TimeOfDay.
 */
using System;

namespace Torritix.Obviria.Scheduler
{
    internal class ScheduledEvent : IScheduledEvent
    {
        private TimeSpan _timeOfDay;

        public string AppID { get; set; }

        public int EventID { get; set; }

        public RecurrenceType RecurrenceType { get; set; }

        public TimeSpan TimeOfDay 
        { 
            get
            {
                if(RecurrenceType == RecurrenceType.OneTimeOnly)
                    return ExactTime.Value.TimeOfDay;

                return _timeOfDay;
            }
            internal set
            {
                if (RecurrenceType == RecurrenceType.OneTimeOnly)
                {
                    // Keeps the date of ExactTime and drops milliseconds; ExactTime must already
                    // hold a value.
                    ExactTime = new DateTime(ExactTime.Value.Year, ExactTime.Value.Month, ExactTime.Value.Day, value.Hours, value.Minutes, value.Seconds);
                    return;
                }

                _timeOfDay = value;
            } 
        }

        public DateTime? ExactTime { get; set; }

        public int? DayInterval { get; set; }

        public int? Day { get; set; }

        public DayOfWeek? DayOfWeek { get; set; }

        public DateTime CreatedTime { get; set; }

        public DateTime? LastTriggeredTime { get; set; }

        internal ScheduledEvent()
        {
            // Set before TimeOfDay below, so the setter stores _timeOfDay instead of reading the
            // still-null ExactTime.
            RecurrenceType = RecurrenceType.EveryNumberOfDays;
            AppID = string.Empty;
            EventID = 0;
            CreatedTime = new DateTime();
            TimeOfDay = new TimeSpan();
            Day = null;
            DayInterval = null;
            DayOfWeek = null;
            ExactTime = null;
            LastTriggeredTime = null;
        }

        public object Clone()
        {
            // Every field is a value type or string, so the copy shares nothing mutable; the
            // scheduler's rollback snapshots rely on this.
            return this.MemberwiseClone();
        }
    }
}
