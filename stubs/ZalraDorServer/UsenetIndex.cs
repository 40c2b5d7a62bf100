// Stand-in for the maker's RPC server: its index of the local NNTP server (files from multi-part
// yEnc subjects, filegroups from post sets, thumbnails of images, the NFO of a filegroup), and what
// clients sent it (comments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraDorStub
{
	public class IndexedPart
	{
		public int Number, Size;
		public string MessageID;
	}

	public class IndexedFile
	{
		public long ID;
		public string Group, FileName, Subject, Author;
		public DateTime Date;
		public int TotalParts;
		public SortedDictionary<int, IndexedPart> Parts = new SortedDictionary<int, IndexedPart>();
		public IndexedFilegroup Filegroup;
		public bool ContentFetched;
		public int ImageWidth, ImageHeight;
		/// <summary>
		/// The decoded image, kept only when it fits the client's thumbnail limit.
		/// </summary>
		public byte[] Thumbnail;

		public long Size
		{
			get
			{
				long size = 0;
				foreach (IndexedPart part in Parts.Values)
					size += part.Size;
				return size;
			}
		}

		public bool Complete
		{
			get { return Parts.Count == TotalParts; }
		}

		public string FirstMessageID
		{
			get
			{
				foreach (IndexedPart part in Parts.Values)
					return part.MessageID;
				return string.Empty;
			}
		}

		public bool IsImage
		{
			get { return UsenetIndex.HasExtension(FileName, "png", "jpg", "jpeg"); }
		}
	}

	public class IndexedComment
	{
		public long ID, ThreadID;
		public string Author, Text, Language;
		public int Rating, Colour, RatingImage, RatingAudio;
		public DateTime Created;
	}

	public class IndexedFilegroup
	{
		public long ID;
		public int Seq;
		public string Group, Title;
		public List<IndexedFile> Files = new List<IndexedFile>();
		public byte[] Nfo;
		public List<IndexedComment> Comments = new List<IndexedComment>();

		public long Size
		{
			get
			{
				long size = 0;
				foreach (IndexedFile file in Files)
					size += file.Size;
				return size;
			}
		}

		public DateTime LastDate
		{
			get
			{
				DateTime last = DateTime.MinValue;
				foreach (IndexedFile file in Files)
					if (file.Date > last)
						last = file.Date;
				return last;
			}
		}

		/// <summary>
		/// Kind of most files (1 pictures, 2 audio, 3 movie, 4 archive or program), plus 1024 when a
		/// PAR2 set is part of it.
		/// </summary>
		public int ThreadType
		{
			get
			{
				int[] counts = new int[5];
				bool par = false;
				foreach (IndexedFile file in Files)
				{
					if (UsenetIndex.HasExtension(file.FileName, "par2", "par"))
						par = true;
					else if (UsenetIndex.HasExtension(file.FileName, "png", "jpg", "jpeg", "gif", "bmp"))
						counts[1]++;
					else if (UsenetIndex.HasExtension(file.FileName, "mp3", "flac", "ogg", "wav", "m4a", "aac", "wma"))
						counts[2]++;
					else if (UsenetIndex.HasExtension(file.FileName, "avi", "mkv", "mp4", "mpg", "mpeg", "wmv", "mov", "m4v"))
						counts[3]++;
					else if (Regex.IsMatch(file.FileName, @"\.(rar|r\d\d|zip|7z|\d{3}|exe|iso|tar|gz|bz2)$", RegexOptions.IgnoreCase))
						counts[4]++;
				}
				int type = 0;
				for (int i = 1; i < counts.Length; i++)
					if (counts[i] > counts[type])
						type = i;
				return type | (par ? 1024 : 0);
			}
		}

		/// <summary>
		/// 0..100 from the latest rating of each author (0, 50 or 100 each), -1 when nobody rated.
		/// </summary>
		public int AvgRating
		{
			get
			{
				Dictionary<string, int> ratings = new Dictionary<string, int>();
				foreach (IndexedComment comment in Comments)
					if (comment.Rating >= 0)
						ratings[comment.Author ?? string.Empty] = comment.Rating;
				if (ratings.Count == 0)
					return -1;
				int sum = 0;
				foreach (int rating in ratings.Values)
					sum += rating;
				return sum / ratings.Count;
			}
		}
	}

	/// <summary>
	/// Indexes the configured groups with XOVER from the last article seen; cheap to repeat.
	/// </summary>
	public class UsenetIndex
	{
		/// <summary>
		/// The client reads thumbnail content with a 64000-byte limit.
		/// </summary>
		private const int MaxThumbnail = 64000;
		private const int MaxNfo = 102400;
		private const int MaxFetch = 256 * 1024;

		private static readonly Regex QuotedSubject = new Regex("^(?<pre>.*?)\"(?<name>[^\"]+)\"\\s*yEnc\\s*\\((?<part>\\d+)/(?<total>\\d+)\\)", RegexOptions.IgnoreCase);
		private static readonly Regex PlainSubject = new Regex("^(?<pre>.*?)(?<name>[^\\s\"]+\\.\\w+)\\s+yEnc\\s*\\((?<part>\\d+)/(?<total>\\d+)\\)", RegexOptions.IgnoreCase);

		private ServerSettings settings;
		private object sync = new object();
		private DateTime lastRefresh = DateTime.MinValue;
		private Dictionary<string, long> lastArticle = new Dictionary<string, long>();
		private int nextSeq;
		private long nextCommentID = 1;

		public Dictionary<long, IndexedFile> Files = new Dictionary<long, IndexedFile>();
		public Dictionary<long, IndexedFilegroup> Filegroups = new Dictionary<long, IndexedFilegroup>();

		public UsenetIndex(ServerSettings settings)
		{
			this.settings = settings;
		}

		public object Sync
		{
			get { return sync; }
		}

		/// <summary>
		/// Re-indexes when the last run is older than the refresh interval. An NNTP failure is
		/// logged and the index stays as it was.
		/// </summary>
		public void RefreshIfStale()
		{
			lock (sync)
			{
				if (DateTime.UtcNow - lastRefresh < TimeSpan.FromSeconds(settings.RefreshSeconds))
					return;
				lastRefresh = DateTime.UtcNow;
				try
				{
					Refresh();
				}
				catch (Exception ex)
				{
					Console.WriteLine("index: " + ex.Message);
				}
			}
		}

		private void Refresh()
		{
			List<IndexedFile> touched = new List<IndexedFile>();
			using (NntpReader nntp = new NntpReader(settings))
			{
				foreach (string group in settings.Groups.Keys)
				{
					long first;
					long last = nntp.Group(group, out first);
					if (last < 0)
						continue;
					long seen;
					lastArticle.TryGetValue(group, out seen);
					long from = Math.Max(first, seen + 1);
					if (from <= last)
					{
						foreach (OverviewEntry entry in nntp.Xover(from, last))
						{
							IndexedFile file = Add(group, entry);
							if (file != null && !touched.Contains(file))
								touched.Add(file);
						}
					}
					lastArticle[group] = Math.Max(seen, last);
				}

				foreach (IndexedFile file in touched)
					FetchContent(nntp, file);
			}
			if (touched.Count > 0)
				Console.WriteLine("index: " + touched.Count + " files updated, " + Files.Count + " files in " + Filegroups.Count + " filegroups");
		}

		private IndexedFile Add(string group, OverviewEntry entry)
		{
			Match m = QuotedSubject.Match(entry.Subject);
			if (!m.Success)
				m = PlainSubject.Match(entry.Subject);
			if (!m.Success)
				return null;

			string name = m.Groups["name"].Value;
			int part = int.Parse(m.Groups["part"].Value);
			int total = Math.Max(1, int.Parse(m.Groups["total"].Value));
			long fileID = MakeID("f|" + group + "|" + entry.From + "|" + name.ToLowerInvariant());
			DateTime date = ParseDate(entry.Date);

			IndexedFile file;
			if (!Files.TryGetValue(fileID, out file))
			{
				file = new IndexedFile();
				file.ID = fileID;
				file.Group = group;
				file.FileName = name;
				file.Author = entry.From;
				file.TotalParts = total;
				file.Date = date;
				Files[fileID] = file;

				// A post set: files of one poster in one group with the same subject prefix, or
				// without a prefix the same base name.
				string title = Regex.Replace(m.Groups["pre"].Value, @"[\[\(]\d+/\d+[\]\)]", " ");
				title = title.Trim(' ', '\t', '-', '"');
				if (title.Length == 0)
					title = BaseName(name);
				long filegroupID = MakeID("g|" + group + "|" + entry.From + "|" + title.ToLowerInvariant());
				IndexedFilegroup filegroup;
				if (!Filegroups.TryGetValue(filegroupID, out filegroup))
				{
					filegroup = new IndexedFilegroup();
					filegroup.ID = filegroupID;
					filegroup.Seq = ++nextSeq;
					filegroup.Group = group;
					filegroup.Title = title;
					Filegroups[filegroupID] = filegroup;
				}
				filegroup.Files.Add(file);
				file.Filegroup = filegroup;
			}

			IndexedPart indexedPart = new IndexedPart();
			indexedPart.Number = part;
			indexedPart.Size = entry.Bytes;
			indexedPart.MessageID = entry.MessageID;
			file.Parts[part] = indexedPart;
			if (part == 1 || file.Subject == null)
				file.Subject = entry.Subject;
			if (date < file.Date)
				file.Date = date;
			return file;
		}

		/// <summary>
		/// Fetches complete images (size and thumbnail) and NFO files once.
		/// </summary>
		private void FetchContent(NntpReader nntp, IndexedFile file)
		{
			bool nfo = HasExtension(file.FileName, "nfo");
			if (file.ContentFetched || !file.Complete || !(nfo || file.IsImage) || (nfo && file.Size > MaxFetch))
				return;
			file.ContentFetched = true;
			try
			{
				List<byte> data = new List<byte>();
				foreach (IndexedPart part in file.Parts.Values)
				{
					// A large image is read only as far as its header.
					if (data.Count > 0 && file.Size > MaxFetch)
						break;
					data.AddRange(nntp.BodyYEnc(part.MessageID));
				}
				byte[] content = data.ToArray();

				if (nfo)
				{
					if (content.Length <= MaxNfo)
						file.Filegroup.Nfo = content;
					return;
				}

				if (ImageSize(content, out file.ImageWidth, out file.ImageHeight) && file.Size <= MaxFetch
					&& content.Length <= MaxThumbnail)
					file.Thumbnail = content;
			}
			catch (Exception ex)
			{
				Console.WriteLine("index: " + file.FileName + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Width and height from a PNG IHDR or a JPEG SOF marker.
		/// </summary>
		public static bool ImageSize(byte[] data, out int width, out int height)
		{
			width = height = 0;
			if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
			{
				width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
				height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
				return true;
			}
			if (data.Length >= 4 && data[0] == 0xff && data[1] == 0xd8)
			{
				int i = 2;
				while (i + 9 < data.Length && data[i] == 0xff)
				{
					int marker = data[i + 1];
					int length = (data[i + 2] << 8) | data[i + 3];
					if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
					{
						height = (data[i + 5] << 8) | data[i + 6];
						width = (data[i + 7] << 8) | data[i + 8];
						return true;
					}
					i += 2 + length;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks each part of the files with STAT and drops the parts the server no longer has.
		/// </summary>
		public void CheckFilesExist(List<long> fileIDs)
		{
			lock (sync)
			{
				using (NntpReader nntp = new NntpReader(settings))
				{
					foreach (long fileID in fileIDs)
					{
						IndexedFile file;
						if (!Files.TryGetValue(fileID, out file))
							continue;
						foreach (IndexedPart part in new List<IndexedPart>(file.Parts.Values))
							if (!nntp.Stat(part.MessageID))
								file.Parts.Remove(part.Number);
					}
				}
			}
		}

		public IndexedComment AddComment(IndexedFilegroup filegroup)
		{
			IndexedComment comment = new IndexedComment();
			comment.ID = nextCommentID++;
			comment.ThreadID = filegroup.ID;
			comment.Created = DateTime.Now;
			filegroup.Comments.Add(comment);
			return comment;
		}

		/// <summary>
		/// The base name shared by a set: "x.part01.rar", "x.vol00+01.par2", "x.r00", "x.nfo" all
		/// give "x".
		/// </summary>
		public static string BaseName(string name)
		{
			name = Regex.Replace(name, @"\.vol\d+[+-]\d+\.par2$", "", RegexOptions.IgnoreCase);
			name = Regex.Replace(name, @"\.part\d+\.rar$", "", RegexOptions.IgnoreCase);
			name = Regex.Replace(name, @"\.(r\d\d|\d{3})$", "", RegexOptions.IgnoreCase);
			int dot = name.LastIndexOf('.');
			return dot > 0 ? name.Substring(0, dot) : name;
		}

		public static bool HasExtension(string name, params string[] extensions)
		{
			foreach (string ext in extensions)
				if (name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}

		/// <summary>
		/// A stable positive ID from a key, the same after a restart of the stand-in.
		/// </summary>
		public static long MakeID(string key)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
				return (BitConverter.ToInt64(hash, 0) & 0xFFFFFFFFFFFFL) + 1;
			}
		}

		/// <summary>
		/// An RFC 822 date as local time; the time of indexing when it cannot be read.
		/// </summary>
		public static DateTime ParseDate(string text)
		{
			text = Regex.Replace(text, @"\(.*\)", "").Trim();
			text = Regex.Replace(text, @"^\w+,\s*", "");
			text = Regex.Replace(text, @"([+-]\d\d)(\d\d)$", "$1:$2");
			text = Regex.Replace(text, @"\s(GMT|UT|UTC|Z)$", " +00:00");
			DateTimeOffset date;
			string[] formats = { "d MMM yyyy H:mm:ss zzz", "d MMM yyyy H:mm zzz" };
			if (DateTimeOffset.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
				return date.LocalDateTime;
			return DateTime.Now;
		}
	}
}
