/*
 * Reduces a message subject to a space-separated list of distinct keywords. Words are maximal runs
 * of ASCII letters or chars from 128 up, so digits and punctuation split them. Duplicates are
 * dropped case-insensitively, keeping the first spelling. Then stop words and words of two chars
 * or fewer are removed. For example, "Re: The Hobbit - the hobbit (CD1 of 2)" keeps only "Hobbit".
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace NntpApp.util
{
	public class SubjectToKeywords
	{
		private SubjectToKeywords()
		{
		}

		/// <summary>
		/// Entries are compared against the trimmed, lowercased word, so they must be lowercase to
		/// match.
		/// </summary>
		private static string[] STOPWORDS = new string[] {
			"attn", "disc", "disk", "req", "request", "re", "repost", "fill", "fills", "full",
			"yenc", "the", "of", "at", "for", "day", "days", "vol", "par", "pars", "cd",
			"new", "tia", "and", "or", "file", "files", "post", "please", "pls", "requested",
			"as", "fullpost", "mp", "txt", "pdf", "zip", "rar", "jpg", "jpeg", "gif", "html",
			"exe", "setup", "rp", "np", "part", "track", "here", "is", "complete", "have",
			"rtf", "htm", "nfo", "plz", "all", "ebook", "mbytes", "mbyte", "unabridged",
			"rip", "your", "kbps", "abridged", "unabr", "thx", "mono", "size", "reg", "with",
			"divx", "powerposter", "abr", "kbs", "khz", "these", "are", "bitrate", "dvdrip",
			"xvid", "svcd", "bytes", "audiobooks", "irc", "myrip", "unab", "nmr", "lit",
			"doc", "ver", "kbytes", "nzb", "vbr", "not", "stereo", "dvd", "posted", "poster"
		};

		public static string Convert(string subject)
		{
			StringBuilder sb = new StringBuilder();
			List<string> wordList = Tokenize(subject);
			foreach (string word in wordList) {
				if (IsStopWord(word))
					continue;
				if (sb.Length > 0)
					sb.Append(" ");
				sb.Append(word);
			}
			return sb.ToString();
		}

		private static bool IsStopWord(string word)
		{
			word = word.Trim().ToLower();
			if (word.Length <= 2)
				return true;
			foreach (string stop in STOPWORDS)
				if (stop == word)
					return true;
			return false;
		}

		private static List<string> Tokenize(string subject)
		{
			// IsWordChar excludes digits, so "CD1" yields "CD" and the "1" is lost.
			List<string> wordList = StringUtil.Tokenize(subject, IsWordChar);
			List<string> result = new List<string>();
			Map<string, bool> doneMap = new Map<string, bool>();
			foreach (string word in wordList) {
				string loWord = word.ToLower();
				if (!doneMap.ContainsKey(loWord)) {
					result.Add(word);
					doneMap.Add(loWord, true);
				}
			}
			return result;
		}

		private static bool IsWordChar(char ch)
		{
			return
				('a' <= ch && ch <= 'z') ||
				('A' <= ch && ch <= 'Z') ||
				128 <= ch;
		}
	}
}
