/*
 * Holds one newsgroup's listing data, or a category shown in the same list through
 * CategoryNewsgroup. Equality and hashing use Name alone. Fields are stored in a versioned binary
 * layout, and nested comparers supply the sort orders for newsgroup lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class Newsgroup
	{
		public string Name;
		public long Activity;
		public int NumFiles;
		public int NumFileGroups;
		public string NewsgroupType;
		public string Language;
		public int[] CategoryIDs;
		public bool Thumbnails = true;
		
		/// <summary>
		/// Cached CalcHash(Name); -1 means not computed yet, and the cache is not reset if Name
		/// changes.
		/// </summary>
		private int NameSignature = -1;
		
		public Newsgroup()
		{
		}

		public Newsgroup(string name)
		{
			this.Name = name;
		}

		public override string ToString()
		{
			return Name;
		}
		
		public int GetNameSignature() {
			if (NameSignature == -1)
				NameSignature = StringSignature.CalcHash(Name);
			return NameSignature;
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Newsgroup))
				return false;
			return ((Newsgroup) obj).Name == Name;
		}

		/// <summary>
		/// Both properties are false for a plain Newsgroup; for a CategoryNewsgroup they split on
		/// whether Category is a server.SystemCategory.
		/// </summary>
		public bool IsSystemCategory {
			get {
				return this is CategoryNewsgroup && ((CategoryNewsgroup) this).Category is server.SystemCategory;
			}
		}

		public bool IsUserCategory {
			get {
				return this is CategoryNewsgroup && !(((CategoryNewsgroup) this).Category is server.SystemCategory);
			}
		}

		/// <summary>
		/// Casts without checking, so callers must confirm IsSystemCategory first; on other
		/// instances the cast throws InvalidCastException.
		/// </summary>
		public server.SystemCategory GetSystemCategory() {
			return (server.SystemCategory) ((CategoryNewsgroup) this).Category;
		}

		public List<string> GetUserCategoryNewsgroups() {
			return ((CategoryNewsgroup) this).Category.Newsgroups;
		}

		/// <summary>
		/// Reads fields in Serialize's order, with later fields only from the given version on;
		/// fields absent in older versions keep their current values. The third string is discarded
		/// to stay aligned with the empty placeholder Serialize writes.
		/// </summary>
		public Newsgroup Deserialize(BinaryReader r, int version)
		{
			Name = r.ReadString();
			Activity = r.ReadInt64();
			r.ReadString();
			if (version >= 3)
				NewsgroupType = r.ReadString();
			if (version >= 4)
				Language = r.ReadString();
			if (version >= 5) {
				NumFileGroups = r.ReadInt32();
				NumFiles = r.ReadInt32();
				Thumbnails = r.ReadBoolean();
			}

			if (version >= 6) {
				// A count of zero leaves CategoryIDs untouched, matching the 0 written for a null
				// array.
				int cats = r.ReadInt32();
				if (cats > 0) {
					CategoryIDs = new int[cats];
					for (int i = 0; i < cats; i++)
						CategoryIDs[i] = r.ReadInt32();
				}
			}
			return this;
		}

		/// <summary>
		/// Always writes the full newest layout, so it must be read back with version 6 or later;
		/// null NewsgroupType and Language come back as empty strings.
		/// </summary>
		public void Serialize(BinaryWriter w)
		{
			w.Write(Name);
			w.Write(Activity);
			w.Write(string.Empty);
			w.Write(NewsgroupType == null ? string.Empty : NewsgroupType);
			w.Write(Language == null ? string.Empty : Language);
			w.Write(NumFileGroups);
			w.Write(NumFiles);
			w.Write(Thumbnails);
			int cats = CategoryIDs == null ? 0 : CategoryIDs.Length;
			w.Write(cats);
			if (cats > 0) {
				foreach (int i in CategoryIDs)
					w.Write(i);
			}
		}
		
		public class SortName : IComparer<Newsgroup>
		{
			public SortName()
			{
			}

			public int Compare(Newsgroup a, Newsgroup b)
			{
				return a.Name.CompareTo(b.Name);
			}
		}

		public class SortSubscribed : IComparer<Newsgroup>
		{
			private Set<string> subscribed;
			
			public SortSubscribed(Set<string> subscribed)
			{
				this.subscribed = subscribed;
			}

			public int Compare(Newsgroup a, Newsgroup b)
			{
				bool sa = subscribed.Contains(a.Name);
				bool sb = subscribed.Contains(b.Name);
				if (sa == sb)
					return a.Name.CompareTo(b.Name);
				// Subscribed names sort before unsubscribed ones, and each group is ordered by
				// name.
				return sa ? -1 : 1;
			}
		}

		public class SortSubscribedObject : IComparer<Newsgroup>
		{
			private Set<Newsgroup> subscribed;
			
			public SortSubscribedObject(Set<Newsgroup> subscribed)
			{
				this.subscribed = subscribed;
			}

			public int Compare(Newsgroup a, Newsgroup b)
			{
				bool sa = subscribed.Contains(a);
				bool sb = subscribed.Contains(b);
				if (sa == sb)
					return a.Name.CompareTo(b.Name);
				return sa ? -1 : 1;
			}
		}
		
		public class SortActivity : IComparer<Newsgroup>
		{
			public SortActivity()
			{
			}

			public int Compare(Newsgroup a, Newsgroup b)
			{
				// Arguments are swapped so higher activity comes first; ties fall back to name.
				int i = b.Activity.CompareTo(a.Activity);
				if (i != 0)
					return i;
				
				return a.Name.CompareTo(b.Name);
			}
		}

		/// <summary>
		/// Adds nothing, so sorting by size orders by activity.
		/// </summary>
		public class SortSize : SortActivity
		{
			public SortSize()
			{
			}
		}
		
		public class SortNumFilegroups : DelegateComparer<Newsgroup>
		{
			public SortNumFilegroups()
			{
			}

			public override IComparable Get(Newsgroup ng)
			{
				// Negating the count reverses its natural order, so larger counts compare as
				// smaller.
				return -ng.NumFileGroups;
			}

			public override IComparable Get2(Newsgroup ng)
			{
				return ng.Name;
			}
		}

		public class SortNumFiles : DelegateComparer<Newsgroup>
		{
			public SortNumFiles()
			{
			}

			public override IComparable Get(Newsgroup ng)
			{
				return -ng.NumFiles;
			}

			public override IComparable Get2(Newsgroup ng)
			{
				return -ng.Activity;
			}
		}
		
		public class SortThumbnails : DelegateComparer<Newsgroup>
		{
			public SortThumbnails()
			{
			}

			public override IComparable Get(Newsgroup ng)
			{
				// Groups with thumbnails map to 1 and those without to 2, so they compare as
				// smaller.
				return ng.Thumbnails ? 1 : 2;
			}

			public override IComparable Get2(Newsgroup ng)
			{
				return ng.Name;
			}
		}
	}
	
	public class CategoryNewsgroup : Newsgroup
	{
		public NewsgroupList.Category Category;

		/// <summary>
		/// With a null category both Name and Category stay null.
		/// </summary>
		public CategoryNewsgroup(NewsgroupList.Category category)
		{
			if (category != null) {
				Name = category.Name;
				Category = category;
			}
		}
		
		public CategoryNewsgroup(NewsgroupList.Category category, string name)
		{
			Name = name;
			if (category != null) {
				Category = category;
			}
		}

	}
}
