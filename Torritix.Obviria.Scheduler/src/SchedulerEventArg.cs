/*
 * Payload of EventExpired: the event that fired and how late it fired, measured against its exact
 * or expected time.
 */
using System;

namespace Torritix.Obviria.Scheduler
{
    public sealed class SchedulerEventArg
    {
        internal SchedulerEventArg(IScheduledEvent scheduledEvent, TimeSpan overDueTime)
        {
            ScheduledEvent = scheduledEvent;
            OverDueTime = overDueTime;
        }

        public IScheduledEvent ScheduledEvent { get; private set; }

        public TimeSpan OverDueTime { get; private set; }

    }
}
