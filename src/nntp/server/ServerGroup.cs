/*
 * Server-side description of a newsgroup that can be converted to the client's Newsgroup model. It
 * also provides comparers for sorting lists of groups by name or by their counts.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class ServerGroup
    {
        public string Name;
        public long ID;
        public int NumFiles;
        public int NumThreads;
        public int NumArticles;
        public bool Thumbnails;
        public bool Search;
        public DateTime LastUpdated;
        public string NewsgroupType;
        public int[] PresetCategoryIDs;

        /// <summary>
        /// ID, Search and LastUpdated are not carried over. NumArticles becomes Activity and
        /// NumThreads becomes NumFileGroups.
        /// </summary>
        public Newsgroup ToNewsgroup()
        {
            Newsgroup group = new Newsgroup();
            group.Name = Name;
            group.Activity = NumArticles;
            group.NewsgroupType = NewsgroupType;
            group.NumFileGroups = NumThreads;
            group.NumFiles = NumFiles;
            group.Thumbnails = Thumbnails;
            // The array is shared by reference, so changes made through either object are seen by
            // both.
            group.CategoryIDs = PresetCategoryIDs;
            return group;
        }

        public static List<Newsgroup> ToNewsgroup(List<ServerGroup> list)
        {
            List<Newsgroup> groups = new List<Newsgroup>();
            // Keeps the input order; a null list throws when enumerated.
            foreach (ServerGroup sGroup in list) groups.Add(sGroup.ToNewsgroup());
            return groups;
        }

        public class SortName : DelegateComparer<ServerGroup>
        {
            /// <summary>
            /// Each comparer supplies its sort key through Get.
            /// </summary>
            public override IComparable Get(ServerGroup ug) { return ug.Name; }
        }

        public class SortFiles : DelegateComparer<ServerGroup>
        {
            public override IComparable Get(ServerGroup ug) { return ug.NumFiles; }
        }

        public class SortThreads : DelegateComparer<ServerGroup>
        {
            public override IComparable Get(ServerGroup ug) { return ug.NumThreads; }
        }

        public class SortArticles : DelegateComparer<ServerGroup>
        {
            public override IComparable Get(ServerGroup ug) { return ug.NumArticles; }
        }

        public class SortThumbnails : DelegateComparer<ServerGroup>
        {
            /// <summary>
            /// Thumbnails is mapped to 1 or 0 so it can be compared, and NumArticles is also
            /// supplied through Get2.
            /// </summary>
            public override IComparable Get(ServerGroup ug) { return ug.Thumbnails ? 1 : 0; }
            public override IComparable Get2(ServerGroup ug) { return ug.NumArticles; }
        }
    }
}
