/*
 * Storage contract for the scheduler: load or create the event list, save it whole, and report
 * changes.
 */
using Torritix.Obviria.Scheduler;
using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Scheduler.Storage
{
    internal interface IEventStore : IDisposable
    {
        void Save(List<IScheduledEvent> listToSave);

        List<IScheduledEvent> LoadOrCreate();

        event EventHandler DataModified;
    }
}
