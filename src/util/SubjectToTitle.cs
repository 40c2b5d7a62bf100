/*
 * Turns a message subject into a readable title. TokenizeWords splits it into words (letters,
 * chars from 128 up and apostrophes) and into dash markers for '-', ',' and ';'. Tokenize drops
 * repeated words case-insensitively, except dashes and one-letter words. Convert removes stop
 * words and joins the rest with spaces, putting one " - " where dash markers fell between kept
 * words. Results shorter than 10 chars fall back to the trimmed original subject.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace NntpApp.util
{
	public class SubjectToTitle
	{
		private SubjectToTitle()
		{
		}

		/// <summary>
		/// Unlike the keyword list, this one keeps words such as "the" and "and", and it drops only
		/// the single letters listed here.
		/// </summary>
		private static string[] STOPWORDS = new string[] {
			"attn", "req", "request", "re", "repost", "fill", "fills", "full",
			"yenc", "vol", "par", "pars", "cd",
			"tia", "file", "files", "post", "please", "pls", "requested",
			"fullpost", "mp", "txt", "pdf", "zip", "rar", "jpg", "jpeg", "gif", "html",
			"exe", "rp", "np", "part", "track", "complete",
			"rtf", "htm", "nfo", "plz", "all", "ebook", "mbytes", "mbyte", "unabridged",
			"rip", "kbps", "abridged", "unabr", "thx", "mono", "size", "reg",
			"divx", "powerposter", "abr", "kbs", "khz", "bitrate", "dvdrip",
			"xvid", "svcd", "bytes", "audiobooks", "irc", "myrip", "unab", "nmr", "lit",
			"doc", "ver", "kbytes", "nzb", "vbr", "stereo", "dvd", "posted", "poster",
			"day", "of", "k", "h", "per", "m", "u", "x", "p", "v", "seg", "for",
		};

		public static string Convert(string subject)
		{
			StringBuilder result = new StringBuilder();
			bool dash = false;
			List<string> wordList = Tokenize(subject);
			foreach (string word in wordList) {
				// A dash before any kept word is ignored, and several dashes in a row give a
				// single " - ". For example, "Re: Some Author - Great Book (vol 1 of 3)" becomes
				// "Some Author - Great Book".
				if (word == "-")
					dash = result.Length > 0;
				else if (!IsStopWord(word)) {
					if (result.Length > 0) {
						if (dash) {
							result.Append(" - ");
							dash = false;
						} else {
							result.Append(" ");
						}
					}
					result.Append(word);
				}
			}
			// Catches subjects made mostly of stop words, digits or punctuation, which would leave
			// too little to show.
			if (result.Length < 10)
				return subject.Trim();
			return result.ToString();
		}

		private static bool IsStopWord(string word)
		{
			word = word.Trim().ToLower();
			foreach (string stop in STOPWORDS)
				if (stop == word)
					return true;
			return false;
		}

		private static List<string> Tokenize(string subject)
		{
			List<string> wordList = TokenizeWords(subject);
			List<string> result = new List<string>();
			Map<string, bool> doneMap = new Map<string, bool>();
			foreach (string word in wordList) {
				string loWord = word.ToLower();
				if (loWord == "-") {
					result.Add(loWord);
					continue;
				}
				// One-letter words bypass deduplication, so each occurrence is passed on to the
				// stop-word check.
				if (!doneMap.ContainsKey(loWord) || loWord.Length == 1) {
					result.Add(word);
					doneMap[loWord] = true;
				}

			}
			return result;
		}

		private static bool IsWordChar(char ch)
		{
			return
				('a' <= ch && ch <= 'z') ||
				('A' <= ch && ch <= 'Z') ||
				128 <= ch ||
				ch == '\'';
		}

		private static List<string> TokenizeWords(string str)
		{
			List<string> result = new List<string>();
			for (int i = 0; i < str.Length; i++) {
				char ch = str[i];
				if (IsWordChar(ch)) {
					int begin = i;
					int end = i;
					for (i ++; i < str.Length; i ++) {
						if (IsWordChar(str[i]))
							end = i;
						else
							break;
					}
					i --;
					result.Add(str.Substring(begin, end - begin + 1));
				} else if (ch == '-' || ch == ',' || ch == ';') {
					result.Add("-");
				}
			}
			return result;
		}
	}
}
