/*
 * Contract for a scheduler that keeps events keyed by application ID and event ID. It raises
 * EventExpired when an event falls due and EventChanged when stored data changes, and Start and
 * Stop control the checking.
 */
using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Scheduler
{
    public interface IScheduler : IDisposable
    {
        event EventHandler<SchedulerEventArg> EventExpired;
        event EventHandler EventChanged;

        bool Start();

        IScheduledEvent RegisterMonthlyEvent(string appID, int eventID, int day, TimeSpan time);

        IScheduledEvent RegisterWeeklyEvent(string appID, int eventID, DayOfWeek dayOfWeek, TimeSpan time);

        IScheduledEvent RegisterEveryNumberOfDaysEvent(string appID, int eventID, int dayInterval, TimeSpan time);

        IScheduledEvent RegisterOneTimeEvent(string appID, int eventID, DateTime time);

        bool DeregisterEvent(string appID, int eventID);

        IReadOnlyList<IScheduledEvent> GetEvents(string appID);

        bool Stop();
    }

    /// <summary>
    /// The recurrence kind selects which of ExactTime, DayInterval, Day or DayOfWeek an event uses.
    /// </summary>
    public enum RecurrenceType
    {
        OneTimeOnly = 0,
        EveryNumberOfDays = 1,
        Weekly = 2,
        Monthly = 3
    }
}
