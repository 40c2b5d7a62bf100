/*
 * Represents a string as the sorted set of its letter-only 3-grams plus two boundary markers, and
 * scores how alike two such sets are. Create normalizes the input and caches instances by
 * normalized text, clearing the whole cache once it reaches 5000 entries. Equals walks both sorted
 * lists like a merge and counts shared and unshared grams.
 */
using System;
using System.Collections.Generic;
namespace NntpApp.util {

	/// <summary>
	/// http://de.wikipedia.org/wiki/Qgramme
	/// http://de.wikipedia.org/wiki/Damerau-Levenshtein-Distanz
	/// http://de.wikipedia.org/wiki/N-Gramm-Verfahren#Algorithmus
	/// </summary>
	public class QGram {
		const int N = 3;
		private string text;
		private List<string> list;
		
		QGram(string str) {
			this.list = Init(str);
			this.text = str;
		}
		
		static Map<string, QGram> cache = new Map<string, QGram>();
		public static QGram Create(string str) {
			// Non-letters are dropped first, so "a-b c" and "abc" share one cache entry and
			// compare as identical.
			str = NormalizeString(str);
			lock (cache) {
				QGram res = cache[str];
				if (res != null)
					return res;
			}
			QGram newValue = new QGram(str);
			
			lock (cache) {
				if(cache.Count >= 5000) {
					cache.Clear();
				}
				cache[str] = newValue;
			}
			return newValue;
		}
		
		private List<string> Init(string str) {
			Set<string> set = new Set<string>();
			
			for (int i = 0; i < str.Length - N + 1; i++) {
				set.Add(str.Substring(i, N));
			}
			// %EINKIND -> EIN, INK, NKI, KIN, IND
			// Add special chars, so that ICH finds EICH and ICHT
			if (str.Length >= 2) {
				set.Add("%" + str.Substring(0, 2));
				set.Add(str.Substring(str.Length - N + 1, 2) + "%");
			}

			return set.GetEntriesSortedList();
		}
		
		private static string NormalizeString(string str) {
			char[] normalized = new char[str.Length];
			int count = 0;
			foreach(char c in str) {
				if(Char.IsLetter(c)) {
					normalized[count++] = c;
				}
			}
			return new string(normalized, 0, count);
		}
		
		public bool IsIdentical(QGram other) {
			return other == this || other.text == this.text;
		}
		
		/// <summary>
		/// Returns 1 for identical text. Otherwise it returns shared times weightEquals minus
		/// unshared, truncated toward zero, so 4 shared and 3 unshared with weight 2.0 give 5.
		/// </summary>
		public int Equals(QGram other, double weightEquals) {
			if (IsIdentical(other)) {
				return 1;
			}
				
			int equals = 0;
			int unequals = 0;
			
			List<string> list2 = list;
			List<string> l2 = other.list;
			
			// DeCRiP	DeCrP
			// CRi->Cr mismatch;
			// Rip->Rp mismatch
			
			int i2 = 0, j2 = 0;
			// Both lists are sorted, so advancing the side with the smaller gram counts a gram
			// found only in that list.
			while (true) {
				if (i2 >= list2.Count) {
					unequals += l2.Count - j2;
					break;
				}
				if (j2 >= l2.Count) {
					unequals += list2.Count - i2;
					break;
				}
				string ii = list2[i2];
				string jj = l2[j2];
				int res = String.Compare(ii, jj);
				if (res == 0) {
					equals++;
					i2++;
					j2++;
				} else if (res < 0) {
					unequals++;
					i2++;
				} else {
					unequals++;
					j2++;
				}
			}
			return (int) (equals * weightEquals - unequals);
		}
	}
}
