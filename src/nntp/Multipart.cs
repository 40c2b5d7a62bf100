/*
 * Groups posts that belong to one multi-part upload into ArticleMultipart objects. After
 * duplicates are removed, articles are sorted by author, subject and date so parts sit next to
 * each other, and each one is merged into the previous result when possible. Two subjects match
 * when, just before their first differing character, both hold a counter such as (3/12) or [3/12]
 * with identical surrounding text, bracket type and total.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class Multipart
	{
		public Multipart() {
		}

		public List<Article> IdentifyMultiparts(List<Article> articles) {
			articles = RemoveDuplicates(articles);
			
			articles.Sort(new AuthorSubjectSorter());
			
			List<Article> multiparts = new List<Article>();
			Article last = null;
			foreach (Article art in articles) {
				if (last != null) {
					Article merged = Merge(last, art);
					if (merged != null) {
						last = merged;
						// The merged object replaces the last output entry, so a run of
						// consecutive parts collapses into one element; a failed merge starts a
						// new run.
						multiparts[multiparts.Count - 1] = merged;
						continue;
					}
				}
				multiparts.Add(art);
				last = art;
			}
			// Leftover single articles lose a literal "(1/1)" in their subject.
			foreach (Article art in multiparts)
				if (!art.IsMultipart() && art.Subject.IndexOf("(1/1)") != -1)
					art.Subject = art.Subject.Replace("(1/1)", string.Empty);
			return multiparts;
		}
		
		private Article Merge(Article a, Article b) {
			// Two multiparts need the same author, prefix, suffix and total, and b's parts are
			// copied into a by part number; a single article with a multipart is added into that
			// multipart through the overload below.
			if (a.IsMultipart()) {
				if (b.IsMultipart()) {
					if (a.Author != b.Author)
						return null;
					ArticleMultipart mpA = (ArticleMultipart) a;
					ArticleMultipart mpB = (ArticleMultipart) b;
					if (mpA.SubjectBegin != mpB.SubjectBegin
					    || mpA.SubjectEnd != mpB.SubjectEnd
					    || mpA.TotalParts != mpB.TotalParts)
						return null;
					foreach (int num in mpB.Parts.Keys) {
						Article p = mpB.Parts[num];
						mpA.Add(p, num);
					}
					return mpA;
				} else {
					return Merge((ArticleMultipart) a, b);
				}
			} else {
				if (b.IsMultipart())
					return Merge((ArticleMultipart) b, a);
			}
			
			// For "Movie (01/12) x.rar" and "Movie (02/12) x.rar" the first difference is at index
			// 8, the counter is found at index 6, and the result has SubjectBegin "Movie ",
			// SubjectEnd " x.rar", TotalParts 12, subject "Movie x.rar" and parts 1 and 2.
			PartPattern ppA = findDifferencePattern(a.Subject, b.Subject);
			if (ppA == null)
				return null;
			PartPattern ppB = getPartPattern(b.Subject, ppA.Start.Length);
			if (ppB == null)
				return null;

			if (ppA.Total > 10000)
				// Suspicious, should not be so many parts
				return null;

			ArticleMultipart mp = new ArticleMultipart();
			mp.Author = a.Author;
			mp.Date = a.Date;
			mp.MessageID = a.MessageID;
			mp.Size = 0;
			mp.Subject = ppA.Start.Trim() + " " + ppA.End.Trim();
			mp.SubjectBegin = ppA.Start;
			mp.SubjectEnd = ppA.End;
			mp.TotalParts = ppA.Total;
			mp.Add(a, ppA.Num);
			mp.Add(b, ppB.Num);
			return mp;
		}
		
		private Article Merge(ArticleMultipart a, Article b) {
			if (a.SubjectBegin == null || a.SubjectEnd == null)
				return null;
			if (a.Author != b.Author)
				return null;
			if (!b.Subject.StartsWith(a.SubjectBegin) || !b.Subject.EndsWith(a.SubjectEnd))
				return null;
			// The counter must start exactly where SubjectBegin ends and carry the group's total.
			PartPattern pp = getPartPattern(b.Subject, a.SubjectBegin.Length);
			if (pp == null || pp.Total != a.TotalParts)
				return null;
			a.Add(b, pp.Num);
			return a;
		}
		
		private List<PartPattern> findPartPatterns(string str) {
			List<PartPattern> patterns = new List<PartPattern>();
			for (int i = str.Length - 1; i >= 0; i--) {
				PartPattern p = getPartPattern(str, i);
				if (p != null)
					patterns.Add(p);
			}
			return patterns;
		}
		
		// return part num on ok
		// return -1 if it doesn't match
		private int matchesPattern(string test, PartPattern pattern) {
			// Bracket type and total must also agree, so "(2/12)" does not match a pattern taken
			// from "[1/12]".
			if (!test.EndsWith(pattern.End))
				return -1;
			if (!test.StartsWith(pattern.Start))
				return -1;
			PartPattern pp = getPartPattern(test, pattern.Start.Length);
			if (pp == null || pp.Total != pattern.Total || pp.Type != pattern.Type)
				return -1;
			return pp.Num;
		}
		
		/// <summary>
		/// Parses a counter whose '(' or '[' is at idx; requires num of at least 1, num not above
		/// total and the matching closing bracket, so "(0/5)", "(6/5)" and "(3/5]" give null. Start
		/// is the text before the bracket and End the text after its closing partner.
		/// </summary>
		private PartPattern getPartPattern(string str, int idx) {
			int off = idx;
			char typeCh = idx < str.Length ? str[idx] : '\0';
			char endCh;
			switch (typeCh) {
				case '(':
					endCh = ')';
					break;
				case '[':
					endCh = ']';
					break;
				default:
					return null;
			}
			int num;
			idx = getNumber(str, idx + 1, out num);
			if (idx == -1 || num <= 0)
				return null;
			
			if (idx >= str.Length || str[idx] != '/')
				return null;
			int total;
			idx = getNumber(str, idx + 1, out total);
			if (idx == -1 || num > total)
				return null;
			
			if (idx >= str.Length || str[idx] != endCh)
				return null;
			idx++;

			PartPattern pp = new PartPattern();
			pp.Num = num;
			pp.Total = total;
			pp.Type = typeCh;
			pp.Start = str.Substring(0, off);
			pp.End = str.Substring(idx);
			pp.Key = pp.Type + "_" + pp.Total + "_" + pp.Start + "_" + pp.End;
			return pp;
		}
		
		// On fail, return -1 and set num to -1
		private int getNumber(string str, int idx, out int num) {
			int cnt = 0;
			bool hasNum = false;
			while (idx < str.Length) {
				char ch = str[idx];
				if (ch >= '0' && ch <= '9') {
					cnt = cnt * 10 + (ch - '0');
					hasNum = true;
					idx++;
				} else {
					break;
				}
			}
			
			if (!hasNum) {
				num = -1;
				return -1;
			}
			
			num = cnt;
			return idx;
		}

		private int findDifference(string a, string b) {
			int min = Math.Min(a.Length, b.Length);
			for (int i = 0; i < min; i++)
				if (a[i] != b[i])
					return i;
			return -1;
		}
		
		private PartPattern findDifferencePattern(string a, string b) {
			int idx = findDifference(a, b);
			if (idx == -1)
				// equal
				return null;

			// Scans backwards from just before the first difference, because the differing digit
			// lies inside the counter.
			for (int i = idx - 1; i >= 0; i--) {
				PartPattern pa = getPartPattern(a, i);
				if (pa == null)
					continue;
				
				PartPattern pb = getPartPattern(b, i);
				if (pb == null)
					continue;

				if (matchesPattern(b, pa) == -1)
					continue;
				return pa;
			}
			return null;
		}
		
		private List<Article> RemoveDuplicates(List<Article> articles) {
			// remove duplicates caused by keep-old-headers config because copies were being saved.
			Set<string> messageIDs = new Set<string>();
			// A single article whose message ID is already a part of some multipart is dropped,
			// and repeated single articles are kept once; multiparts are always kept.
			foreach (Article a in articles) {
				if (a.IsMultipart()) {
					for (int i = 1; i <= a.CountParts(); i++) {
						Article part = a.GetPart(i);
						if (part != null)
							messageIDs.Add(part.MessageID);
					}
				}
			}
			
			List<Article> result = new List<Article>();
			foreach (Article a in articles) {
				if (a.IsMultipart() || messageIDs.Add(a.MessageID)) {
					result.Add(a);
				}
			}
			return result;
		}
		
		private class PartPattern {
			public char Type;
			public int Num;
			public int Total;
			public string Start;
			public string End;
			public string Key;
		}
		
		private class AuthorSubjectSorter : IComparer<Article> {
			public AuthorSubjectSorter()
			{
			}

			public int Compare(Article a, Article b)
			{
				// A multipart is compared through its first part, so it sorts beside loose
				// articles of the same upload.
				a = GetFirstPart(a);
				b = GetFirstPart(b);
				int i = a.Author.CompareTo(b.Author);
				if (i != 0)
					return i;
				i = a.Subject.CompareTo(b.Subject);
				if (i != 0)
					return i;
				i = a.Date.CompareTo(b.Date);
				return i;
			}
			
			private static Article GetFirstPart(Article a) {
				if (a.IsMultipart())
					return ((ArticleMultipart) a).GetFirstPart();
				return a;
			}
		}
	}
}
