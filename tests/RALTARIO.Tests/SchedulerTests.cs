/*
 * Uses the scheduler through `IScheduler` against a data file in a temporary folder of the test's
 * own. Some tests register events through the API. Others write the data file directly with
 * `XmlSerializer`, so an event can carry creation and last-raised times in the past. The tests
 * then start the scheduler and record the IDs passed to `EventExpired`. They rely on the first
 * check coming within about a second and wait at most three seconds for a raise.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Torritix.Obviria.Scheduler;
using Torritix.Obviria.Scheduler.Storage;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// The scheduler as a caller uses it, on a data file of its own in a temporary folder.
    /// </summary>
    public class SchedulerTests : IDisposable
    {
        /// <summary>
        /// The ID of a one-time event due since yesterday. It is written after the event under test
        /// and is always raised, so its arrival ends the wait.
        /// </summary>
        private const int SENTINEL_ID = 99;

        private readonly string _folder;
        private readonly string _dataFile;

        public SchedulerTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "raltario-scheduler-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            // The file is not created here. Tests that open it right after `GetScheduler` rely on
            // the scheduler creating it.
            _dataFile = Path.Combine(_folder, "events.xml");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RegisteredEventsAreListedAndTheDueOneIsRaised()
        {
            using IScheduler scheduler = Scheduler.GetScheduler(_dataFile);
            // A weekly event registered now has no occurrence since its creation, so it is not
            // raised during this test.
            scheduler.RegisterWeeklyEvent("App", 1, DayOfWeek.Monday, new TimeSpan(3, 0, 0));
            // Falls due two seconds after registration.
            scheduler.RegisterOneTimeEvent("App", 2, DateTime.Now.AddSeconds(2));
            // Events come back in registration order.
            Assert.Equal(new[] { 1, 2 }, scheduler.GetEvents("App").Select(e => e.EventID));

            using ManualResetEventSlim raised = new ManualResetEventSlim();
            ConcurrentQueue<int> ids = new ConcurrentQueue<int>();
            scheduler.EventExpired += (sender, e) =>
            {
                ids.Enqueue(e.ScheduledEvent.EventID);
                raised.Set();
            };
            // Waits past event 2's time before starting, so it is already due at the first check.
            Thread.Sleep(2000);
            Assert.True(scheduler.Start());

            // Three seconds covers the first check, which comes within about a second of `Start`.
            Assert.True(raised.Wait(3000));
            // Only event 2 is raised, and only once.
            Assert.Equal(new[] { 2 }, ids);
        }

        [Theory]
        [InlineData("one-time, past, never raised", true)]
        [InlineData("one-time, past, raised after its time", false)]
        [InlineData("every 2 days, created yesterday 10:00", false)]
        [InlineData("every 2 days, created 2 days ago 10:00", true)]
        [InlineData("weekly today 00:00, created yesterday", true)]
        [InlineData("weekly tomorrow 00:00, created 2 days ago", false)]
        [InlineData("monthly 31st, raised before last month's last day", true)]
        [InlineData("monthly 31st, raised after last month's last day", false)]
        public void EventComesDueByItsRecurrence(string kind, bool due)
        {
            DateTime now = DateTime.Now;
            DateTime today = now.Date;
            // Day 31 falls on the last day of a shorter month.
            DateTime lastMonthsLastDay = today.AddDays(1 - today.Day).AddSeconds(-1);
            // In each case the last raise, or else the creation time, is compared with the latest
            // occurrence. Weekly today created yesterday has today's occurrence after its
            // creation, so it is due. Every two days created yesterday next falls tomorrow, so it
            // is not. The monthly 31st event runs at 23:59:59 on last month's last day: raised a
            // minute before that, it is due again; raised a minute after, it is not. For a today
            // on the 10th, `AddDays(-9)` gives the 1st, and one second less is 23:59:59 on last
            // month's last day.
            EventNode node = kind switch
            {
                "one-time, past, never raised" => OneTime(1, now.AddHours(-1), now.AddHours(-2), null),
                "one-time, past, raised after its time" => OneTime(1, now.AddHours(-1), now.AddHours(-2), now.AddMinutes(-30)),
                "every 2 days, created yesterday 10:00" => new EventNode { RecurrenceType = RecurrenceType.EveryNumberOfDays, DayInterval = 2, CreateTime = today.AddDays(-1).AddHours(10) },
                "every 2 days, created 2 days ago 10:00" => new EventNode { RecurrenceType = RecurrenceType.EveryNumberOfDays, DayInterval = 2, CreateTime = today.AddDays(-2).AddHours(10) },
                "weekly today 00:00, created yesterday" => new EventNode { RecurrenceType = RecurrenceType.Weekly, DayOfWeek = today.DayOfWeek, CreateTime = today.AddDays(-1) },
                "weekly tomorrow 00:00, created 2 days ago" => new EventNode { RecurrenceType = RecurrenceType.Weekly, DayOfWeek = today.AddDays(1).DayOfWeek, CreateTime = today.AddDays(-2) },
                "monthly 31st, raised before last month's last day" => Monthly(lastMonthsLastDay.AddMinutes(-1)),
                _ => Monthly(lastMonthsLastDay.AddMinutes(1)),
            };
            // Set after the switch because most cases leave the app and event ID unset.
            node.AppID = "App";
            node.EventID = 1;
            // A one-time event due since yesterday comes last in the file, so its raising marks
            // the end of the first check.
            WriteDataFile(node, OneTime(SENTINEL_ID, now.AddDays(-1), now.AddDays(-2), null));

            using IScheduler scheduler = Scheduler.GetScheduler(_dataFile);
            using ManualResetEventSlim checkedAll = new ManualResetEventSlim();
            ConcurrentQueue<int> ids = new ConcurrentQueue<int>();
            scheduler.EventExpired += (sender, e) =>
            {
                ids.Enqueue(e.ScheduledEvent.EventID);
                if (e.ScheduledEvent.EventID == SENTINEL_ID)
                {
                    checkedAll.Set();
                }
            };
            // The return value is not checked here; the sentinel's raise shows the check ran.
            scheduler.Start();

            // If the sentinel never arrives, the test fails here rather than reading a partial
            // result.
            Assert.True(checkedAll.Wait(3000));
            // Event 1 counts as due exactly when it was raised in the same check as the sentinel.
            Assert.Equal(due, ids.Contains(1));
        }

        [Fact]
        public void ReregisteringAnIdReplacesTheAppsEventAndRestartsItsSchedule()
        {
            DateTime now = DateTime.Now;
            // Two events share ID 1 under different apps. The one for "App" has a weekly schedule,
            // an old creation time and a raise yesterday.
            WriteDataFile(
                new EventNode { AppID = "Other", EventID = 1, RecurrenceType = RecurrenceType.Monthly, Day = 15, CreateTime = now.AddDays(-30) },
                new EventNode { AppID = "App", EventID = 1, RecurrenceType = RecurrenceType.Weekly, DayOfWeek = DayOfWeek.Monday, CreateTime = now.AddDays(-30), LastTriggeredTime = now.AddDays(-1) });

            using IScheduler scheduler = Scheduler.GetScheduler(_dataFile);
            // Registers ID 1 for "App" again with a different recurrence.
            scheduler.RegisterEveryNumberOfDaysEvent("App", 1, 3, new TimeSpan(4, 0, 0));

            // Another app's event with the same ID stays as it was.
            Assert.Equal(15, Assert.Single(scheduler.GetEvents("Other")).Day);
            IScheduledEvent evt = Assert.Single(scheduler.GetEvents("App"));
            Assert.Equal(RecurrenceType.EveryNumberOfDays, evt.RecurrenceType);
            Assert.Equal(3, evt.DayInterval);
            // The weekly day is cleared rather than kept from the replaced event.
            Assert.Null(evt.DayOfWeek);
            Assert.Equal(new TimeSpan(4, 0, 0), evt.TimeOfDay);
            // The creation time is reset to the registration, not kept from 30 days ago. This
            // restarts the schedule.
            Assert.True(evt.CreatedTime >= now);
            // The earlier raise is dropped too.
            Assert.Null(evt.LastTriggeredTime);
        }

        [Fact]
        public void DeregisteredEventIsRemovedFromTheDataFile()
        {
            using (IScheduler scheduler = Scheduler.GetScheduler(_dataFile))
            {
                scheduler.RegisterWeeklyEvent("App", 1, DayOfWeek.Friday, TimeSpan.Zero);
                scheduler.RegisterMonthlyEvent("App", 2, 15, TimeSpan.Zero);

                // Only the first removal of an ID succeeds; the second finds nothing.
                Assert.True(scheduler.DeregisterEvent("App", 1));
                Assert.False(scheduler.DeregisterEvent("App", 1));
                // IDs belong to an app, so "Other" has no event 2 even though "App" does.
                Assert.False(scheduler.DeregisterEvent("Other", 2));
                Assert.Equal(2, Assert.Single(scheduler.GetEvents("App")).EventID);
            }

            using IScheduler reopened = Scheduler.GetScheduler(_dataFile);
            // A new instance loaded from the file sees the removal, so it was saved.
            Assert.Equal(2, Assert.Single(reopened.GetEvents("App")).EventID);
        }

        [Fact]
        public void AFailedSaveLeavesTheEventsAsLastLoaded()
        {
            using IScheduler scheduler = Scheduler.GetScheduler(_dataFile);
            // Another handle holding the data file makes the save fail.
            using (new FileStream(_dataFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // `FileShare.None` keeps the scheduler from writing. Registration then returns
                // null instead of throwing.
                Assert.Null(scheduler.RegisterWeeklyEvent("App", 1, DayOfWeek.Monday, TimeSpan.Zero));
            }

            // The failed registration leaves nothing behind in memory either.
            Assert.Empty(scheduler.GetEvents("App"));
        }

        [Theory]
        [InlineData("no handler")]
        [InlineData("data file held")]
        public void ADueEventThatCannotBeDeliveredStaysDue(string kind)
        {
            DateTime now = DateTime.Now;
            WriteDataFile(OneTime(1, now.AddHours(-1), now.AddHours(-2), null));
            using IScheduler scheduler = Scheduler.GetScheduler(_dataFile);
            ConcurrentQueue<int> ids = new ConcurrentQueue<int>();
            // Only the "data file held" case subscribes. In "no handler" the due event has nobody
            // to deliver to.
            if (kind == "data file held")
            {
                scheduler.EventExpired += (sender, e) => ids.Enqueue(e.ScheduledEvent.EventID);
            }

            // `using` on null is allowed and disposes nothing. In the held case the lock lasts
            // through the first check.
            using (kind == "data file held" ? new FileStream(_dataFile, FileMode.Open, FileAccess.Read, FileShare.None) : null)
            {
                Assert.True(scheduler.Start());
                // The first check comes within about a second.
                Thread.Sleep(2500);
            }

            // With the file locked, the handler is expected not to run, since the raise cannot be
            // recorded.
            Assert.Empty(ids);
            // No last raise time is stored in either case, so the event stays due for a later
            // check.
            Assert.Null(Assert.Single(scheduler.GetEvents("App")).LastTriggeredTime);
        }

        [Fact]
        public void StartTakesOverFromAnInstanceThatEndedWithoutStopping()
        {
            using IScheduler previous = Scheduler.GetScheduler(_dataFile);
            // `Start` is called on a thread that ends right after, and `Stop` is never called.
            Thread ended = new Thread(() => previous.Start());
            ended.Start();
            ended.Join();

            using IScheduler scheduler = Scheduler.GetScheduler(_dataFile);
            // A second instance on the same file can still start.
            Assert.True(scheduler.Start());
        }

        [Fact]
        public void InstancesSharingADataFileSeeEachOthersChanges()
        {
            using IScheduler first = Scheduler.GetScheduler(_dataFile);
            using IScheduler second = Scheduler.GetScheduler(_dataFile);

            // Registered through the first instance; the second must pick it up from the shared
            // file.
            first.RegisterMonthlyEvent("App", 1, 15, TimeSpan.Zero);
            // `SpinUntil` polls for up to three seconds, since the other instance sees the change
            // some time after the save.
            Assert.True(SpinWait.SpinUntil(() => second.GetEvents("App").Count == 1, 3000));

            second.RegisterWeeklyEvent("App", 2, DayOfWeek.Sunday, TimeSpan.Zero);
            // The same holds the other way round.
            Assert.True(SpinWait.SpinUntil(() => first.GetEvents("App").Count == 2, 3000));
        }

        [Fact]
        public void InvalidArgumentsAreRejected()
        {
            using IScheduler s = Scheduler.GetScheduler(_dataFile);
            (string Param, Action Call)[] cases =
            {
                ("appID", () => s.GetEvents("")),
                ("appID", () => s.RegisterWeeklyEvent(null, 1, DayOfWeek.Monday, TimeSpan.Zero)),
                ("eventID", () => s.RegisterWeeklyEvent("App", 0, DayOfWeek.Monday, TimeSpan.Zero)),
                ("time", () => s.RegisterOneTimeEvent("App", 1, DateTime.Now.AddMinutes(-1))),
                ("dayInterval", () => s.RegisterEveryNumberOfDaysEvent("App", 1, 0, TimeSpan.Zero)),
                ("day", () => s.RegisterMonthlyEvent("App", 1, 0, TimeSpan.Zero)),
                ("day", () => s.RegisterMonthlyEvent("App", 1, 32, TimeSpan.Zero)),
                ("appID", () => s.DeregisterEvent("", 1)),
                ("eventID", () => s.DeregisterEvent("App", -1)),
            };

            // Every call must throw `ArgumentException` naming the listed parameter.
            foreach ((string param, Action call) in cases)
            {
                Assert.Equal(param, Assert.Throws<ArgumentException>(call).ParamName);
            }
            // None of the rejected registrations left an event behind.
            Assert.Empty(s.GetEvents("App"));
        }

        private static EventNode OneTime(int eventID, DateTime exact, DateTime created, DateTime? lastTriggered)
        {
            // Drops the part below a second, so `ExactTime` agrees with `Hour`, `Minute` and
            // `Second`; for example 10:15:30.750 becomes 10:15:30.
            exact = exact.AddTicks(-(exact.Ticks % TimeSpan.TicksPerSecond));
            return new EventNode
            {
                AppID = "App",
                EventID = eventID,
                RecurrenceType = RecurrenceType.OneTimeOnly,
                ExactTime = exact,
                Hour = exact.Hour,
                Minute = exact.Minute,
                Second = exact.Second,
                CreateTime = created,
                LastTriggeredTime = lastTriggered
            };
        }

        private static EventNode Monthly(DateTime lastTriggered)
        {
            // Day 31 at 23:59:59 falls on the last moment of a shorter month's last day. Creation
            // three months back keeps the last raise, not the creation, as the time compared.
            return new EventNode
            {
                RecurrenceType = RecurrenceType.Monthly,
                Day = 31,
                Hour = 23,
                Minute = 59,
                Second = 59,
                CreateTime = lastTriggered.AddMonths(-3),
                LastTriggeredTime = lastTriggered
            };
        }

        private void WriteDataFile(params EventNode[] nodes)
        {
            using FileStream stream = File.Create(_dataFile);
            // `File.Create` replaces any existing file. The events are written in argument order,
            // so the sentinel passed last stays last.
            new XmlSerializer(typeof(TorritixSchedulerXml)).Serialize(stream, new TorritixSchedulerXml { EventList = nodes.ToList() });
        }
    }
}
