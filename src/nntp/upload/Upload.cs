/*
 * Holds one upload record with its queue state, reason code, links and rating data, and turns it
 * into Filegroup objects for display. State and StateParam together pick a localized status text
 * from the shared "Upload" resource set, and the state sort compares that text. Flags packs
 * boolean options as bits, which the flag properties read and write. The static Sort picks one
 * comparer from a key string and then reverses the list when ascending order is wanted. Equality
 * and hashing rest on ID alone, and Clone and Replace copy every field between instances.
 */
using System;
using System.Collections.Generic;

using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.upload
{
	public class Upload
    {
        /// <summary>
        /// State values stored in State; StateRejected and StateError are the two whose StateParam
        /// selects a detailed reason text.
        /// </summary>
        public const string StateNew = "NEW";
        public const string StateQueue = "QUEUE";
        public const string StatePrepare = "PREPARE";
        public const string StateUploading = "UPLOAD";
        public const string StateOnline = "ONLINE";
        public const string StateRejected = "REJECTED";
        public const string StateError = "ERROR";
        public const string StateRSS = "RSS";

        /// <summary>
        /// Reason codes kept in StateParam when State is StateRejected; GetRejectCodes lists these
        /// same three values.
        /// </summary>
        public const string RejectedDuplicate = "1";
        public const string RejectedTooOld = "2";
        public const string RejectedInvalidLink = "3";

        /// <summary>
        /// Reason codes kept in StateParam when State is StateError; they reuse the reject digits,
        /// so only State tells the two kinds apart.
        /// </summary>
        public const string ErrorQueryFailed = "1";
        public const string ErrorNoLinks = "2";
        public const string ErrorDownloadFailed = "3";
		
		public long ID;
        public string Title;
        public string[] Links;
        public string Comment;
        public bool AddSignature = true;
        public string Newsgroup;
        public long CategoryID;
        public bool IsComment;
        public string State;
        public string StateParam;
        public DateTime Uploaded;
        public DateTime Created;

        public long FilegroupID;
        public long FileSize;
        public string Author;
        public bool MyUpload;
        public int NumComments;
        public int AvgRating;
        /// <summary>
        /// Bit set read and written through the Flag properties below; ToFilegroup passes it on
        /// unchanged.
        /// </summary>
        public int Flags;
        public int Type;

        #region Flags
        /// <summary>
        /// Bit masks for Flags, each a single distinct bit, so the options can be combined.
        /// </summary>
        private class Flag
        {
            public static readonly int AutoUpload = 128;
            public static readonly int RSSUpload = 2048;
            public static readonly int ErrorUpload = 4096;
            public static readonly int UploadRetry = 8192;
        }

        public bool FlagAutoUpload
        {
            get { return GetFlag(Flag.AutoUpload); }
            set { SetFlag(Flag.AutoUpload, value); }
        }

        public bool FlagUploadFromRss
        {
            get { return GetFlag(Flag.RSSUpload); }
            set { SetFlag(Flag.RSSUpload, value); }
        }

        public bool FlagUploadError
        {
            get { return GetFlag(Flag.ErrorUpload); }
            set { SetFlag(Flag.ErrorUpload, value); }
        }

        public bool FlagUploadRetry
        {
            get { return GetFlag(Flag.UploadRetry); }
            set { SetFlag(Flag.UploadRetry, value); }
        }
        #endregion

        /// <summary>
        /// Display name of the category; a null lookup result becomes an empty string, so
        /// SortCategory can compare without a null check.
        /// </summary>
        public string Category
        {
            get { string name = PresetGroupCategory.GetNameByID((int) CategoryID, false); return name == null ? string.Empty : name; }
        }

        public string StateLocalized
        {
            get { return GetLocalizedState(State, StateParam); }
        }

        /// <summary>
        /// For a rejected or errored upload with a reason code, looks up the key made of state, a
        /// dot and the code, e.g. REJECTED.2. If that key is found, its text is inserted into the
        /// state's "_Info" format string. Otherwise, including when the reason key is missing, the
        /// plain state text is returned, or an empty string when that key is absent too.
        /// </summary>
        public static string GetLocalizedState(string state, string stateParam)
        {
            if (state == StateRejected || state == StateError)
                if (StringUtil.IsNotEmpty(stateParam))
                {
                    string paramTranslation = resources.Get(state + "." + stateParam, null);
                    if (paramTranslation != null)
                        return resources.GetStringFormat(state + "_Info", paramTranslation);
                }
            return resources.Get(state, string.Empty);
        }

        /// <summary>
        /// Resource set used by every localization lookup in this class.
        /// </summary>
        static readonly NntpApp.util.XResource resources = new NntpApp.util.XResource("Upload");
        /// <summary>
        /// Returns the empty string, meaning no reason, followed by "1" to "3" in that order; the
        /// loop bound matches the three Rejected constants.
        /// </summary>
        public static List<string> GetRejectCodes()
        {
            List<string> result = new List<string>();
            result.Add(string.Empty);
            for (int i = 1; i <= 3; i++)
                result.Add(i.ToString());
            return result;
        }
        /// <summary>
        /// An empty code maps to the general rejected text, and any other code maps to its
        /// REJECTED.code entry, or to an empty string when that key is absent.
        /// </summary>
        public static string GetRejectTranslation(string code)
        {
            if (StringUtil.IsEmpty(code))
                return resources[StateRejected];
            return resources.Get("REJECTED." + code, string.Empty);
        }
		/// <summary>
		/// Converts a Upload to a Filegroup.
		/// </summary>
		public Filegroup ToFilegroup()
		{
			// First and last date both take Uploaded, so the filegroup spans a single moment; the
			// filegroup keeps a reference back to this upload and is marked as an upload.
			Filegroup fg = new Filegroup();
			fg.Title = Title;
			fg.NiceTitle = Title;
			fg.FilegroupID = FilegroupID;
			// The message ID is the filegroup ID written as text.
			fg.MessageID = FilegroupID.ToString();
			fg.AvgRating = AvgRating;
			fg.NumComments = NumComments;
			fg.IsNfo = IsComment;
			fg.Flags = Flags;
			fg.ThreadType = Type;
			fg.Newsgroup = Newsgroup;
			fg.FirstDate = Uploaded;
			fg.LastDate = Uploaded;
			fg.Size = FileSize;
			fg.User = Author;
			fg.Upload = this;
			fg.FlagUpload = true;
			return fg;
		}

		/// <summary>
		/// Converts a list of Uploads to a list of Filegroups.
		/// </summary>
		public static List<Filegroup> ToFilegroupList(List<Upload> uploads)
		{
			// A null input gives null and an empty list gives an empty list; the input order is
			// kept.
			if (uploads == null) return null;
			List<Filegroup> list = new List<Filegroup>();
			foreach(Upload ul in uploads)
			{
				list.Add(ul.ToFilegroup());
			}
			return list;
		}

        /// <summary>
        /// Newest Created first; negating CompareTo turns ascending into descending order.
        /// </summary>
        public static void SortCreated(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b) { return -a.Created.CompareTo(b.Created); });
        }

        public static void SortUploaded(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b) { return -a.Uploaded.CompareTo(b.Uploaded); });
        }

        /// <summary>
        /// Authors in ascending order, with ties broken by newest Created first; Sort reverses all
        /// of this when sortDown is false.
        /// </summary>
        public static void SortAuthor(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                int result = a.Author.CompareTo(b.Author);
                if (result == 0)
                    result = -a.Created.CompareTo(b.Created);
                return result;
            });
        }

        public static void SortTitle(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                int result = a.Title.CompareTo(b.Title);
                if (result == 0)
                    result = -a.Created.CompareTo(b.Created);
                return result;
            });
        }

        /// <summary>
        /// Uploads without a link come first, and the rest are ordered by their first link; two
        /// uploads without links compare equal.
        /// </summary>
        public static void SortLink(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                bool hasLinkA = a.Links != null && a.Links.Length >= 1;
                bool hasLinkB = b.Links != null && b.Links.Length >= 1;
                if (!hasLinkA)
                    return hasLinkB ? -1 : 0;
                if (!hasLinkB)
                    return 1;
                return a.Links[0].CompareTo(b.Links[0]);
            });
        }

        public static void SortCategory(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                int result = a.Category.CompareTo(b.Category);
                if (result == 0)
                    result = -a.Created.CompareTo(b.Created);
                return result;
            });
        }

        /// <summary>
        /// Compares the localized text, so the order follows the display language rather than the
        /// raw state codes.
        /// </summary>
        public static void SortState(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                int result = a.StateLocalized.CompareTo(b.StateLocalized);
                if (result == 0)
                    result = -a.Created.CompareTo(b.Created);
                return result;
            });
        }
        public static void SortNewsgroup(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                int result = a.Newsgroup.CompareTo(b.Newsgroup);
                if (result == 0)
                    result = -a.Created.CompareTo(b.Created);
                return result;
            });
        }

        /// <summary>
        /// Uploads with IsComment set come first; within each group, newest Created comes first.
        /// </summary>
        public static void SortNFO(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                if (a.IsComment != b.IsComment)
                    return a.IsComment ? -1 : 1;
                return -a.Created.CompareTo(b.Created);
            });
        }

        /// <summary>
        /// Largest FileSize first, with ties broken by newest Created.
        /// </summary>
        public static void SortSize(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                int result = -a.FileSize.CompareTo(b.FileSize);
                if (result == 0)
                    result = -a.Created.CompareTo(b.Created);
                return result;
            });
        }

        /// <summary>
        /// Highest GetSortRatingParam first, with ties broken by newest Uploaded rather than
        /// Created.
        /// </summary>
        public static void SortRating(List<Upload> list)
        {
            list.Sort(delegate(Upload a, Upload b)
            {
                // The negated difference gives descending order; e.g. params 52003 and 1005 give
                // -50998, so the first upload sorts ahead.
                int result = -(a.GetSortRatingParam() - b.GetSortRatingParam());
                if (result == 0)
                    result = -a.Uploaded.CompareTo(b.Uploaded);
                return result;
            });
        }

        /// <summary>
        /// Maps rating and comment count to one key in three bands. A rating of 45 or more gives
        /// 2000 + rating*1000 + comments, a negative rating gives 1000 + comments, and 0 to 44
        /// gives just the comment count. Example: rating 50 with 3 comments gives 52003, rating -1
        /// with 5 comments gives 1005, and rating 30 with 5 comments gives 5.
        /// </summary>
        public int GetSortRatingParam()
        {
            if (AvgRating < 0)
                return 1000 + NumComments;
            if (AvgRating < 45)
                return NumComments;
            return 2000 + AvgRating * 1000 + NumComments;
        }

        /// <summary>
        /// Each branch produces its comparer's own order, mostly newest, largest or alphabetical
        /// first, and sortDown false then reverses it. An unknown key leaves the order alone, but
        /// the list is still reversed when sortDown is false.
        /// </summary>
        public static void Sort(List<Upload> list, string sort, bool sortDown)
        {
            if (sort == "date")
                SortCreated(list);
            else if (sort == "date_upload")
                SortUploaded(list);
            else if (sort == "author")
                SortAuthor(list);
            else if (sort == "title")
                SortTitle(list);
            else if (sort == "link")
                SortLink(list);
            else if (sort == "category")
                SortCategory(list);
            else if (sort == "newsgroup")
                SortNewsgroup(list);
            else if (sort == "state")
                SortState(list);
            else if (sort == "nfo")
                SortNFO(list);
            else if (sort == "size")
                SortSize(list);
            else if (sort == "rating")
                SortRating(list);
            if (!sortDown)
                list.Reverse();
        }

        /// <summary>
        /// Two uploads are equal when their IDs match, whatever their other fields hold;
        /// GetHashCode uses the same ID, cast to int, so equal uploads hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            Upload other = obj as Upload;
            return other != null && other.ID == this.ID;
        }

        public override int GetHashCode()
        {
            return (int)ID;
        }

        /// <summary>
        /// Sets or clears the given mask bits; e.g. from Flags 0, setting AutoUpload gives 128,
        /// then setting RSSUpload gives 2176, and clearing AutoUpload leaves 2048.
        /// </summary>
        private void SetFlag(int flag, bool value)
        {
            if (value)
                Flags |= flag;
            else
                Flags &= ~flag;
        }

        /// <summary>
        /// True when any bit of the mask is set in Flags.
        /// </summary>
        private bool GetFlag(int flag)
        {
            return (Flags & flag) != 0;
        }

        public bool IsRSS
        {
            get { return State != null && State == StateRSS; }
        }

        /// <summary>
        /// Links must be non-null here because its Length is read; the clone gets a new array
        /// holding the same strings, so replacing its entries leaves this upload's array untouched.
        /// </summary>
        public Upload Clone()
        {
            Upload ul = new Upload();
            ul.ID = ID;
            ul.Title = Title;
            ul.Links = new string[Links.Length];
            for (int i=0; i<Links.Length; i++)
                ul.Links[i] = Links[i];
            ul.Comment = Comment;
            ul.Newsgroup = Newsgroup;
            ul.CategoryID = CategoryID;
            ul.IsComment = IsComment;
            ul.State = State;
            ul.StateParam = StateParam;
            ul.Uploaded = Uploaded;
            ul.Created = Created;
            ul.FilegroupID = FilegroupID;
            ul.FileSize = FileSize;
            ul.Author = Author;
            ul.MyUpload = MyUpload;
            ul.NumComments = NumComments;
            ul.AvgRating = AvgRating;
            ul.Flags = Flags;
            ul.Type = Type;
            ul.AddSignature = AddSignature;
            return ul;
        }

        /// <summary>
        /// Overwrites every field in place, so existing references to this object see the new data;
        /// unlike Clone, Links is assigned by reference, so both uploads then share one array.
        /// </summary>
        public void Replace(Upload upload)
        {
            ID = upload.ID;
            Title = upload.Title;
            Links = upload.Links;
            Comment = upload.Comment;
            Newsgroup = upload.Newsgroup;
            CategoryID = upload.CategoryID;
            IsComment = upload.IsComment;
            State = upload.State;
            StateParam = upload.StateParam;
            Uploaded = upload.Uploaded;
            Created = upload.Created;
            FilegroupID = upload.FilegroupID;
            FileSize = upload.FileSize;
            Author = upload.Author;
            MyUpload = upload.MyUpload;
            NumComments = upload.NumComments;
            AvgRating = upload.AvgRating;
            Flags = upload.Flags;
            Type = upload.Type;
            AddSignature = upload.AddSignature;
        }
	}
}
