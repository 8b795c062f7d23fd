using System;
using System.Collections.Generic;
using Torritix.Obviria.Scheduler.Storage;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Timers;

namespace Torritix.Obviria.Scheduler
{
    /// <summary>
    /// Loads jobs from a shared XML file, reloads them when another process writes it, and raises
    /// due jobs from a one-minute timer.
    /// </summary>
    public class Scheduler : IScheduler
    {
        private const int TIMER_INTERVAL = (60 * 1000);

        private System.Timers.Timer _timer;

        private List<IScheduledEvent> _scheduledEvents;
        private List<IScheduledEvent> _scheduledEventsBackup;

        private object _eventsLock = new object();

        private IEventStore _eventStore;

        private Mutex _timerLock;

        public event EventHandler<SchedulerEventArg> EventExpired;

        /// <summary>
        /// Raise when the event store changed.
        /// </summary>
        public event EventHandler EventChanged;

        private Scheduler(string data_path)
        {
            // Path separators and the drive colon are replaced so the path can serve as a mutex
            // name. For example, "C:\data\s.xml" becomes "C__data_s.xml".
            string dataFilename = data_path.Replace("\\", "_").Replace(":", "_").Replace("/", "_");
            // The "TIMER:" prefix keeps this name apart from the file mutex, which EventStoreXml
            // builds from the same sanitized path.
            _timerLock = new Mutex(false, "TIMER:" + dataFilename);

            _scheduledEvents = new List<IScheduledEvent>();

            _eventStore = new EventStoreXml(data_path);
            // A write from any process, including this one, replaces the in-memory list wholesale;
            // references handed out earlier become stale.
            _eventStore.DataModified += (sender, e) =>
            {
                lock (_eventsLock)
                {
                    _scheduledEvents = _eventStore.LoadOrCreate();
                    _scheduledEventsBackup = _scheduledEvents.ConvertAll(o => (IScheduledEvent)o.Clone());
                }

                if (EventChanged != null)
                {
                    EventChanged(sender, e);
                }
            };
            // Loaded after subscribing: creating the file notifies the watcher, which stops for good
            // when it finds no handler.
            _scheduledEvents = _eventStore.LoadOrCreate();
            _scheduledEventsBackup = _scheduledEvents.ConvertAll(o => (IScheduledEvent)o.Clone());

            // The timer is created but not started; only the instance that wins the named mutex in
            // Start runs it.
            _timer = new System.Timers.Timer(TIMER_INTERVAL);
            _timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
        }

        #region IScheduler Interface

        /// <summary>
        /// Create a Scheduler instance.
        /// </summary>
        /// <param name="data_path">The full path of data file that the Scheduler stores the state data.</param>
        /// <returns></returns>
        public static IScheduler GetScheduler(string data_path)
        {
            try
            {
                return new Scheduler(data_path);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Start the scheduler, Only one start operation is allowed.
        /// </summary>
        /// <returns>True if the scheduler started, otherwise false.</returns>
        public bool Start()
        {
            // Non-blocking try; at most one process sharing the data file checks jobs at a time.
            if (LockTimer())
            {
                try
                {
                    _timer.Start();
                    // The first tick comes within about a second. Timer_Elapsed then sets the
                    // interval back to one minute.
                    _timer.Interval = 1000;
                }
                catch (Exception e)
                {
                    UnlockTimer();
                    Trace.WriteLine(e);
                    return false;
                }
                Trace.WriteLine("Scheduler started.");
                return true;
            }

            Trace.WriteLine("Scheduler is already running.");
            return false;
        }

        /// <summary>
        /// Get the events of the given application register.
        /// </summary>
        /// <param name="appID">Application id, See RegisterEvent' AppID.</param>
        /// <returns></returns>
        public IReadOnlyList<IScheduledEvent> GetEvents(string appID)
        {
            if (string.IsNullOrEmpty(appID))
            {
                throw new ArgumentException("Invalid value.", "appID");
            }

            try
            {
                lock (_eventsLock)
                {
                    // AppID is compared case-sensitively.
                    IEnumerable<IScheduledEvent> query = from evt in _scheduledEvents
                                                         where evt.AppID.Equals(appID)
                                                         select evt;
                    List<IScheduledEvent> list = new List<IScheduledEvent>();
                    foreach (IScheduledEvent s in query)
                    {
                        list.Add(s);
                    }
                    return list.AsReadOnly();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            // Reached only when the query threw; callers must handle a null result.
            return null;
        }

        /// <summary>
        /// Register an one time event with given time.
        /// </summary>
        /// <param name="appID">An ID identify the register.</param>
        /// <param name="eventID">An ID identify the oneTimeEvent.</param>
        /// <param name="time">The exact time when the event will be fired.</param>
        /// <returns>If succeeded, return a IScheduledEvent instance, otherwise null.</returns>
        public IScheduledEvent RegisterOneTimeEvent(string appID, int eventID, DateTime time)
        {
            // Times at or before the current moment are rejected because such an event could never
            // be raised.
            if (time <= DateTime.Now)
            {
                throw new ArgumentException("Invalid value.", "time");
            }

            return RegisterEvent(
                    appID,
                    eventID,
                    RecurrenceType.OneTimeOnly,
                    time,
                    null,
                    null,
                    null,
                    time.TimeOfDay
                    );
        }

        /// <summary>
        /// Register an event with fixed interval. If eventID already exist, the event is replaced.
        /// </summary>
        /// <param name="appID">An ID identify the register.</param>
        /// <param name="eventID">An ID identify the event.</param>
        /// <param name="dayInterval">Will be triggered every dayInterval</param>
        /// <param name="time">The exact time of the day, will be triggered with the time.</param>
        /// <returns>If succeeded, return a IScheduledEvent instance, otherwise null.</returns>
        public IScheduledEvent RegisterEveryNumberOfDaysEvent(string appID, int eventID, int dayInterval, TimeSpan time)
        {
            if (dayInterval <= 0)
            {
                throw new ArgumentException("Invalid value.", "dayInterval");
            }

            return RegisterEvent(
                    appID,
                    eventID,
                    RecurrenceType.EveryNumberOfDays,
                    null,
                    dayInterval,
                    null,
                    null,
                    time
                    );
        }

        /// <summary>
        /// Register an event with monthly cycle. If eventID already exist, the event is replaced.
        /// </summary>
        /// <param name="appID">An ID identify the register.</param>
        /// <param name="eventID">An ID identify the event.</param>
        /// <param name="day">On the day of every month the event will be triggered.</param>
        /// <param name="time">The exact time of the day, will be triggered with the time.</param>
        /// <returns>If succeeded, return a IScheduledEvent instance, otherwise null.</returns>
        public IScheduledEvent RegisterMonthlyEvent(string appID, int eventID, int day, TimeSpan time)
        {
            // Days 29 to 31 are allowed. In shorter months the check falls back to the last day of
            // the month.
            if (day <= 0 || day > 31)
            {
                throw new ArgumentException("Invalid day range.", "day");
            }
            return RegisterEvent(
                    appID,
                    eventID,
                    RecurrenceType.Monthly,
                    null,
                    null,
                    day,
                    null,
                    time
                    );
        }

        /// <summary>
        /// Register an event with weekly cycle. If eventID already exist, the event is replaced.
        /// </summary>
        /// <param name="appID">An ID identify the register.</param>
        /// <param name="eventID">An ID identify the event.</param>
        /// <param name="dayOfWeek">On the day of the week the event will be triggered.</param>
        /// <param name="time">The exact time of the day, will be triggered with the time.</param>
        /// <returns>If succeeded, return a IScheduledEvent instance, otherwise null.</returns>
        public IScheduledEvent RegisterWeeklyEvent(string appID, int eventID, DayOfWeek dayOfWeek, TimeSpan time)
        {
            return RegisterEvent(
                    appID,
                    eventID,
                    RecurrenceType.Weekly,
                    null,
                    null,
                    null,
                    dayOfWeek,
                    time
                    );
        }

        /// <summary>
        /// Remove a event from the scheduler.
        /// </summary>
        /// <param name="appID">The previous used appID to identify the register.</param>
        /// <param name="eventID">The eventID to identify which event to deregister</param>
        /// <returns>True is successf, otherwise false.</returns>
        public bool DeregisterEvent(string appID, int eventID)
        {
            if (string.IsNullOrEmpty(appID))
            {
                throw new ArgumentException("Invalid value.", "appID");
            }

            if (eventID <= 0)
            {
                throw new ArgumentException("Invalid value.", "eventID");
            }
            try
            {
                lock (_eventsLock)
                {
                    // Matches the appID and the EventID. If the app has no event with this ID, First
                    // throws and the method returns false.
                    IScheduledEvent evt = _scheduledEvents.First(o => o.AppID.Equals(appID) && o.EventID == eventID);

                    _scheduledEvents.Remove(evt);
                    // The removal is written to disk. If the save fails, UpdateEventStore restores
                    // the last saved list.
                    return UpdateEventStore();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Stops the scheduler.
        /// </summary>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool Stop()
        {
            UnlockTimer();
            _timer.Stop();

            Trace.WriteLine("Scheduler stopped");

            return true;
        }

        #endregion

        /// <summary>
        /// Common method to create an scheduled event
        /// </summary>
        /// <param name="appID">An ID identify the register.</param>
        /// <param name="eventID">An ID identify the event.</param>
        /// <param name="type">Recurrence type of the event.</param>
        /// <param name="pExact">If one time type, the parameter must be specified.</param>
        /// <param name="dayInterval">Disabled in any other type.</param>
        /// <param name="day">Disabled in any other type.</param>
        /// <param name="dayOfWeek">Disabled in any other type.</param>
        /// <param name="pTime">The time of the day.</param>
        /// <returns>If successful return a IScheduledEvent instance, otherwise returns null.</returns>
        private IScheduledEvent RegisterEvent(string appID, int eventID, RecurrenceType type, DateTime? pExact, int? dayInterval, int? day, DayOfWeek? dayOfWeek, TimeSpan pTime)
        {
            #region Check parameters

            if (string.IsNullOrEmpty(appID))
            {
                throw new ArgumentException("Invalid value.", "appID");
            }
            if (eventID <= 0)
            {
                throw new ArgumentException("Invalid value.", "eventID");
            }

            #endregion

            try
            {
                DateTime time = DateTime.Now;
                Trace.WriteLine(string.Format("appID [{0}] eventID [{1}] type [{2}] day [{3}] dayOfWeek [{4}] time [{5}]",
                        appID,
                        eventID,
                        type,
                        day,
                        dayOfWeek,
                        pTime
                    )
                );

                lock (_eventsLock)
                {
                    // The lookup is by appID and EventID, so another app's event with the same ID
                    // stays as it is.
                    ScheduledEvent existingEvent = (ScheduledEvent)FindExistingEvent(appID, eventID);

                    if (existingEvent != null)
                    {
                        existingEvent.AppID = appID;
                        // ExactTime must be assigned before TimeOfDay; the setter reads ExactTime
                        // for one-time events.
                        existingEvent.ExactTime = pExact;
                        existingEvent.RecurrenceType = type;
                        existingEvent.DayOfWeek = dayOfWeek;
                        existingEvent.DayInterval = dayInterval;
                        existingEvent.Day = day;
                        existingEvent.TimeOfDay = pTime;
                        // Re-registering resets CreatedTime and clears LastTriggeredTime, so the
                        // schedule restarts from now. Every-N-days counting also starts over from
                        // this day.
                        existingEvent.CreatedTime = time;
                        existingEvent.LastTriggeredTime = null;
                    }
                    else
                    {
                        existingEvent = new ScheduledEvent()
                                        {
                                            AppID = appID,
                                            ExactTime = pExact,
                                            RecurrenceType = type,
                                            DayInterval = dayInterval,
                                            Day = day,
                                            DayOfWeek = dayOfWeek,
                                            EventID = eventID,
                                            TimeOfDay = pTime,
                                            CreatedTime = time,
                                            LastTriggeredTime = null
                                        };

                        _scheduledEvents.Add(existingEvent);
                    }

                    return UpdateEventStore() ? existingEvent : null;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// On success, snapshots clones of the list as the rollback point. On failure, the list is
        /// restored from the last good snapshot: the last saved or loaded list.
        /// </summary>
        private bool UpdateEventStore()
        {
            try
            {
                _eventStore.Save(_scheduledEvents);
                _scheduledEventsBackup = _scheduledEvents.ConvertAll(o => (IScheduledEvent)o.Clone());
                return true;
            }
            catch (Exception e)
            {
                _scheduledEvents = _scheduledEventsBackup.ConvertAll(o => (IScheduledEvent)o.Clone());
                Trace.WriteLine(e);
            }

            return false;
        }

        private IScheduledEvent FindExistingEvent(string appID, int eventID)
        {
            try
            {
                IScheduledEvent existingEvent = _scheduledEvents.First(o => o.AppID.Equals(appID) && o.EventID == eventID);

                return existingEvent;
            }
            catch(Exception e)
            {
                // A missing ID is the normal case; that exception is not logged.
                if(!e.ToString().Contains("Sequence contains no matching element"))
                     Trace.WriteLine(e);
            }

            return null;
        }

        /// <summary>
        /// The interval process. Check whether have events expired and raise them.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arg"></param>
        private void Timer_Elapsed(Object sender, ElapsedEventArgs arg)
        {
            // Restores the one-minute period after the short first tick set by Start.
            _timer.Interval = TIMER_INTERVAL;

            // With no handler attached, a due event is left due until one is.
            if (EventExpired == null)
            {
                return;
            }

            lock (_eventsLock)
            {
                // Raised events and saves run while _eventsLock is held. Handlers that call back
                // into register or deregister re-enter on the same thread, which the monitor
                // allows. If a handler changes the list, the foreach fails and the remaining
                // events are skipped for this tick.
                foreach (IScheduledEvent evt in _scheduledEvents)
                {
                    try
                    {
                        ScheduledEvent scheduledEvent = evt as ScheduledEvent;

                        DateTime now = arg.SignalTime;
                        // A job that has never fired counts from its creation or re-registration
                        // time. This prevents firing for occurrences before it existed.
                        DateTime lastCheckpoint = scheduledEvent.LastTriggeredTime == null ? scheduledEvent.CreatedTime : (DateTime)scheduledEvent.LastTriggeredTime;

                        if (scheduledEvent.RecurrenceType == RecurrenceType.OneTimeOnly)
                        {
                            Trace.WriteLine(string.Format("ID [{0}] Scheduled [{1}] [{2}] Last Triggered [{3}] Now [{4}]",
                                scheduledEvent.EventID,
                                scheduledEvent.RecurrenceType,
                                scheduledEvent.ExactTime,
                                lastCheckpoint,
                                arg.SignalTime
                                )
                            );

                            // Fires once: after the exact time, and only if nothing was recorded
                            // at or after it.
                            if (now > scheduledEvent.ExactTime.Value && lastCheckpoint < scheduledEvent.ExactTime.Value)
                            {
                                Trace.WriteLine(string.Format("Event [{0}]", scheduledEvent.EventID));

                                // Records the trigger and saves before raising, so another process
                                // does not fire the same occurrence again; a failed save raises
                                // nothing and leaves the event due.
                                scheduledEvent.LastTriggeredTime = now;
                                if (UpdateEventStore())
                                {
                                    EventExpired(this, new SchedulerEventArg(scheduledEvent, now - scheduledEvent.ExactTime.Value));
                                }
                            }
                        }
                        else
                        {
                            DateTime expectedCheckpoint = FindNearestPreviousRecurrence(scheduledEvent, now);

                            Trace.WriteLine(string.Format("ID [{0}] Scheduled [{1}] [{2}] Last Triggered [{3}] Now [{4}]",
                                            scheduledEvent.EventID,
                                            scheduledEvent.RecurrenceType,
                                            expectedCheckpoint,
                                            lastCheckpoint,
                                            arg.SignalTime
                                            )
                            );

                            // The event is due when the most recent expected occurrence is later
                            // than the last trigger or the creation time.
                            if (lastCheckpoint < expectedCheckpoint)
                            {
                                Trace.WriteLine(string.Format("Event [{0}]", scheduledEvent.EventID));

                                scheduledEvent.LastTriggeredTime = now;
                                if (UpdateEventStore())
                                {
                                    EventExpired(this, new SchedulerEventArg(scheduledEvent, now - expectedCheckpoint));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the latest occurrence at or before now that the job should have fired. The
        /// monthly branch instead returns now for a due job, or the last checkpoint otherwise.
        /// </summary>
        private static DateTime FindNearestPreviousRecurrence(IScheduledEvent evt, DateTime now)
        {
            DateTime todayMidnight = new DateTime(now.Year, now.Month, now.Day);
            DateTime expectedCheckpoint = now;
            if (evt.RecurrenceType == RecurrenceType.Monthly)
            {
                DateTime previousCheckpoint = new DateTime();
                // The day is clamped to the month's length. For example, Day 31 in a month with 30
                // days checks the 30th.
                int preMonthDays = DateTime.DaysInMonth(now.AddMonths(-1).Year, now.AddMonths(-1).Month);
                if (preMonthDays < (int)evt.Day)
                {
                    previousCheckpoint = new DateTime(now.AddMonths(-1).Year, now.AddMonths(-1).Month, preMonthDays) + evt.TimeOfDay;
                }
                else
                {
                    previousCheckpoint = new DateTime(now.AddMonths(-1).Year, now.AddMonths(-1).Month, (int)evt.Day) + evt.TimeOfDay;
                }
                int currMonthDays = DateTime.DaysInMonth(now.Year, now.Month);
                DateTime currentCheckpoint = new DateTime();
                if ((int)evt.Day > currMonthDays)
                {
                    currentCheckpoint = new DateTime(now.Year, now.Month, currMonthDays) + evt.TimeOfDay;
                }
                else
                {
                    currentCheckpoint = new DateTime(now.Year, now.Month, (int)evt.Day) + evt.TimeOfDay;
                }

                DateTime lastCheckpoint = evt.LastTriggeredTime == null ? evt.CreatedTime : (DateTime)evt.LastTriggeredTime;
                // An occurrence in the previous month went unrecorded, so the event is due now and
                // OverDueTime is zero.
                if (lastCheckpoint < previousCheckpoint)
                {
                    expectedCheckpoint = now;    //missed trigger
                }
                else if (currentCheckpoint < now && lastCheckpoint < currentCheckpoint)
                {
                    expectedCheckpoint = now;
                }
                else
                {
                    // Returning lastCheckpoint makes the caller's strict less-than test false, so
                    // nothing fires.
                    expectedCheckpoint = lastCheckpoint;    //proper trigger
                }
            }
            else if (evt.RecurrenceType == RecurrenceType.Weekly)
            {
                // The difference runs from -6 to 6, because DayOfWeek numbers Sunday 0 through
                // Saturday 6. For example, a Monday job checked on Wednesday gives 1 - 3 = -2,
                // which is Monday of the same Sunday-based week.
                int dayNumberDifference = (int)evt.DayOfWeek.Value - (int)now.DayOfWeek;
                DateTime dateOnDayOfWeekInCurrWeek = todayMidnight.AddDays(dayNumberDifference);
                // When that weekday's time is still ahead, the occurrence one week earlier is the
                // latest one.
                if (now < dateOnDayOfWeekInCurrWeek + evt.TimeOfDay)
                {   //has not reach the time in current week
                    expectedCheckpoint = todayMidnight.AddDays(dayNumberDifference - 7) + evt.TimeOfDay;
                }
                else
                {
                    expectedCheckpoint = dateOnDayOfWeekInCurrWeek + evt.TimeOfDay;
                }
            }
            else //EveryNumberOfDays
            {
                // Counts whole days from the CreatedTime's date. Created at 10:00 on day 0, midnight
                // of day 3 gives 3 days.
                int dayCountFromToday = (todayMidnight - evt.CreatedTime.Date).Days;
                // Division by zero is not possible here because registration rejects intervals of
                // 0 or less.
                int intervalRest = dayCountFromToday % (int)evt.DayInterval;

                if (intervalRest == 0)  //Today
                {
                    if (now > todayMidnight + evt.TimeOfDay)
                    {   //has already pass the time
                        expectedCheckpoint = todayMidnight + evt.TimeOfDay;
                    }
                    else
                    {   //not reach that time
                        expectedCheckpoint = todayMidnight.AddDays(-(int)evt.DayInterval) + evt.TimeOfDay;
                    }
                }
                else
                {
                    expectedCheckpoint = todayMidnight.AddDays(-intervalRest) + evt.TimeOfDay;
                }
            }

            return expectedCheckpoint;
        }

        /// <summary>
        /// Lock and prevent other Scheduler instance to trigger the event.
        /// </summary>
        /// <returns></returns>
        private bool LockTimer()
        {
            try
            {
                // A zero timeout returns false immediately if another process holds the mutex.
                return _timerLock.WaitOne(0, false);
            }
            catch (AbandonedMutexException e)
            {
                // Its last owner ended without releasing it; this thread owns it now.
                Trace.WriteLine(e);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Unlock this instance.
        /// </summary>
        private void UnlockTimer()
        {
            try
            {
                // The mutex is owned by the thread that called Start. Release from another thread,
                // or without ownership, throws and is only logged.
                _timerLock.ReleaseMutex();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        public void Dispose()
        {
            _eventStore.Dispose();
            _timer.Dispose();
            _timerLock.Dispose();
        }
    }
}
