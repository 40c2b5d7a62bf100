/*
 * Keeps per-message-ID view state (article state, thread state, download path and creation time)
 * and persists it in articlestatus.dat inside the given folder. The constructor loads the file and
 * then creates two DelayedTasks: one writes the file after a platform-specific wait, and the other
 * raises the application's status-changed event. Set stores an entry, trims the map once it
 * exceeds the entry limit, and schedules both tasks. Map access is serialized by locking on the
 * instance. Initialize registers the process-wide instance that articles fall back to.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NntpApp.util;

namespace NntpApp.nntp
{
    public class ArticleStatusStore : ISerializeObject
    {
        const string CfgFile = "articlestatus.dat";
        /// <summary>
        /// Past this count, CheckCleanup drops the oldest tenth of the entries.
        /// </summary>
        const int MaxNumEntries = 10000;

        static ArticleStatusStore _Instance;
        public static ArticleStatusStore Instance { get { return _Instance; } }

        public class Status
        {
            public ViewState ArticleState;
            public ViewState ThreadState;
            public string DownloadPath;
            public DateTime LastChanged;
        }

        Map<string, Status> entries = new Map<String, Status>();
        string path;
        DelayedTask DelayedSave;
        DelayedTask DelayedEvent;
        bool createBackup;

        public ArticleStatusStore(string directoryPath, bool createBackup)
        {
            this.createBackup = createBackup;
            path = Path.Combine(directoryPath, CfgFile);

            // Loading happens before the delayed tasks are created, so reading the file cannot
            // trigger a save.
            SerializeUtil.Load(this, path, false);

            DelayedSave = new DelayedTask(PlatformSpecific.Instance.GetDelayedSaveWait(DelayedSaveFile.ArticleStatus), new System.Threading.ThreadStart(_Save));
            // Status notifications go through a DelayedTask instead of being raised inside Set's
            // lock.
            DelayedEvent = new DelayedTask(300, new System.Threading.ThreadStart(SendEvent));
        }

        public static void Initialize(ArticleStatusStore theStore)
        {
            _Instance = AppEvents.InitSingleton(theStore);
        }

        /// <summary>
        /// A null ID throws. With create false, an unknown ID returns null and nothing is added.
        /// With create true, an entry with New/New states and LastChanged set to now is added to
        /// the map but not saved until the next save.
        /// </summary>
        public Status Get(string messageID, bool create)
        {
            if (messageID == null)
                throw new ArgumentNullException("messageID");

            lock(this)
            {
                Status status = entries[messageID];
                if (status == null)
                {
                    if (create)
                    {
                        status = new Status();
                        status.ArticleState = ViewState.New;
                        status.ThreadState = ViewState.New;
                        status.LastChanged = DateTime.Now;
                        entries[messageID] = status;
                    }
                }

                return status;
            }
        }

        /// <summary>
        /// Set does not touch LastChanged, so cleanup order follows when each entry was created by
        /// Get.
        /// </summary>
        public void Set(string messageID, Status status)
        {
            if (messageID == null)
                throw new ArgumentNullException("messageID");

            lock(this)
            {
                entries.Remove(messageID);
                entries[messageID] = status;
                CheckCleanup();
                DelayedEvent.Run();
            }

            // Only schedules the delayed write, and does so outside the lock.
            Save();
        }

        /// <summary>
        /// Returns Seen thread states to New for every entry and leaves article states alone. No
        /// status event is raised.
        /// </summary>
        public void ClearFilegroupSeenFlag()
        {
            lock(this)
            {
                foreach(string key in entries.Keys)
                {
                    Status status = entries[key];
                    if (status != null)
                    {
                        if (status.ThreadState == ViewState.Seen)
                            status.ThreadState = ViewState.New;
                    }
                }
            }

            Save();
        }

        /// <summary>
        /// Pending saves and events are aborted first so they cannot recreate the file afterwards.
        /// Delete errors are ignored, and the entries in memory are kept.
        /// </summary>
        public void Delete()
        {
            DelayedSave.Abort();
            DelayedEvent.Abort();

            try
            {
                File.Delete(path);
                if(createBackup)
                    File.Delete(path + ".bak");
            }
            catch
            {
            }
        }

        void Save()
        {
            DelayedSave.Run();
        }

        /// <summary>
        /// Runs from the DelayedTask; the lock stops Set or Get from changing the map while it is
        /// being serialized.
        /// </summary>
        void _Save()
        {
            lock(this)
            {
                SerializeUtil.Save(this, path, createBackup);
            }
        }

        void SendEvent()
        {
            AppEvents.FireStatusChanged();
        }

        private class Entry : IComparable
        {
            public string     messageID;
            public Status status;

            public Entry(string messageID, Status status)
            {
                this.messageID  = messageID;
                this.status = status;
            }

            public int CompareTo(object obj)
            {
                return status.LastChanged.CompareTo(((Entry)obj).status.LastChanged);
            }
        }

        /// <summary>
        /// Runs inside Set's lock, which Monitor allows the same thread to re-enter. Example: with
        /// 10001 entries, the list is sorted by ascending LastChanged, num is 1000, and the 1000
        /// oldest are removed, leaving 9001. Failures are logged and do not reach Set's caller.
        /// </summary>
        private void CheckCleanup()
        {
            try
            {
                lock(this)
                {
                    if (entries.Count <= MaxNumEntries)
                        return;

                    List<Entry> list = new List<Entry>();
                    foreach(string key in entries.Keys)
                        list.Add(new Entry(key, entries[key]));

                    list.Sort();

                    int num = list.Count / 10;
                    for (int i = 0; i < num; ++i)
                        entries.Remove(list[i].messageID);
                }

                Save();
            }
            catch (Exception ex)
            {
                AppLog.Log(ex);
            }
        }

        #region ISerializeObject Members

        /// <summary>
        /// Each entry is preceded by true and the list ends with false, so no count is needed.
        /// States are stored as single bytes and the time as ticks.
        /// </summary>
        public void Serialize(BinaryWriter w)
        {
            foreach(string messageID in entries.Keys)
            {
                Status entry = entries[messageID];

                w.Write(true);
                w.Write(messageID);
                w.Write((Byte)entry.ArticleState);
                w.Write((Byte)entry.ThreadState);
                w.Write(entry.LastChanged.Ticks);
                SerializeUtil.WriteStringNull(w, entry.DownloadPath);
            }

            w.Write(false);
        }

        /// <summary>
        /// The version argument is ignored because the record layout is read the same way for every
        /// version.
        /// </summary>
        public void Deserialize(System.IO.BinaryReader r, int version)
        {
            entries.Clear();

            while(r.ReadBoolean())
            {
                string messageID = r.ReadString();

                Status entry = new Status();
                entry.ArticleState = (ViewState)r.ReadByte();
                entry.ThreadState = (ViewState)r.ReadByte();
                entry.LastChanged = new DateTime(r.ReadInt64());
                entry.DownloadPath = SerializeUtil.ReadStringNull(r);

                entries[messageID] = entry;
            }
        }

        public int SerializeVersion()
        {
            return 103;
        }

        public void SerializeClear()
        {
            entries.Clear();
        }
        #endregion
    }
}
