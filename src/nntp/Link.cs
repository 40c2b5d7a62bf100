/*
 * Represents an in-app link of one target kind and turns it into a URL, using the scheme supplied
 * by LinkFactory; parsing is done by LinkFactory.ParseLink. Lists of ids are packed compactly. The
 * ids are sorted, then each is written as a gap from the previous one: gaps under 10 as a single
 * digit, and others as base-32 letters ending in '.'. Runs of equal digits are then run-length
 * coded. DecodeNumList reverses both steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NntpApp.nntp;
using NntpApp.search;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class Link
	{
		public enum TargetEnum
		{
			Thread,
			File,
			SearchFile,
			SearchThread,
			SearchImage,
			SearchArticle,
			SearchCategory,
			Newsgroup,
			View,
			ConfigAccount,
		}

		/// <summary>
		/// These are the base-32 digits, with 'a' for 0 and 'F' for 31; a letter's index also
		/// serves as the repeat count in the run-length step.
		/// </summary>
		private const string EncodeChars = "abcdefghijklmnopqrstuvwxyzABCDEF";

		public SearchQuery SearchQuery;
		public string Newsgroup, Title, View;
		public string User, Password;
		public Map<string, string> ViewParams;

		public Link.TargetEnum target;
		public long[] ids;
		public bool StartDownload;
		public bool Thumbnails;

		public Link(Link.TargetEnum target, SearchQuery query)
			: this(target)
		{
			SearchQuery = query;
		}

		public Link(Link.TargetEnum target)
		{
			this.target = target;
		}

		/// <summary>
		/// Read when Link's static fields are initialized, so LinkFactory.Instance has to be set by
		/// then.
		/// </summary>
		public static string urlscheme = LinkFactory.Instance.URLScheme + ":?";

		public long[] IDs
		{
			get { return ids; }
		}

		/// <summary>
		/// Returns -1 when the id array is empty.
		/// </summary>
		public long ID
		{
			get { return ids.Length <= 0 ? -1 : ids[0]; }
		}

		public bool IsThreadLink
		{
			get { return target == TargetEnum.Thread; }
		}

		public bool IsFileLink
		{
			get { return target == TargetEnum.File; }
		}

		public bool IsSearchThread
		{
			get { return target == TargetEnum.SearchThread; }
		}

		public bool IsSearchFile
		{
			get { return target == TargetEnum.SearchFile; }
		}

		public bool IsSearchImage
		{
			get { return target == TargetEnum.SearchImage; }
		}

		public bool IsSearchArticle
		{
			get { return target == TargetEnum.SearchArticle; }
		}

		/// <summary>
		/// SearchCategory is not counted as a search here.
		/// </summary>
		public bool IsSearch
		{
			get { return target == TargetEnum.SearchFile || target == TargetEnum.SearchThread || target == TargetEnum.SearchImage || target == TargetEnum.SearchArticle; }
		}

		public bool IsNewsgroup
		{
			get { return target == TargetEnum.Newsgroup; }
		}

		public bool IsView
		{
			get { return target == TargetEnum.View; }
		}

		public bool IsConfigAccount
		{
			get { return target == TargetEnum.ConfigAccount; }
		}

		public virtual void OpenView() { }

		/// <summary>
		/// Any exception thrown during parsing counts as an invalid link rather than reaching the
		/// caller.
		/// </summary>
		public static bool IsValidLink(string link)
		{
			if (link == null)
				return false;

			try
			{
				Link res = LinkFactory.Instance.ParseLink(link);
				return res != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public override string ToString()
		{
			if (IsThreadLink)
			{
				// A thread link can only be written for a single id; with several ids the result
				// is null.
				if (ids.Length > 1)
					return null;

				// The thumbnail form carries the newsgroup and title and never appends "&dl".
				if (Thumbnails)
				{
					return urlscheme + "t=" + EncodeNumList(ids) + "&img&ng=" + URLEncoding.Encode(Newsgroup) + "&title=" + URLEncoding.Encode(Title);
				}

				string ret = urlscheme + "t=" + EncodeNumList(ids);
				if (StartDownload) ret += "&dl";

				return ret;
			}

			if (IsFileLink)
			{
				// A file link needs at least one id, or the result is null.
				if (ids.Length == 0) return null;

				string ret = urlscheme + "f=" + EncodeNumList(ids);
				if (StartDownload) ret += "&dl";
				return ret;
			}

			if (IsSearchThread)
				return urlscheme + "q=" + URLEncoding.Encode(SearchQuery.SearchText) + "&qt=t";
			if (IsSearchFile)
				return urlscheme + "q=" + URLEncoding.Encode(SearchQuery.SearchText) + "&qt=f";
			if (IsSearchImage)
				return urlscheme + "q=" + URLEncoding.Encode(SearchQuery.SearchText) + "&qt=i";
			if (IsNewsgroup)
				return urlscheme + "n=" + URLEncoding.Encode(Newsgroup);
			if (IsView)
				return urlscheme + "v=" + URLEncoding.Encode(View);
			if (IsConfigAccount)
				return urlscheme + "user=" + URLEncoding.Encode(User) + "&password=" + URLEncoding.Encode(Password);

			// SearchArticle, SearchCategory and any other target have no URL form.
			return null;
		}

		/// <summary>
		/// Turns a packed string back into ids. Letters collect into a pending number that a '.'
		/// adds to the running total, while a digit adds its value directly. For example, "f.2bb."
		/// gives 5, then 5+2=7, then 7+33=40, since "bb" is 1*32+1.
		/// </summary>
		internal static long[] DecodeNumList(string str)
		{
			List<long> result = new List<long>();
			str = DecodeRLE(str);

			var numBuilder = new StringBuilder();
			long cur = 0;

			foreach (char c in str)
			{
				// Letters are held until a '.' or the end of the string closes the number.
				if (EncodeChars.IndexOf(c) != -1)
					numBuilder.Append(c);
				else if (c == '.')
				{
					if (numBuilder.Length > 0)
					{
						cur += DecodeNum(numBuilder.ToString());
						result.Add(cur);
						numBuilder.Length = 0;
					}
				}
				else if (c == ':')
				{
					// A ':' resets both the running total and any pending letters.
					cur = 0;
					numBuilder.Length = 0;
				}
				else if (c >= '0' && c <= '9')
				{
					// Each digit is a complete gap of 0 to 9 and adds one id.
					cur += c - '0';
					result.Add(cur);
					numBuilder.Length = 0;
				}
				else
					break;
			}

			// Trailing letters without a closing '.' still count as the last gap.
			if (numBuilder.Length > 0)
			{
				cur += DecodeNum(numBuilder.ToString());
				result.Add(cur);
			}

			return result.ToArray();
		}

		/// <summary>
		/// Returns null for a null or empty array. For example, {40, 5, 7} is sorted to 5, 7, 40
		/// and encoded as "f." + "2" + "bb.", which gives "f.2bb.".
		/// </summary>
		private static string EncodeNumList(long[] ids)
		{
			if (ids == null || ids.Length == 0)
				return null;

			List<long> idsCopy = new List<long>(ids);
			// The sort works on a copy, so the caller's array keeps its order; sorting makes every
			// gap zero or positive.
			idsCopy.Sort();

			var result = new StringBuilder();

			long num = idsCopy[0];
			result.Append(EncodeNum(num));
			result.Append(".");

			for (int i = 1; i < idsCopy.Count; i++)
			{
				long nextNum = idsCopy[i];
				long diff = nextNum - num;

				// Duplicate ids produce a zero gap and are dropped, so decoding gives each
				// distinct id once.
				if (diff == 0)
					continue;

				// Gaps 1 to 9 fit in one digit with no terminator, so a letter never directly
				// precedes a digit; the run-length step relies on this.
				if (diff < 10)
					result.Append(diff);
				else
				{
					result.Append(EncodeNum(nextNum - num));
					result.Append(".");
				}
				num = nextNum;
			}

			return EncodeRLE(result.ToString());
		}

		/// <summary>
		/// Zero and negative numbers both encode as "a"; 33 gives 'b' for 33%32=1 and then 'b' for
		/// 1, which reads "bb".
		/// </summary>
		private static string EncodeNum(long num)
		{
			if (num <= 0)
				return EncodeChars[0].ToString();

			var builder = new StringBuilder();
			// Digits come out least significant first, so the result is reversed.
			for (; num > 0; num = num / 32)
				builder.Append(EncodeChars[(int)(num % 32)]);
			return Reverse(builder.ToString());
		}

		private static long DecodeNum(string str)
		{
			long result = 0;

			foreach (char c in str)
			{
				int num = EncodeChars.IndexOf(c);
				if (num == -1)
					continue;
				result = (result * 32) + num;
			}

			return result;
		}

		private static string Reverse(string str)
		{
			var builder = new StringBuilder();
			for (int i = str.Length - 1; i >= 0; i--)
				builder.Append(str[i]);
			return builder.ToString();
		}

		/// <summary>
		/// Replaces a run of the same digit with a count letter followed by the digit; "b.111"
		/// becomes "b.d1", because 'd' has index 3.
		/// </summary>
		private static string EncodeRLE(string str)
		{
			var builder = new StringBuilder();
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				if (c >= '1' && c <= '9')
				{
					int count = GetCharCount(str, i);
					if (count == 1)
						builder.Append(c);
					else
					{
						// A count of 2 to 31 is always a valid index into EncodeChars.
						builder.Append(EncodeChars[count]);
						builder.Append(c);
						i += count - 1;
					}
				}
				else
					builder.Append(c);
			}
			return builder.ToString();
		}

		private static int GetCharCount(string str, int idx)
		{
			char chr = str[idx];
			int count = 1;

			for (int i = idx + 1; i < str.Length; i++)
			{
				if (str[i] != chr)
					break;

				count++;
				// Runs are capped at 31, the highest letter index; a longer run continues as a new
				// run.
				if (count >= 31)
					break;
			}

			return count;
		}

		private static string DecodeRLE(string str)
		{
			var builder = new StringBuilder();
			int lastLength = -1;
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				// A digit right after a letter is a repeat: the letter is removed and the digit is
				// written that many times, so "b.d1" gives back "b.111". Resetting lastLength
				// keeps the next digit literal.
				if (c >= '1' && c <= '9' && lastLength != -1)
				{
					builder.Length--;
					for (int j = 0; j < lastLength; j++)
						builder.Append(c);
					lastLength = -1;
				}
				else
				{
					builder.Append(c);
					lastLength = EncodeChars.IndexOf(c);
				}
			}
			return builder.ToString();
		}
	}
}
