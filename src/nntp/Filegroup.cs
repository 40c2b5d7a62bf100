using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp
{
	/// <summary>
	/// A thread of files posted together (a file group), as the server lists it. Articles holds
	/// its files once they were loaded and may be null.
	/// </summary>
	public class Filegroup
	{
		public long FilegroupID;
		/// <summary>
		/// Key of the group for download progress; server groups use the FilegroupID as text.
		/// </summary>
		public string MessageID;
		public string Title;
		public string NiceTitle;
		public string Newsgroup;
		public string User;
		public long Size;
		public int CountFiles;
		public DateTime FirstDate;
		public DateTime LastDate;
		public bool IsIndex;
		public bool IsNfo;
		/// <summary>
		/// The low 10 bits hold the container kind (1 pictures, 2 audio, 3 movie, 4 other), bit
		/// 1024 is a flag.
		/// </summary>
		public int ThreadType;
		public int NumComments;
		public int AvgRating;
		/// <summary>
		/// Server bits, see Flag; an upload's own bits (Upload.Flag) are kept beside them.
		/// </summary>
		public int Flags;
		public List<Article> Articles;
		public NntpApp.nntp.upload.Upload Upload;

		/// <summary>
		/// Bits of Flags; distinct from the bits Upload keeps in the same field.
		/// </summary>
		private class Flag
		{
			public static readonly int ContainsThumbnails = 1;
			public static readonly int Updating = 2;
			public static readonly int Deleting = 4;
			public static readonly int Renamed = 8;
			public static readonly int Upload = 16;
		}

		public Filegroup()
		{
		}

		/// <summary>
		/// Reads what Serialize wrote; a group stored without newsgroup gets groupName.
		/// </summary>
		public Filegroup(BinaryReader r, int version, string groupName)
		{
			FilegroupID = r.ReadInt64();
			MessageID = SerializeUtil.ReadStringNull(r);
			Title = SerializeUtil.ReadStringNull(r);
			NiceTitle = SerializeUtil.ReadStringNull(r);
			Newsgroup = SerializeUtil.ReadStringNull(r);
			if (Newsgroup == null)
				Newsgroup = groupName;
			User = SerializeUtil.ReadStringNull(r);
			Size = r.ReadInt64();
			CountFiles = r.ReadInt32();
			FirstDate = SerializeUtil.ReadDate(r);
			LastDate = SerializeUtil.ReadDate(r);
			IsIndex = r.ReadBoolean();
			IsNfo = r.ReadBoolean();
			ThreadType = r.ReadInt32();
			NumComments = r.ReadInt32();
			AvgRating = r.ReadInt32();
			Flags = r.ReadInt32();
			int count = r.ReadInt32();
			if (count >= 0)
			{
				Articles = new List<Article>(count);
				for (int i = 0; i < count; i++)
					Articles.Add(Article.DeserializeType(r, version));
			}
		}

		/// <summary>
		/// Articles are written with their type, a null list as -1. The upload is not stored.
		/// </summary>
		public void Serialize(BinaryWriter w)
		{
			w.Write(FilegroupID);
			SerializeUtil.WriteStringNull(w, MessageID);
			SerializeUtil.WriteStringNull(w, Title);
			SerializeUtil.WriteStringNull(w, NiceTitle);
			SerializeUtil.WriteStringNull(w, Newsgroup);
			SerializeUtil.WriteStringNull(w, User);
			w.Write(Size);
			w.Write(CountFiles);
			SerializeUtil.WriteDate(w, FirstDate);
			SerializeUtil.WriteDate(w, LastDate);
			w.Write(IsIndex);
			w.Write(IsNfo);
			w.Write(ThreadType);
			w.Write(NumComments);
			w.Write(AvgRating);
			w.Write(Flags);
			if (Articles == null)
				w.Write(-1);
			else
			{
				w.Write(Articles.Count);
				foreach (Article article in Articles)
					article.SerializeType(w);
			}
		}

		private bool GetFlag(int flag)
		{
			return (Flags & flag) != 0;
		}

		/// <summary>
		/// A group of the upload area (freezone).
		/// </summary>
		public bool FlagUpload
		{
			get { return GetFlag(Flag.Upload); }
			set
			{
				if (value)
					Flags |= Flag.Upload;
				else
					Flags &= ~Flag.Upload;
			}
		}

		/// <summary>
		/// The server is removing files of the group.
		/// </summary>
		public bool FlagDeleting
		{
			get { return GetFlag(Flag.Deleting); }
		}

		/// <summary>
		/// Files are still being added to the group.
		/// </summary>
		public bool FlagUpdating
		{
			get { return GetFlag(Flag.Updating); }
		}

		public bool FlagContainsThumbnails
		{
			get { return GetFlag(Flag.ContainsThumbnails); }
		}

		/// <summary>
		/// Whether the group has an images view: the server made thumbnails or it is a picture set.
		/// </summary>
		public bool ContainsThumbnails
		{
			get { return FlagContainsThumbnails || (ThreadType & 1023) == 1; }
		}

		/// <summary>
		/// The download wizard (download, repair, unpack) is offered for groups of files that are
		/// not a picture set.
		/// </summary>
		public bool IsDownloadWizardEnabled()
		{
			return CountFiles > 0 && (ThreadType & 1023) != 1;
		}

		// Orders used by NntpUtil.SortFilegroups: date, size and count ascending (it reverses
		// them for the default direction), the others in their display order; ties newest first.

		public class SortLastDate : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				return fg.LastDate;
			}
		}

		public class SortSize : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				return fg.Size;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return fg.LastDate;
			}
		}

		public class SortCount : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				return fg.CountFiles;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return fg.LastDate;
			}
		}

		public class SortRating : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				// best first
				return -fg.AvgRating;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return -fg.LastDate.Ticks;
			}
		}

		public class SortRenamed : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				// renamed groups first
				return fg.GetFlag(Flag.Renamed) ? 0 : 1;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return -fg.LastDate.Ticks;
			}
		}

		public class SortNFO : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				// groups with an NFO first
				return fg.IsNfo ? 0 : 1;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return -fg.LastDate.Ticks;
			}
		}

		public class SortTitle : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				return fg.NiceTitle == null ? null : fg.NiceTitle.ToLower();
			}

			public override IComparable Get2(Filegroup fg)
			{
				return -fg.LastDate.Ticks;
			}
		}

		public class SortNewsgroup : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				return fg.Newsgroup;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return -fg.LastDate.Ticks;
			}
		}

		public class SortType : DelegateComparer<Filegroup>
		{
			public override IComparable Get(Filegroup fg)
			{
				return fg.ThreadType & 1023;
			}

			public override IComparable Get2(Filegroup fg)
			{
				return -fg.LastDate.Ticks;
			}
		}
	}

	public enum FilegroupView
	{
		Files = 0
	}
}
