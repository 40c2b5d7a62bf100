using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using NntpApp.util;
using NntpApp;

namespace NntpApp.nntp
{

    public class NewsgroupList : IEnumerable, ISerializeObject
    {

        /// <summary>
        /// The minimum version 0 accepts files in any format, while the all-groups list rejects
        /// files written with a format version below 7.
        /// </summary>
        public static readonly NewsgroupList Subscribed = new NewsgroupList(PathSubscribed, 0);
        public static readonly NewsgroupList AllGroups = new NewsgroupList(PathAllGroups, 7);
        /// <summary>
        /// These constants are read by the static field initializers above, which run in textual
        /// order. This works only because const fields are compile-time values, not static fields
        /// that could still be null.
        /// </summary>
        private const string PathSubscribed = "subscribed.dat";
        private const string PathAllGroups = "groups.dat";

        public delegate void ListUpdateHandler();

        /// <summary>
        /// An event fired when the list changes
        /// </summary>
        public event ListUpdateHandler Updated;

        /** Backup the group file before every write */
        public bool Backup { get; set; }

        private string path;
        private DelayedTask saveDelayed;
        private List<Newsgroup> list = new List<Newsgroup>();
        private Map<string, Newsgroup> map = new Map<string, Newsgroup>();
        private List<Category> categories = new List<Category>();
        private int minVersion;
        private bool isFiltered;
        private bool isSubscribedList;

        public NewsgroupList(string path, int minVersion)
        {
            Backup = true;
            try
            {
                // The delay comes from the platform settings, so a burst of changes results in one
                // write. Save must not be called through this task before path is set, because
                // Save skips the write while path is null.
                saveDelayed = new DelayedTask(PlatformSpecific.Instance.GetDelayedSaveWait(
                        DelayedSaveFile.NewsgroupList), Save);
                this.path = path;
                // Only the subscribed list prunes groups that have no category before writing.
                // Comparing against the constant makes this depend on the exact file name passed
                // in.
                isSubscribedList = path == PathSubscribed;
                this.minVersion = minVersion;
                // A null path gives an in-memory list that never loads or saves, because Save and
                // SaveDelayed also check path.
                if (path != null)
                    SerializeUtil.Load(this, Path.Combine(Program.CfgPath, path), true);
                InitEroticFilterChangeListener();
            }
            catch (Exception e)
            {
                // Any failure in loading or wiring is only logged, so the list can come up empty
                // or partly loaded instead of failing construction.
                AppLog.Log("NewsgroupList", e);
            }
        }

        private void InitEroticFilterChangeListener()
        {
            isFiltered = AppConfig.Instance.GetFilterErotic();
            // Every instance subscribes and never unsubscribes, so each list stays referenced by
            // AppEvents for the lifetime of the process. The change event is fired only when the
            // filter flag actually flips.
            AppEvents.ConfigChanged += delegate
            {
                bool newValue = AppConfig.Instance.GetFilterErotic();
                if (newValue != isFiltered)
                {
                    isFiltered = newValue;
                    try
                    {
                        AppEvents.FireGroupCategoriesChanged();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Log(ex);
                    }
                }
            };
        }

        public List<Newsgroup> List
        {
            get
            {
                return list;
            }
            set
            {
                lock (this)
                {
                    // Duplicates must be removed before CreateMap runs. Otherwise the map would
                    // keep the last duplicate, while the list still held both.
                    list = RemoveDuplicates(value);
                    // (it shouldn't be necessary to sort the list here, but
                    // sometimes some pages return incorrectly sorted results)
                    list.Sort(new Newsgroup.SortName());
                    // The map is rebuilt from the new list so that Find and Contains match it. It
                    // is rebuilt inside the lock for the same reason.
                    CreateMap();
                    // The Updated event fires while the lock is held, so a handler that blocks on
                    // another thread using this list can deadlock.
                    SaveDelayed();
                    if (Updated != null)
                        Updated();
                }
            }
        }

        /// <summary>
        /// Returns a list of <see cref="Category"/> containing only those
        /// groups not marked as erotic (when the user has specified so in
        /// the configuration).
        /// </summary>
        public List<Category> CategoriesFiltered
        {
            get
            {
                // The filter is re-read from the configuration here rather than taken from
                // isFiltered, so the result follows the current setting.
                if (AppConfig.Instance.GetFilterErotic())
                {
                    lock (this)
                    {
                        List<Category> list = new List<Category>();
                        foreach (Category cat in categories)
                            if (!NntpUtil.ContainsMainlyEroticNewsgroups(cat))
                                list.Add(cat);
                        return list;
                    }
                }
                else
                    return CategoriesUnfiltered;
            }
        }

        /// <summary>
        /// Returns a list of <see cref="Category"/> containing all groups
        /// regardless of whether they're supposed to be displayed (depending
        /// on user configuration)
        /// </summary>
        public List<Category> CategoriesUnfiltered
        {
            get
            {
                lock (this)
                    return new List<Category>(categories);
            }
        }

        /// <summary>
        /// Returns the category with the given ID, or <c>null</c> if the
        /// category is not found.
        /// </summary>
        public Category FindCategoryByID(int categoryID)
        {
            lock (this)
            {
                foreach (Category cat in categories)
                    if (cat.ID == categoryID)
                        return cat;
                return null;
            }
        }

        public Category FindCategoryByName(string categoryName)
        {
            lock (this)
            {
                foreach (Category cat in categories)
                    if (cat.Name == categoryName)
                        return cat;
                // A miss returns the shared Category.All rather than null, unlike
                // FindCategoryByID.
                return Category.All;
            }
        }

        public Category FindCategoryByNewsgroup(string newsgroupName)
        {
            lock (this)
                foreach (Category cat in categories)
                {
                    // Find returns null when no name matches, and IsNullOrEmpty also treats a
                    // stored empty name as a miss.
                    string s = cat.Newsgroups.Find(x => x.Equals(newsgroupName));
                    if (!string.IsNullOrEmpty(s))
                        return cat;
                }
                return null;
        }

        public List<Newsgroup> GetTopNewsgroups(int count)
        {
            List<Newsgroup> topGroups;
            lock (this)
                topGroups = new List<Newsgroup>(list);
            topGroups.Sort(new Newsgroup.SortSize());
            if (AppConfig.Instance.GetFilterErotic())
                topGroups = NntpUtil.RemoveEroticNewsgroups(topGroups);
            // A count below the number of groups trims the result. For example, 500 groups with
            // count 20 keep the first 20 after the size sort.
            if (topGroups.Count > count)
                topGroups = topGroups.GetRange(0, count);
            return topGroups;
        }

        public void Init()
        {
        }

        private List<Newsgroup> RemoveDuplicates(List<Newsgroup> groups)
        {
            List<Newsgroup> groupsNew = new List<Newsgroup>();
            // The map is used as a set here. The first occurrence of each name wins, and the
            // original order is kept.
            Map<string, Object> map = new Map<string, Object>();
            Object dummyValue = new Object();
            foreach (Newsgroup group in groups)
            {
                if (map.ContainsKey(group.Name))
                    continue;
                map.Add(group.Name, dummyValue);
                groupsNew.Add(group);
            }
            return groupsNew;
        }

        public bool Contains(string groupName)
        {
            lock (this)
                return map.ContainsKey(groupName);
        }

        /// <summary>
        /// Returns the newsgroup with the given name or <c>null</c> if it is
        /// not found.
        /// </summary>
        public Newsgroup Find(string groupName)
        {
            if (groupName == null)
                return null;
            lock (this)
                return map[groupName];
        }

        public bool Contains(Newsgroup group)
        {
            return this.Contains(group.Name);
        }

        /// <summary>Returns the number of <c>Newsgroup</c>s in this list.</summary>
        public int Count
        {
            get { return list.Count; }
        }

        /////////////////////// category stuff ///////////////////////

        /// <summary>
        /// Returns a list of all the newsgroups for the given category.
        /// </summary>
        public List<Newsgroup> GetNewsgroupsForCategory(Category category)
        {
            lock (this)
            {
                List<Newsgroup> result = new List<Newsgroup>();
                foreach (string groupName in category.Newsgroups)
                {
                    // Names in a category that have no matching Newsgroup in this list are skipped
                    // silently.
                    Newsgroup group = Find(groupName);
                    if (group != null)
                        result.Add(group);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns a list of all newsgroups tagged with the given preset
        /// category.
        /// </summary>
        public List<Newsgroup> GetNewsgroupsForPresetCategory(nntp.server.PresetGroupCategory category)
        {
            lock (this)
            {
                List<Newsgroup> result = new List<Newsgroup>();
                if (category != null)
                {
                    int categoryID = category.ID;
                    foreach (Newsgroup group in this.List)
                    {
                        // Groups without category IDs never match a preset category.
                        if (group.CategoryIDs == null || group.CategoryIDs.Length < 1)
                            continue;
                        foreach (int catID in group.CategoryIDs)
                        {
                            if (catID == categoryID)
                            {
                                result.Add(group);
                                break;
                            }
                        }
                    }
                }
                return result;
            }
        }

        public List<Newsgroup> GetSubscribedGroupsAssignedToCategory()
        {
            List<Newsgroup> result = new List<Newsgroup>();
            Console.WriteLine("GetSubscribedGroupsAssignedToCategory()");
            lock (this)
            {
                Console.WriteLine("after lock");
                Set<string> categoryNewsgroups = GetNewsgroupNamesAssignedToCategories();
                Console.WriteLine("GetNewsgroupNamesAssignedToCategories() done");
                foreach (Newsgroup group in List)
                    if (categoryNewsgroups.Contains(group.Name))
                        result.Add(group);
            }
            return result;
        }

        /// <summary>
        /// Returns a <see cref="Set"/> containing the names of all groups
        /// that are assigned to at least one existing category.
        /// </summary>
        public Set<string> GetNewsgroupNamesAssignedToCategories()
        {
            lock (this)
            {
                Set<string> result = new Set<string>();
                if (categories != null)
                    foreach (Category c in categories)
                        if (c.Newsgroups != null)
                            foreach (string groupName in c.Newsgroups)
                                if (groupName != null)
                                    result.Add(groupName);
                return result;
            }
        }

        ////////////////////////// modifying category list //////////////////////////

        /// <summary>
        /// Adds the given category to the list of categories.
        /// </summary>
        public void AddCategory(Category category)
        {
            if (category == null)
                return;
            lock (this)
            {
                categories.Add(category);
                CategoriesChanged();
            }
        }

        /// <summary>
        /// Removes the given category from the list of categories.
        /// </summary>
        public void RemoveCategory(Category category)
        {
            lock (this)
            {
                categories.Remove(category);
                CategoriesChanged();
            }
        }

        /// <summary>
        /// Renames the given category to <c>newName</c>.
        /// </summary>
        public void RenameCategory(Category category, string newName)
        {
            lock (this)
            {
                if (category.Name.Equals(newName))
                    return;
                category.Name = newName;
                CategoriesChanged();
            }
        }

        ///<summary>
        /// Replaces the groups in the given category with those in the given
        /// vector. If a group isn't found, a new one is created. Fires a
        /// category change event.
        /// </summary>
        public static bool ReplaceGroupsInCategory(Category cat, List<string> list,
                [Optional] bool fireEvent)
        {
            // This locks Subscribed, the same object that its instance methods lock, so the whole
            // replace is atomic with other list changes.
            lock (Subscribed)
            {
                List<Newsgroup> newGroups = new List<Newsgroup>();
                // The category is looked up again by ID because the caller's instance may not be
                // the one held in Subscribed. This works since Equals compares IDs.
                cat = Subscribed.FindCategoryByID(cat.ID);
                if (cat == null)
                    return false;

                // determine if category has actually been changed
                bool changed = !(list.Count == cat.Newsgroups.Count);
                if (!changed)
                {
                    for (int i = 0; i < cat.Newsgroups.Count; i++)
                        if (cat.Newsgroups[i] != list[i])
                        {
                            changed = true;
                            break;
                        }
                }

                foreach (string groupName in list)
                {
                    if (Subscribed.Contains(groupName))
                        continue;
                    Newsgroup group = AllGroups.Find(groupName);
                    if (group == null)
                        group = new Newsgroup(groupName);
                    newGroups.Add(group);
                }
                
                // Missing groups are added to Subscribed even when the category itself is
                // unchanged, so that every name in the category can be resolved.
                Subscribed.Add(newGroups);

                if (!changed)
                    return changed;

                // The category now holds the caller's list instance, so later changes to that list
                // by the caller alter the category.
                cat.Newsgroups = list;

                if (changed && fireEvent)
                    Subscribed.OnCategoriesChanged();

                return changed;
            }
        }

        //////////////////////////

        /// <summary>
        /// <para>Sets the given newsgroup to the given category and fires a 
        /// category-changed event.</para>
        /// 
        /// <para>This method also adds the newsgroup to the
        /// <see cref="Subscribed"/> list if it's not yet there.</para>
        /// </summary>
        public static void AddGroupToCategory(ICollection<KeyValuePair<Category, string>> list)
        {
            AppLog.Trace("newsgroups", "AddGroupToCategory():");
            lock (Subscribed)
            {
                AppLog.Trace("newsgroups", "AddGroupToCategory(): " + list.Count + " groups to add");

                // first we add all newsgroups to the subscribed-list to 
                // have all newsgroups in the list of subscribed newsgroups
                List<Newsgroup> newGroups = new List<Newsgroup>();
                foreach (KeyValuePair<Category, string> categoryNewsgroup in list)
                {
                    string groupName = categoryNewsgroup.Value;
                    // Each name is added to Subscribed only once, even if it appears under several
                    // categories in the input.
                    if (Subscribed.Contains(groupName))
                        continue;
                    Newsgroup group = AllGroups.Find(groupName);
                    if (group == null)
                        group = new Newsgroup(groupName);
                    newGroups.Add(group);
                }
                // Groups are added before they are assigned, so that when the category event fires
                // every name in a category already exists in Subscribed.
                Subscribed.Add(newGroups);

                // now we can assign the newsgroups to a certain category
                bool categoriesHaveBeenChanged = false;
                foreach (KeyValuePair<Category, string> categoryNewsgroup in list)
                {
                    AppLog.Trace("newsgroups", "examining cat " + categoryNewsgroup.Key.Name + " ng= " + categoryNewsgroup.Value);
                    Category category = categoryNewsgroup.Key;
                    string newsgroup = categoryNewsgroup.Value;
                    // The category is used as given, not looked up by ID, so it should be the
                    // instance held by Subscribed.
                    if (category.Newsgroups.Contains(newsgroup))
                        continue;
                    categoriesHaveBeenChanged = true;
                    AppLog.Trace("newsgroups", "adding group " + newsgroup + " to category " + category.Name);
                    category.Newsgroups.Add(newsgroup);
                }
                if (categoriesHaveBeenChanged)
                    Subscribed.OnCategoriesChanged();
            }
        }

        public void OnCategoriesChanged()
        {
            this.CategoriesChanged();
        }

        /// <summary>
        /// <para>Sets the given newsgroup to the given category and fires a 
        /// category-changed event.</para>
        /// 
        /// <para>This method also adds the newsgroup to the 
        /// <see cref="Subscribed"/> list if it's not yet there.</para>
        /// </summary>
        public void AddGroupToCategory(Category category, string groupName)
        {

            List<KeyValuePair<Category, string>> list = new List<KeyValuePair<Category, string>>();
            list.Add(new KeyValuePair<Category, string>(category, groupName));
            AddGroupToCategory(list);
        }

        /// <summary>
        /// Removes the given newsgroup from the given category and saves the
        /// newsgroup list.
        /// </summary>
        public void RemoveGroupFromCategory(Category category, string groupName)
        {
            lock (this)
            {
                category.Newsgroups.Remove(groupName);
                CategoriesChanged();
            }
        }

        /// <summary>
        /// Called when the categories had been modified. Triggers database 
        /// serialization and fires an event.
        /// </summary>
        private void CategoriesChanged()
        {
            SaveDelayed();
            AppEvents.FireGroupCategoriesChanged();
        }

        private void InternalRemove(Newsgroup group)
        {
            if (group == null)
                return;
            lock (this)
            {
                // The instance stored under this name is removed, not the argument. A missing name
                // leaves the list unchanged.
                group = map[group.Name];
                if (group != null)
                {
                    map.Remove(group.Name);

                    List<Newsgroup> listNew = new List<Newsgroup>();
                    foreach (Newsgroup g in list)
                        if (!g.Name.Equals(group.Name))
                            listNew.Add(g);
                    list = listNew;
                }
                if (group != null)
                {
                    // Removing a group also removes its name from every category, so no category
                    // refers to a group that is gone.
                    foreach (Category category in this.CategoriesUnfiltered)
                        category.Newsgroups.Remove(group.Name);
                }
            }
        }

        public void Add(List<Newsgroup> groups)
        {
            lock (this)
            {
                foreach (Newsgroup g in groups)
                {
                    // Removing first makes Add replace an existing group of the same name.
                    // Otherwise map.Add could fail on the duplicate key, and the list would hold
                    // the name twice.
                    if (map.ContainsKey(g.Name))
                    {
                        map.Remove(g.Name);
                        list.RemoveAll(x => x.Name.Equals(g.Name));
                    }
                    map.Add(g.Name, g);
                    list.Add(g);
                }
                // Only the list is re-sorted. The map stays keyed by name and needs no rebuild.
                list.Sort(new Newsgroup.SortName());
                if (Updated != null)
                    Updated();

                SaveDelayed();
            }
        }

        public void Add(Newsgroup group)
        {
            List<Newsgroup> list = new List<Newsgroup>();
            list.Add(group);
            Add(list);
        }

        public void Remove(Newsgroup group)
        {
            InternalRemove(group);
            if (Updated != null)
                Updated();
            SaveDelayed();
        }

        /// <summary>
        /// Saves the newsgroup list to its file.
        /// </summary>
        public void Save()
        {
            if (path != null)
                SerializeUtil.Save(this, Path.Combine(Program.CfgPath, path), Backup);
        }

        /// <summary>
        /// Saves the newsgroup list to its file after a certain time.
        /// </summary>
        public void SaveDelayed()
        {
            if (path != null)
                saveDelayed.Run();
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        private void CreateMap()
        {
            map.Clear();
            // This iterates through GetEnumerator over list, so list must already hold the new
            // contents.
            foreach (Newsgroup g in this)
                map[g.Name] = g;
        }

        /// <see cref="SerializeUtil" />
        public void Serialize(BinaryWriter w)
        {
            lock (this)
            {
                // Saving the subscribed list mutates it: groups that are not in any category are
                // dropped from memory, not only from the file.
                if (isSubscribedList)
                    RemoveUnsubscribedNewsgroups();

                // Layout: a group count, then the groups, then each category preceded by a true
                // flag, ending with a single false.
                w.Write(list.Count);
                foreach (Newsgroup g in this)
                    g.Serialize(w);
                foreach (Category cat in this.CategoriesUnfiltered)
                {
                    w.Write(true);
                    SerializeCategory(w, cat);
                }
                w.Write(false);
            }
        }

        /// <summary>
        /// Removes all newsgroups that are not member of a category. This is
        /// a helper method that is only used before saving the newsgroup list
        /// to file.
        /// </summary>
        private void RemoveUnsubscribedNewsgroups()
        {
            lock (this)
            {
                Set<string> assignedNewsgroupNames = GetNewsgroupNamesAssignedToCategories();
                // List is the live field, but InternalRemove swaps in a new list instead of
                // changing this one, so the loop is not disturbed.
                foreach (Newsgroup group in this.List)
                    if (!assignedNewsgroupNames.Contains(group.Name))
                        InternalRemove(group);
            }
        }

        private void SerializeCategory(BinaryWriter w, Category cat)
        {
            w.Write(cat.Name);
            w.Write(cat.IconID);
            foreach (string groupName in cat.Newsgroups)
            {
                w.Write(true);
                w.Write(groupName);
            }
            w.Write(false);
        }

        public void Deserialize(BinaryReader r, int version)
        {
            // Older files are rejected. The exception propagates to SerializeUtil.Load.
            if (version < minVersion)
                throw new Exception("Version of newsgroup list too old.");

            lock (this)
            {
                int l = r.ReadInt32();
                list.Clear();
                for (int i = 0; i < l; i++)
                {
                    Newsgroup group = new Newsgroup().Deserialize(r, version);
                    list.Add(group);
                }
                CreateMap();

                categories.Clear();
                // Files older than version 2 have no category section, so the list loads with no
                // categories.
                if (version >= 2)
                    while (r.ReadBoolean())
                        categories.Add(DeserializeCategory(r, version));
            }
        }

        private Category DeserializeCategory(BinaryReader r, int version)
        {
            // The constructor assigns a new ID, so IDs are not stored in the file and differ on
            // every load.
            Category cat = new Category();
            cat.Name = r.ReadString();
            // The icon ID exists only from version 103, which is what SerializeVersion writes.
            // Older categories keep the default of 0.
            if (version >= 103)
                cat.IconID = r.ReadInt32();
            while (r.ReadBoolean())
                cat.Newsgroups.Add(r.ReadString());
            return cat;
        }

        public int SerializeVersion()
        {
            return 103;
        }

        public void SerializeClear()
        {
            lock (this)
            {
                list.Clear();
                map.Clear();
                categories.Clear();
            }
        }

        /// <summary>
        /// Represents a category for newsgroups, which has a name and contains
        /// a number of newsgroups.
        /// </summary>
        public class Category
        {

            private static Category _all;

            /// <summary>
            /// Returns the category that represents all newsgroups without
            /// a specific category assignment.
            /// </summary>
            public static Category All
            {
                get
                {
                    // This lazy initialization has no lock, so two threads could each create an
                    // All instance with a different ID.
                    if (_all == null)
                        _all = new Category(new XResource("Newsgroup Category").Get("ALL"));
                    return _all;
                }
            }

            /** Category name */
            public string Name;
            /** Unique ID for this instance */
            public int ID;
            /** ID of category icon */
            public int IconID;
            /** Vector containing newsgroup names */
            public List<string> Newsgroups = new List<string>();

            public Category(string name)
            {
                Name = name;
                InitID();
            }

            public Category()
            {
                Name = null;
                InitID();
            }

            private static Object SyncID = new Object();
            private static int IDCounter = 1;

            private void InitID()
            {
                lock (SyncID)
                {
                    // IDs are unique only within one process run, starting at 1.
                    ID = IDCounter++;
                }
            }

            public override bool Equals(Object obj)
            {
                if (obj is Category)
                    return (obj as Category).ID == ID;
                return false;
            }

            public override String ToString()
            {
                return Name;
            }

        }

    }

}
