/*
 * Keeps the application's bookmarks in one shared instance that is saved to a binary file in the
 * config folder. On construction it first moves any older XML bookmark file into the binary file,
 * then loads the binary file, logging failures instead of throwing. Adding, removing and updating
 * each rewrite the whole file, then raise the matching event followed by BookmarksChanged. The
 * add, remove, update and GetList methods lock the instance, and saving and loading take the same
 * lock.
 */
namespace NntpApp.nntp.bookmark
{
    using NntpApp.util;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    public class BookmarkList : ISerializeObject
    {
        /// <summary>
        /// Bookmarks in insertion order; callers only ever receive copies of this list.
        /// </summary>
        private List<Bookmark> list = new List<Bookmark>();
        /// <summary>
        /// Binary bookmark file, set once in the constructor.
        /// </summary>
        private string path;
        public delegate void BookmarkAddedHandler(Bookmark bookmark);
        public delegate void BookmarkRemovedHandler(Bookmark bookmark);
        public delegate void BookmarkUpdatedHandler(Bookmark bookmark);
        public delegate void BookmarksChangedHandler();
        public event BookmarkAddedHandler BookmarkAdded;
        public event BookmarkRemovedHandler BookmarkRemoved;
        public event BookmarkUpdatedHandler BookmarkUpdated;
        public event BookmarksChangedHandler BookmarksChanged;

        /// <summary>
        /// Both steps are wrapped separately, so a failed migration still lets the binary file
        /// load, and a failed load leaves an empty list instead of an exception escaping the static
        /// Instance initializer.
        /// </summary>
        public BookmarkList()
        {
            path = Path.Combine(Program.CfgPath, "bookmarks.dat");
            try
            {
                ConvertOldVersion();
            }
            catch (Exception exception)
            {
                AppLog.Log(exception);
            }
            try
            {
                Load();
            }
            catch (Exception exception2)
            {
                AppLog.Log(exception2);
            }
            // Guard so later methods can rely on a non-null list whatever the loading steps did.
            if (list == null)
            {
                list = new List<Bookmark>();
            }
        }

        public void AddBookmark(Bookmark bookmark)
        {
            // Events are raised while the lock is still held, so handlers run inside it, and the
            // file is already rewritten when they fire.
            lock (this)
            {
                list.Add(bookmark);
                // Save takes the same monitor again; Monitor locks are reentrant on one thread, so
                // this does not block.
                Save();
                if (BookmarkAdded != null)
                {
                    BookmarkAdded(bookmark);
                }
                if (BookmarksChanged != null)
                {
                    BookmarksChanged();
                }
            }
        }

        /// <summary>
        /// Reads the XML file into a wrapper, copies its array into the list, writes it with Save
        /// and only then deletes the XML. If reading or saving throws, the delete is skipped and
        /// the XML stays for another attempt on the next start.
        /// </summary>
        private void ConvertOldVersion()
        {
            string path = Path.Combine(Program.CfgPath, "bookmarks.xml");
            if (File.Exists(path))
            {
                Monitor.Enter(this);
                try
                {
                    BookmarkWrapper wrapper = (BookmarkWrapper) XmlSerialize.Load(path, typeof(BookmarkWrapper));
                    // A null wrapper or missing array keeps the current list, but the file is
                    // still saved and deleted.
                    if ((wrapper != null) && (wrapper.List != null))
                    {
                        list = new List<Bookmark>(wrapper.List);
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
                Save();
                File.Delete(path);
            }
        }

        /// <summary>
        /// Reads the layout Serialize writes: each entry is introduced by a true flag and the
        /// sequence ends at a false flag. Link, name and the type as an int come first; from
        /// version 0x65 on, each entry also carries a flag-prefixed Filegroup and Newsgroup, while
        /// older streams end the entry after the type.
        /// </summary>
        public void Deserialize(BinaryReader r, int version)
        {
            // Clears first, so reading replaces the list rather than appending to it.
            this.list.Clear();
            while (r.ReadBoolean())
            {
                Bookmark bookmark = new Bookmark {
                    Link = r.ReadString(),
                    Name = r.ReadString(),
                    TargetType = (BookmarkType) r.ReadInt32()
                };
                if (version >= 0x65)
                {
                    if (r.ReadBoolean())
                    {
                        bookmark.Filegroup = new Filegroup(r, version, null);
                    }
                    if (r.ReadBoolean())
                    {
                        bookmark.Newsgroup = new Newsgroup();
                        bookmark.Newsgroup.Deserialize(r, version);
                    }
                }
                this.list.Add(bookmark);
            }
        }

        /// <summary>
        /// Snapshot copy that callers can iterate or change without the lock, though the Bookmark
        /// objects themselves are shared.
        /// </summary>
        public List<Bookmark> GetList()
        {
            lock (this)
            {
                return new List<Bookmark>(this.list);
            }
        }

        /// <summary>
        /// Returns the bookmarks of exactly this type in list order, or an empty list when none
        /// match.
        /// </summary>
        public List<Bookmark> GetList(BookmarkType type)
        {
            List<Bookmark> result = new List<Bookmark>();
            lock (this)
            {
                foreach (Bookmark bookmark in this.list)
                {
                    if (bookmark.TargetType == type)
                    {
                        result.Add(bookmark);
                    }
                }
                return result;
            }
        }

        public List<Bookmark> GetListFiltered()
        {
            lock (this)
            {
                List<Bookmark> filtered = new List<Bookmark>(this.list);
                // With the erotic filter on, every SearchImage bookmark is dropped from the copy;
                // the Find/Remove loop repeats until Find returns null, so all of them go, not
                // only the first.
                if (AppConfig.Instance.GetFilterErotic())
                {
                    Bookmark item;
                    while ((item = filtered.Find(x => x.TargetType == BookmarkType.SearchImage)) != null)
                    {
                        filtered.Remove(item);
                    }
                }
                return filtered;
            }
        }

        private void Load()
        {
            Monitor.Enter(this);
            try
            {
                SerializeUtil.Load(this, path, false);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Removing a bookmark that is not in the list changes nothing, yet the file is still
        /// rewritten and both events still fire.
        /// </summary>
        public void RemoveBookmark(Bookmark bookmark)
        {
            lock (this)
            {
                list.Remove(bookmark);
                Save();
                if (BookmarkRemoved != null)
                {
                    BookmarkRemoved(bookmark);
                }
                if (BookmarksChanged != null)
                {
                    BookmarksChanged();
                }
            }
        }

        private void Save()
        {
            Monitor.Enter(this);
            try
            {
                SerializeUtil.Save(this, path, true);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Each bookmark is preceded by true, and the list closes with a single false, which is the
        /// stop signal Deserialize loops on. Filegroup and Newsgroup each get a presence flag
        /// before their data.
        /// </summary>
        public void Serialize(BinaryWriter w)
        {
            foreach (Bookmark bookmark in list)
            {
                w.Write(true);
                w.Write(bookmark.Link);
                w.Write(bookmark.Name);
                w.Write((int) bookmark.TargetType);
                if (bookmark.Filegroup != null)
                {
                    // A non-empty Articles list on the live Filegroup is replaced by an empty one
                    // before writing, so the Filegroup is written with no articles and the
                    // in-memory bookmark loses them too.
                    if ((bookmark.Filegroup.Articles != null) && (bookmark.Filegroup.Articles.Count > 0))
                    {
                        bookmark.Filegroup.Articles = new List<Article>();
                    }
                    w.Write(true);
                    bookmark.Filegroup.Serialize(w);
                }
                else
                {
                    w.Write(false);
                }
                if (bookmark.Newsgroup != null)
                {
                    w.Write(true);
                    bookmark.Newsgroup.Serialize(w);
                }
                else
                {
                    w.Write(false);
                }
            }
            w.Write(false);
        }

        public void SerializeClear()
        {
            list.Clear();
        }

        /// <summary>
        /// Deserialize compares the version it is given against 0x65 to decide whether the optional
        /// parts are present; this value is above that threshold.
        /// </summary>
        public int SerializeVersion()
        {
            return 0x67;
        }

        /// <summary>
        /// The argument is neither looked up nor stored: the whole list is saved as it stands, then
        /// the events fire with the argument.
        /// </summary>
        public void UpdateBookmark(Bookmark bookmark)
        {
            lock (this)
            {
                Save();
                if (BookmarkUpdated != null)
                {
                    BookmarkUpdated(bookmark);
                }
                if (BookmarksChanged != null)
                {
                    BookmarksChanged();
                }
            }
        }

        /// <summary>
        /// Shared instance; building it migrates and loads the file the first time the class is
        /// used.
        /// </summary>
        public static readonly BookmarkList Instance = new BookmarkList();

        /// <summary>
        /// Shape of the older XML file, a BookmarkList root holding the bookmark array; only
        /// ConvertOldVersion reads it.
        /// </summary>
        [XmlRoot("BookmarkList")]
        public class BookmarkWrapper
        {
            public Bookmark[] List;
        }
    }
}
