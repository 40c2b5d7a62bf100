/*
 * Reduces a string to its letters in lower case, dropping digits, spaces and punctuation, so "Re:
 * Hello-World 2" becomes "rehelloworld".
 */
using System;
using System.Text;

namespace NntpApp.util
{
	public class StringLetterPattern
	{
		public StringLetterPattern()
		{
		}

		public static string GetPattern(string str)
		{
			if (str == null) return str;
			StringBuilder pattern = new StringBuilder();
			foreach (char ch in str)
			{
				char nch = Normalize(ch);
				if (nch != 0)
					pattern.Append(nch);
			}
			return pattern.ToString();
		}

		public static bool MatchesPattern(string str, string pattern)
		{
			if (str == null || pattern == null) return false;
			// Only str is normalized, and pattern is compared exactly as given.
			return GetPattern(str) == pattern;
		}

		static char Normalize(char ch)
		{
			if (!Char.IsLetter(ch)) return (char)0;
			return Char.ToLower(ch);
		}
	}
}
