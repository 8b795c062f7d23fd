/*
 * Keeps two lists in service configuration, each stored as one JSON string: component locks of
 * ISVComponent and a history of InstallRecord entries. Every change reads the whole list through
 * its property getter, alters that copy, then serializes it and writes the string back, all inside
 * that list's own static lock so concurrent callers cannot interleave a read and a write. The
 * getters take the same lock again, which works because a C# lock can be re-entered by the thread
 * already holding it. Errors inside the getters and try blocks are logged with the exception and
 * rethrown, and a null or empty id raises ArgumentException before any lock is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torritix.Obviria.Logger;
using System.Runtime.Serialization;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Configuration;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The DataContract and DataMember names fix the JSON keys, so renaming the class or its
    /// properties leaves the stored format unchanged while these names stay.
    /// </summary>
    [DataContract(Name = "InstallRecord")]
    class InstallRecord
    {
        public InstallRecord(string id, DateTime time, Boolean success)
        {
            this.Id   = id;
            this.Time = time;
            this.IsSuccessful = success;
        }

        [DataMember(Name = "Id")]
        public string Id { get; set; }

        [DataMember(Name = "Time")]
        public DateTime Time { get; set; }

        [DataMember(Name = "IsSuccessful")]
        public Boolean IsSuccessful { get; set; }

    }


    class IgnoreList
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(IgnoreList));

        /// <summary>
        /// Guards IsvLocksJson; AddIsvLock and RemoveIsvLock hold it across their whole
        /// read-modify-write so two concurrent adds cannot each miss the other's entry.
        /// </summary>
        static Object _isvLocksLock = new object();
        /// <summary>
        /// Each read deserializes a new list from configuration, so changes made to the returned
        /// list are not saved; an unset or empty string yields an empty list rather than an error.
        /// </summary>
        public static List<ISVComponent> IsvLocks
        {
            get
            {
                try
                {
                    lock (_isvLocksLock)
                    {
                        ConfigValue<string> locks = ServiceCfg.IgnoreList.IsvLocksJson;
                        if (string.IsNullOrEmpty((string)locks))
                        {
                            return new List<ISVComponent>();
                        }
                        return deserializeJSON<List<ISVComponent>>((string)locks);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString(), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true only when a new lock was written, and false when the id was already
        /// present.
        /// </summary>
        public static bool AddIsvLock(string id, string description)
        {
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException(); }

            try
            {
                lock (_isvLocksLock)
                {
                    List<ISVComponent> locks = IsvLocks;
                    // A duplicate id returns false without writing, so each id appears at most
                    // once as long as locks are added only here.
                    if (locks.Any((o) => { return o.Id == id; }))
                    {
                        Logger.Warn(string.Format("{0} already exists.", id));
                        return false;
                    }
                    locks.Add(new ISVComponent(id, description));
                    ServiceCfg.IgnoreList.IsvLocksJson = serializeJSON<List<ISVComponent>>(locks);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), e);
                throw;
            }
        }

        /// <summary>
        /// Returns false and writes nothing when no lock has this id.
        /// </summary>
        public static bool RemoveIsvLock(string id)
        {
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException(); }

            try
            {
                lock (_isvLocksLock)
                {
                    List<ISVComponent> locks = IsvLocks;
                    if (!locks.Any((o) => { return o.Id == id; }))
                    {
                        Logger.Warn(string.Format("{0} does not exist.", id));
                        return false;
                    }
                    // Find takes the first match; because AddIsvLock rejects duplicates there is
                    // normally just one.
                    ISVComponent isvLock = locks.Find((o) => { return o.Id == id; });
                    locks.Remove(isvLock);
                    ServiceCfg.IgnoreList.IsvLocksJson = serializeJSON<List<ISVComponent>>(locks);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), e);
                throw;
            }
        }

        public static bool RemoveAllIsvLocks()
        {
            try
            {
                lock (_isvLocksLock)
                {
                    // Writes a serialized empty array rather than clearing the string; the getter
                    // reads either form as an empty list.
                    ServiceCfg.IgnoreList.IsvLocksJson = serializeJSON<List<ISVComponent>>(new List<ISVComponent>());
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), e);
                throw;
            }
        }

        static Object _installedUpdatesLock = new object();
        /// <summary>
        /// Private so that callers go through the methods that hold _installedUpdatesLock while
        /// reading and writing the history.
        /// </summary>
        private static List<InstallRecord> InstallHistory
        {
            get
            {
                try
                {
                    lock (_installedUpdatesLock)
                    {
                        ConfigValue<string> installRecords = ServiceCfg.IgnoreList.InstalledUpdateJson;
                        if (string.IsNullOrEmpty((string)installRecords))
                        {
                            return new List<InstallRecord>();
                        }
                        return deserializeJSON<List<InstallRecord>>((string)installRecords);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString(), e);
                    throw;
                }
            }
        }

        //  update and save the value off to the json file
        public static bool RememberInstalledUpdate(string id, Boolean success, DateTime time)
        {
            // Each call adds a record, so an Id can have several (a failed install, then a
            // successful retry); GetLastestInstalRecord gives the latest.
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException(); }
            // Appends to the full deserialized history and writes all of it back, so the stored
            // string grows by one record per call and is not trimmed here.
            try
            {
                lock (_installedUpdatesLock)
                {
                    List<InstallRecord> installRecords = InstallHistory;
                    installRecords.Add(new InstallRecord(id, time, success));
                    ServiceCfg.IgnoreList.InstalledUpdateJson = serializeJSON<List<InstallRecord>>(installRecords);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), e);
                throw;
            }
        }

        public static bool CheckIfUpdateLocked(string id)
        {
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException(); }
            lock (_installedUpdatesLock)
            {
                // Any record for the id counts, whether the install succeeded or failed, so an
                // update whose only attempt failed still reports as locked.
                return InstallHistory.Any((update) => { return update.Id == id; });
            }
        }

        public static InstallRecord GetLastestInstalRecord(string id)
        {
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException(); }
            lock (_installedUpdatesLock)
            {
                List<InstallRecord> installedUpdates = InstallHistory;
                if (installedUpdates.Any((o) => { return o.Id == id; }))
                {
                    // Orders that id's records by Time ticks, newest first; for example, a failure
                    // at 10:00 and a success at 11:00 yield the 11:00 success record.
                    // OrderByDescending is stable, so equal times return the record stored
                    // earlier.
                    return installedUpdates.Where((o) => { return o.Id == id; }).OrderByDescending((o) => { return o.Time.Ticks; }).First();
                }
                // Null rather than an exception signals that the id has no records.
                return null;
            }
        }

        public static bool RemoveUpdateHistory(string id)
        {
            if (string.IsNullOrEmpty(id)) { throw new ArgumentException(); }

            try
            {
                lock (_installedUpdatesLock)
                {
                    List<InstallRecord> installedUpdates = InstallHistory;
                    if (!installedUpdates.Any((o) => { return o.Id == id; }))
                    {
                        Logger.Warn(string.Format("{0} does not exist.", id));
                        return false;
                    }
                    // Removes every record for the id, clearing all of its attempts at once.
                    installedUpdates.RemoveAll((o) => { return o.Id == id; });
                    ServiceCfg.IgnoreList.InstalledUpdateJson = serializeJSON<List<InstallRecord>>(installedUpdates);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), e);
                throw;
            }
        }


        /// <summary>
        /// The type argument T, not the runtime type of input, sets the contract the serializer
        /// writes, and the produced bytes are returned as a UTF-8 string.
        /// </summary>
        private static string serializeJSON<T>(object input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(ms, input);
                byte[] json = ms.ToArray();
                return Encoding.UTF8.GetString(json, 0, json.Length);
            }
        }

        /// <summary>
        /// Builds a new serializer and a new object graph on each call; malformed JSON makes
        /// ReadObject throw, which the getters log and rethrow.
        /// </summary>
        private static T deserializeJSON<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer deserialize = new DataContractJsonSerializer(typeof(T));
                return (T)deserialize.ReadObject(stream);
            }
        }
    }
}
