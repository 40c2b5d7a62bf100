/*
 * Finds words that most of a set of file names share. Each name is split into runs of letters and
 * digits, and each distinct run of three or more characters is counted once per name. The most
 * frequent runs are returned, up to numResults of them.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.par
{
	public class FindMoreFilesUtil
	{
		private FindMoreFilesUtil()
		{
		}
		
		public static List<string> FindKeywords(string[] names, int numResults)
		{
			Map<string,int> counter = new Map<string,int>();
			foreach (string name in names) {
				Set<string> keywords = new Set<string>(Tokenize(name));
				foreach (string keyword in keywords) {
					if (keyword.Length < 3) {
						continue;
					}
					else if (counter.ContainsKey(keyword)) counter[keyword]++;
					else counter[keyword] = 1;
				}
			}
			
			List<Entry> entries = new List<Entry>();
			foreach (string keyword in counter.Keys) {
				entries.Add(new Entry(keyword, counter[keyword]));
			}
			entries.Sort();
			
			// Entries are sorted by descending count, so the loop stops at the first entry below
			// the threshold. The threshold is 75% of the name count, rounded down: 10 names give
			// 7, and one name gives 0.
			int threshold = names.Length * 75 / 100;
			List<string> results = new List<string>();
			foreach (Entry entry in entries) {
				if (entry.count < threshold) {
					break;
				}
				results.Add(entry.keyword);
				if (results.Count >= numResults) {
					break;
				}
			}
			return results;
		}
		
		private static List<string> Tokenize(string str)
		{
			List<string> parts = new List<string>();
			int start = 0;
			char last = '?';
			// Only runs of letters or digits are emitted; other characters mark boundaries and are
			// dropped, so "show.part01.rar" gives show, part01 and rar.
			for (int i = 0; i < str.Length; i++) {
				char c = str[i];
				char now = '?';
				if (char.IsLetter(c) || char.IsDigit(c)) now = 'a';
				if (last != now) {
					if (last != '?') {
						parts.Add(str.Substring(start, i - start));
					}
					last = now;
					start = i;
				}
			}
			if (last != '?') {
				parts.Add(str.Substring(start, str.Length - start));
			}
			return parts;
		}
		
		private class Entry : IComparable
		{
			public string keyword;
			public int count;
			
			public Entry(string keyword, int count)
			{
				this.keyword = keyword;
				this.count = count;
			}
			
			public int CompareTo(object obj)
			{
				return -this.count.CompareTo(((Entry)obj).count);
			}
		}
	}
}
