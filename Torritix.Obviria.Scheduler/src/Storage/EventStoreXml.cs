/*
 * Persists the scheduler's events as one XML file and watches that file so every instance using
 * the path can reload after a write. LoadOrCreate and Save copy between ScheduledEvent and the
 * serializable EventNode and TorritixSchedulerXml shapes. Each file access is held under a named
 * mutex derived from the path. A FileSystemWatcher on the file's directory feeds OnChanged, which
 * raises DataModified only when the file's last-write time has moved forward. Watching starts in
 * the constructor, so a DataModified handler must be attached before the first write, including
 * the one LoadOrCreate makes when the file is missing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;

namespace Torritix.Obviria.Scheduler.Storage
{
    /// <summary>
    /// Flat, XML-serializable form of one event; Save and LoadOrCreate copy it field by field to
    /// and from ScheduledEvent.
    /// </summary>
    [Serializable]
    public sealed class EventNode
    {
        public string AppID { get; set; }

        public int EventID { get; set; }

        /// <summary>
        /// Time of day is kept as three integer parts, so fractions of a second are lost:
        /// 08:30:15.750 comes back as 08:30:15.
        /// </summary>
        public int Hour { get; set; }

        public int Minute { get; set; }

        public int Second { get; set; }

        public RecurrenceType RecurrenceType { get; set; }

        public DateTime? ExactTime { get; set; }

        public int? DayInterval { get; set; }

        public int? Day { get; set; }

        public DayOfWeek? DayOfWeek { get; set; }

        /// <summary>
        /// Holds ScheduledEvent.CreatedTime under a different property name, which is the name
        /// written to the XML.
        /// </summary>
        public DateTime CreateTime { get; set; }

        public DateTime? LastTriggeredTime { get; set; }

        public EventNode()
        { }
    }

    [Serializable]
    public sealed class TorritixSchedulerXml
    {
        /// <summary>
        /// Serializes the list as an EventList element with one Event child per node.
        /// </summary>
        [XmlArray("EventList")]
        [XmlArrayItem(typeof(EventNode), ElementName = "Event")]
        public List<EventNode> EventList { get; set; }
    }

    internal class EventStoreXml : IEventStore
    {
        private string _filePath;

        private Mutex _fileLock;

        /// <summary>
        /// Newest write time already reported; OnChanged compares against it to drop repeated
        /// notifications for one write.
        /// </summary>
        private DateTime? _lastKnowWriteTime;

        private FileSystemWatcher _fileWatcher;

        /// <summary>
        /// Will raise if the event store file is modified.
        /// </summary>
        public event EventHandler DataModified;

        public EventStoreXml(string file)
        {
            _filePath = file;

            // Backslash, slash and colon become underscores so the path can serve as a mutex name.
            // Stores opened on the same path share this mutex, which is separate from the
            // scheduler's TIMER:-prefixed one.
            string dataFilename = _filePath.Replace("\\", "_").Replace(":", "_").Replace("/", "_");

            _fileLock = new Mutex(false, dataFilename);
            SetFileWatcher();
        }

        /// <summary>
        /// Try to load the scheduled event store, or create new if not found.
        /// </summary>
        /// <returns></returns>
        public List<IScheduledEvent> LoadOrCreate()
        {
            Trace.Write(string.Format("LoadOrCreate [{0}]", _filePath));
            try
            {
                List<IScheduledEvent> list;

                if (File.Exists(_filePath))
                {
                    // Waits with no timeout until no other holder of the path's mutex is reading
                    // or writing.
                    LockFile();

                    list = new List<IScheduledEvent>();
                    XmlSerializer serializer = new XmlSerializer(typeof(TorritixSchedulerXml));
                    using (StreamReader sr = new StreamReader(_filePath))
                    {
                        TorritixSchedulerXml xml = (TorritixSchedulerXml)serializer.Deserialize(sr);

                        foreach (EventNode node in xml.EventList)
                        {
                            // RecurrenceType and ExactTime are set before TimeOfDay, so for a
                            // one-time event the TimeOfDay setter rebuilds ExactTime on its own
                            // date with the saved hour, minute and second.
                            ScheduledEvent evt = new ScheduledEvent()
                            {
                                AppID = node.AppID,
                                EventID = node.EventID,
                                RecurrenceType = node.RecurrenceType,
                                ExactTime = node.ExactTime,
                                TimeOfDay = new TimeSpan(node.Hour, node.Minute, node.Second),
                                DayInterval = node.DayInterval,
                                Day = node.Day,
                                DayOfWeek = node.DayOfWeek,
                                CreatedTime = node.CreateTime,
                                LastTriggeredTime = node.LastTriggeredTime
                            };

                            list.Add(evt);
                        }
                        sr.Close();
                    }

                    UnlockFile();

                    Trace.WriteLine(string.Format("{0} events loaded.", list.Count));
                }
                else
                {
                    Trace.WriteLine("Create new file.");
                    list = new List<IScheduledEvent>();
                    // Creating the file is a write the watcher can report, so DataModified may
                    // fire on first creation.
                    Save(list);
                }

                return list;
            }
            catch (Exception e)
            {
                // This release also runs when the mutex was never taken; UnlockFile logs that
                // error, and the original exception is rethrown.
                UnlockFile();
                Trace.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Save the data into disk
        /// </summary>
        /// <param name="listToSave"></param>
        public void Save(List<IScheduledEvent> listToSave)
        {
            Trace.Write(string.Format("Save [{0}]", _filePath));
            try
            {
                LockFile();
                TorritixSchedulerXml xml = new TorritixSchedulerXml();
                List<EventNode> nodes = new List<EventNode>();
                foreach (IScheduledEvent evt in listToSave)
                {
                    EventNode node = new EventNode()
                    {
                        AppID = evt.AppID,
                        EventID = evt.EventID,
                        RecurrenceType = evt.RecurrenceType,
                        ExactTime = evt.ExactTime,
                        Hour = evt.TimeOfDay.Hours,
                        Minute = evt.TimeOfDay.Minutes,
                        Second = evt.TimeOfDay.Seconds,
                        DayInterval = evt.DayInterval,
                        Day = evt.Day,
                        DayOfWeek = evt.DayOfWeek,
                        CreateTime = evt.CreatedTime,
                        LastTriggeredTime = evt.LastTriggeredTime
                    };
                    nodes.Add(node);
                }
                xml.EventList = nodes;

                XmlSerializer serializer = new XmlSerializer(typeof(TorritixSchedulerXml));

                if (File.Exists(_filePath))
                {
                    // FileMode.OpenOrCreate does not truncate, so the old content is emptied
                    // first; otherwise a shorter document would leave old bytes after its end. The
                    // emptying is its own write, so one save can produce two change notifications.
                    File.WriteAllText(_filePath, string.Empty);
                }
                // FileShare.None keeps other openers out while serializing, in addition to the
                // mutex.
                using (FileStream fs = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, xml);
                }

                Trace.WriteLine(string.Format("Saved in {0}", _filePath));

                UnlockFile();
            }
            catch (Exception e)
            {
                UnlockFile();
                Trace.WriteLine(e);
                throw;
            }
        }

        #region File Watcher

        /// <summary>
        /// Set a file watcher to monitor the file.
        /// </summary>
        /// <returns></returns>
        private bool SetFileWatcher()
        {
            _fileWatcher = new FileSystemWatcher();
            // The watcher covers the whole directory; OnChanged narrows it to this file.
            _fileWatcher.Path = Path.GetDirectoryName(_filePath);
            _fileWatcher.NotifyFilter = NotifyFilters.LastWrite;

            _fileWatcher.Changed += new FileSystemEventHandler(OnChanged);
            _fileWatcher.Created += new FileSystemEventHandler(OnChanged);
            _fileWatcher.Deleted += new FileSystemEventHandler(OnChanged);

            _fileWatcher.EnableRaisingEvents = true;

            return true;
        }

        /// <summary>
        /// Raise if any file changes are encountered.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnChanged(Object source, FileSystemEventArgs e)
        {
            Trace.WriteLine(string.Format("File: [{0}] [{1}]", e.FullPath, e.ChangeType));
            // The notification's full path must match the constructor's path string exactly.
            if (e.FullPath == _filePath)
            {
                DateTime writeTime = File.GetLastWriteTime(_filePath);
                // Only a newer write time raises DataModified. If two notifications for one save
                // carry the same timestamp, the first reloads and the second is skipped.
                if (_lastKnowWriteTime == null || (writeTime > _lastKnowWriteTime))
                {
                    Trace.Write("Event store modified.");
                    _lastKnowWriteTime = writeTime;
                    // Raised on a watcher thread without a null check, so a subscriber must be
                    // attached before any notification. The scheduler's handler reloads its list
                    // under its own lock.
                    DataModified(this, e);
                }
                else
                {
                    Trace.Write("Changes already have. Skip file load.");
                }
            }
        }

        #endregion

        private void LockFile()
        {
            try
            {
                // Any exception from the wait, including an abandoned mutex, is logged and not
                // rethrown, and the caller carries on to the file.
                _fileLock.WaitOne();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        private void UnlockFile()
        {
            try
            {
                // Only the thread that acquired a mutex can release it, so Save and LoadOrCreate
                // each lock and unlock on one thread. An unowned release is logged, not thrown.
                _fileLock.ReleaseMutex();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Release the resource.
        /// </summary>
        public void Dispose()
        {
            // Stops file notifications and frees the mutex handle; the scheduler calls this from
            // its own Dispose.
            _fileWatcher.Dispose();
            _fileLock.Dispose();
        }
    }
}
