/*
 * Static string helpers: blank tests, lenient integer parsing with fallbacks, cutting, splitting
 * and joining, whitespace condensing, and two kinds of numeric-aware ordering.
 * CompareStringNumbers compares digit runs by value. SortBySeries orders with CompareDigits, which
 * compares digit runs by length and then as text, and then regroups items whose strings differ
 * only in digits.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace NntpApp.util
{
	public class StringUtil
	{
		private StringUtil()
		{}

		//
		// whitespace (space, tab, newline) trimmed string
		//
		public static bool IsEmpty(string str)
		{
			// Any char at or below space, control characters included, counts as blank. The
			// first-char test is a quick exit for the usual non-blank case.
			if (str == null || str.Length == 0)
				return true;
			if (str[0] > ' ')
				return false;
			foreach (char ch in str)
				if (ch > ' ')
					return false;
			return true;
		}
		public static bool IsNotEmpty(string str)
		{
			return !IsEmpty(str);
		}
		
		//
		// [+-][0-9]+
		//
		public static bool GetInt(string str, out int result)
		{
			// IsNumber only screens characters, so strings like "1-2" or an out-of-range
			// "99999999999" pass it. The caught conversion error then rejects them, giving false
			// and 0.
			if (!IsNumber(str)) {
				result = 0;
				return false;
			}
			try {
				result = Convert.ToInt32(str);
				return true;
			} catch (Exception) {
				result = 0;
				return false;
			}
		}

		public static bool GetLong(string str, out long result)
		{
			if (!IsNumber(str)) {
				result = 0;
				return false;
			}
			try {
				result = Convert.ToInt64(str);
				return true;
			} catch (Exception) {
				result = 0;
				return false;
			}
		}

		public static long ToLong(string str, long defaultValue)
		{
			if (!IsNumber(str))
				return defaultValue;
			try {
				return Convert.ToInt64(str);
			} catch (Exception) {
				return defaultValue;
			}
		}

		private static bool IsNumber(string str)
		{
			if (str == null || str.Length == 0)
				return false;
			// Signs are accepted in any position and in any number. The conversion that follows
			// decides whether the string really is a number.
			foreach (char ch in str)
				if (ch < '0' || ch > '9')
					switch (ch) {
					case '-': case '+':
						break;
					default:
						return false;
					}
			return true;
		}

		public static int ToInt(string str, int defaultValue)
		{
			if (!IsNumber(str))
				return defaultValue;
			try {
				return Convert.ToInt32(str);
			} catch (Exception) {
				return defaultValue;
			}
		}

		//
		// Capitalize the first letter of every word, leaving the
		// other letters untouched.
		//
		public static string ToTitleCase(string str)
		{
			StringBuilder result = new StringBuilder();
			bool first = true;
			foreach (char ch in str) {
				if (first)
					result.Append(char.ToUpper(ch));
				else
					result.Append(ch);
				// Any non-letter, such as a digit or an apostrophe, starts a new word: "o'neil
				// 2nd" becomes "O'Neil 2Nd".
				first = !char.IsLetter(ch);
			}
			return result.ToString();
		}

		public static string Merge(string[] list, string seperator)
		{
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < list.Length; i++) {
				string val = list[i];
				if (seperator != null && i > 0)
					result.Append(seperator);
				result.Append(val);
			}
			return result.ToString();
		}
		
		//
		// return first n chars of a string
		//
		public static string Left(string str, int maxLen)
		{
			if (str == null || str.Length <= maxLen)
				return str;
			// This is reached only when the string is longer than maxLen, so a negative maxLen
			// gives an empty string rather than a Substring error.
			if (maxLen <= 0)
				return string.Empty;
			return str.Substring(0, maxLen);
		}
		public static string Left(string str, int maxLen, string apppendIfShortened)
		{
			if (str == null || str.Length <= maxLen)
				return str;
			if (maxLen <= 0)
				return string.Empty;
			// The suffix is added only when text was cut, so the result can exceed maxLen by the
			// suffix's length.
			return str.Substring(0, maxLen) + apppendIfShortened;
		}
		
		//
		// return last n chars of a string
		//
		public static string Right(string str, int maxLen)
		{
			if (str == null || str.Length <= maxLen)
				return str;
			if (maxLen <= 0)
				return string.Empty;
			return str.Substring(str.Length - maxLen, maxLen);
		}
		
		//
		// split a string to lines ("\n", "\r", "\r\n")
		//
		public static string[] SplitLines(string str)
		{
			List<string> list = new List<string>();
			int start = 0;
			int len = str.Length;
			for (int i = 0; i < len; i++) {
				char ch = str[i];
				if (ch == '\r' || ch == '\n') {
					list.Add(str.Substring(start, i - start));
					// A "\r\n" pair counts as one break. A final break adds no empty line, so
					// "a\n\nb\n" gives "a", "", "b".
					if (ch == '\r' && i < len - 1 && str[i + 1] == '\n')
						i ++;
					start = i+1;
				}
			}
			if (start < str.Length)
				list.Add(str.Substring(start));
			return list.ToArray();
		}

		public static string CondenseSpaces(string str)
		{
			// The output is never longer than the input, so the buffer is sized to the input. Runs
			// of chars at or below space become one space, leading ones vanish and one trailing
			// space is kept: "  a  b  " gives "a b ".
			char[] buffer = new char[str.Length];
			int pos = 0;
			bool hadNonSpace = false;
			foreach (char ch in str)
				if (ch <= ' ') {
					if (hadNonSpace) {
						buffer[pos ++] = ' ';
						hadNonSpace = false;
					}
				} else {
					buffer[pos ++] = ch;
					hadNonSpace = true;
				}
			return new string(buffer, 0, pos);
		}

		public static string ReplaceAll(string str, string oldStr, string newStr)
		{
			// An empty replacement becomes null so that matches are deleted: ReplaceAll("a.b.c",
			// ".", "") gives "abc".
			if (newStr != null && newStr.Length == 0)
				newStr = null;
			StringBuilder sb = new StringBuilder();
			int last = 0;
			while (true) {
				int pos = str.IndexOf(oldStr, last);
				if (pos == -1)
					break;
				sb.Append(str.Substring(last, pos - last));
				if (newStr != null)
					sb.Append(newStr);
				last = pos + oldStr.Length;
			}
			if (last < str.Length)
				sb.Append(str.Substring(last, str.Length - last));
			return sb.ToString();
		}

		//
		// compare strings while numbers are treat as numbers
		// (e.g. file1.txt < file15.txt)
		//
		public static int CompareStringNumbers(string a, string b)
		{
			int ai = 0;
			int bi = 0;
			while (true) {
				if (ai == a.Length)
					return bi == b.Length ? 0 : -1;
				char ach = a[ai ++];
				if (bi == b.Length)
					return 1;
				char bch = b[bi ++];
				// Equal non-digits advance both strings. Equal digits still go to the number
				// branch, so the whole run gets compared.
				if (ach == bch && !char.IsDigit(ach))
					continue;
				if (char.IsDigit(ach) && char.IsDigit(bch)) {
					long ai2 = ExtractNum(a, ref ai);
					long bi2 = ExtractNum(b, ref bi);
					// Returns the numeric difference, not just its sign. "file1.txt" against
					// "file15.txt" reads 1 and 15 and returns -14. A digit against a non-digit
					// falls to the char difference.
					int z2 = (int) (ai2 - bi2);
					if (z2 != 0)
						return z2;
				} else {
					int z = ach - bch;
					if (z != 0)
						return z;
				}
			}
		}

		private static long ExtractNum(string str, ref int idx)
		{
			// idx arrives one past the first digit, which the caller already consumed, so reading
			// starts at idx - 1. idx ends on the first non-digit.
			long num = str[idx - 1] - '0';
			while (idx < str.Length) {
				char ch = str[idx];
				if (!char.IsDigit(ch))
					break;
				num = num * 10 + (ch - '0');
				idx ++;
			}
			return num;
		}

		public static string Min(string a, string b)
		{
			if (a == null)
				return b;
			if (b == null)
				return a;
			return a.CompareTo(b) > 0 ? b : a;
		}

		public static string Max(string a, string b)
		{
			if (a == null)
				return b;
			if (b == null)
				return a;
			return a.CompareTo(b) < 0 ? b : a;
		}

		public delegate bool CharMatcher(char ch);
		public delegate string GetString<T>(T obj);

		public static List<string> Tokenize(string str, CharMatcher match)
		{
			List<string> result = new List<string>();
			for (int begin = 0; begin < str.Length; begin ++)
				if (match(str[begin])) {
					int start = begin;
					int end = begin;
					for (begin ++; begin < str.Length; begin ++) {
						if (match(str[begin]))
							end = begin;
						else
							break;
					}
					// Steps back so the outer loop's increment resumes at the char that ended the
					// run. With a letter matcher, "ab-cd" yields "ab" and "cd".
					begin --;
					result.Add(str.Substring(start, end - start + 1));
				}
			return result;
		}

		public static string Join(string[] array, string seperator)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string part in array) {
				// The separator test uses the output length, so leading empty parts add no
				// separator: Join(["", "a"], ",") gives "a".
				if (sb.Length > 0)
					sb.Append(seperator);
				sb.Append(part);
			}
			return sb.ToString();
		}

		public static string TwoDigits(int num)
		{
			// Negatives are returned unchanged and longer numbers are not cut: 7 gives "07" and
			// 123 gives "123".
			if (num < 0)
				return num.ToString();
			if (num == 0)
				return "00";
			if (num < 10)
				return "0" + num;
			return num.ToString();
		}

		private class _SortSeriesComp<T> : IComparer<T>
		{
			private GetString<T> getStr;

			public _SortSeriesComp(GetString<T> getStr)
			{
				this.getStr = getStr;
			}

			public int Compare(T x, T y)
			{
				return CompareDigits(getStr(x), getStr(y));
			}
		}

		//
		// CD1, CD2, ..., CD10 before CD15, etc.
		//
		public static void SortBySeries<T>(List<T> list, GetString<T> getStr)
		{
			// Items are first ordered with CompareDigits, so "CD2" comes before "CD10". The
			// grouping below keeps that order inside each group.
			list.Sort(new _SortSeriesComp<T>(getStr));

			// sort by hash first (stable sort, to preserve CD1, CD10, CD11 order):
			List<List<T>> groups = new List<List<T>>();
			Map<ulong, List<T>> hashMap = new Map<ulong, List<T>>();
			foreach (T obj in list) {
				// Strings that differ only in digits share a hash, so "CD1" and "CD15" fall into
				// one group. Groups come out in the order of their first member.
				ulong hash = GetLetterHashcode(getStr(obj));
				List<T> group = hashMap[hash];
				if (group == null) {
					hashMap[hash] = group = new List<T>();
					groups.Add(group);
				}
				group.Add(obj);
			}
			list.Clear();
			foreach (List<T> group in groups)
				list.AddRange(group);
		}

		private static ulong GetLetterHashcode(string str)
		{
			if (str == null)
				return 0;
			ulong result = 5381;
			ulong count = 0;
			foreach (char ch in str) {
				if (char.IsDigit(ch))
					continue;
				// Digits are skipped and the count of hashed chars is added at the end, so the
				// value depends only on the non-digit chars.
				result = result * 33 + ch;
				count ++;
			}
			result += count;
			return result;
		}

		private static int CompareDigits(string strA, string strB)
		{
			if (strA == strB)
				return 0;
			int idxA = 0;
			int idxB = 0;
			while (true) {
				string tokA = TokenizeDigits(strA, ref idxA);
				string tokB = TokenizeDigits(strB, ref idxB);
				if (tokA == null)
					return tokB == null ? 0 : -1;
				if (tokB == null)
					return 1;
				// Digit runs compare by length first and then as text. "CD2" against "CD10" stops
				// at "2" vs "10" and returns -1, while "007" sorts after "10".
				if (char.IsDigit(tokA, 0) && char.IsDigit(tokB, 0)) {
					if (tokA.Length != tokB.Length)
						return tokA.Length.CompareTo(tokB.Length);
				}
				int z = tokA.CompareTo(tokB);
				if (z != 0)
					return z;
			}
		}

		private static string TokenizeDigits(string str, ref int idx)
		{
			// Returns null once the string is used up, which CompareDigits reads as its end.
			// Otherwise it returns the next maximal run of digits or of non-digits.
			if (idx >= str.Length)
				return null;
			int begin = idx;
			if (char.IsDigit(str, idx)) {
				idx ++;
				for (; idx < str.Length; idx ++)
					if (!char.IsDigit(str, idx))
						return str.Substring(begin, idx - begin);
			} else {
				idx ++;
				for (; idx < str.Length; idx ++)
					if (char.IsDigit(str, idx))
						return str.Substring(begin, idx - begin);
			}
			return str.Substring(begin);
		}

		public static bool EqualsIgnoringDigits(string strA, string strB)
		{
			int lenA = strA.Length;
			int lenB = strB.Length;
			int idxA = 0;
			int idxB = 0;
			while (true) {
				// Digits are skipped on both sides before each char comparison, so "CD1" equals
				// "CD15" and "a1b" equals "ab".
				while (idxA < lenA && char.IsDigit(strA[idxA]))
					idxA ++;
				while (idxB < lenB && char.IsDigit(strB[idxB]))
					idxB ++;
				if (idxA >= lenA)
					return idxB >= lenB;
				if (idxB >= lenB)
					return false;
				if (strA[idxA ++] != strB[idxB ++])
					return false;
			}
		}

		public static bool IsIdeogramChar(char ch)
		{
			return 0x4e00 <= ch && ch <= 0x9FFF;
		}

		public static string Reverse(string str)
		{
			if (str == null || str.Length == 0)
				return str;
			int len = str.Length;
			char[] ret = new char[len];
			for (int i = 0; i < len; i++)
				ret[i] = str[len - 1 - i];
			return new string(ret);
		}
		
		public static string Dump(string s)
		{
			return s == null ? "null" : s;
		}
		
		public static string Dump(object s)
		{
			return s == null ? "null" : s.ToString();
		}
	}
}
