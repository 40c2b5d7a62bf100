/*
 * Compiles a search query into a tree of matchers and tests text against it. Parse lowercases the
 * query, passes it through NormalizeUmlauts.Normalize, splits it into tokens and folds them left
 * to right into And, Or and Not nodes over substring word leaves. Search prepares the text the
 * same way before asking the tree. Operators have no precedence, so "a or b c" becomes And(Or(a,
 * b), c).
 */
using System;
using System.Collections.Generic;

namespace NntpApp.util
{
	public abstract class StringSearch
	{
		public StringSearch()
		{}
		
		protected abstract bool Contains(string str);

		public bool Search(string searchText)
		{
			// Blank text never matches, even for a query that is only a negation.
			if (StringUtil.IsEmpty(searchText))
				return false;
			return Contains(Normalize(searchText));
		}

		public static StringSearch Parse(string search)
		{
			// A blank query yields no tokens, so Parse returns null instead of a matcher.
			List<string> tokens = Tokenize(Normalize(search));
			return ParseTokens(tokens, true);
		}
		
		private static string Normalize(string str)
		{
			str = str.ToLower();
			str = NormalizeUmlauts.Normalize(str);
			return str;
		}

		private static StringSearch ParseTokens(List<string> tokens, 
			bool main)
		{
			if (tokens.Count == 0)
				return null;
			string mode = "and";
			bool negate = false;
			StringSearch curr = null;
			// Example: "(a or b) -c" tokenizes to "(", "a", "or", "b", ")", "-", "c". The group
			// parses to Or(a, b) and i jumps to its ")". Then "-" sets negate, and "c" joins as
			// And(Or(a, b), Not(c)).
			for (int i = 0; i < tokens.Count; i++) {
				string token = tokens[i];
				if (token == "and" || token == "+") {
					mode = "and";
					continue;
				} else if (token == "or") {
					mode = "or";
					continue;
				} else if (token == "not" || token == "-") {
					negate = true;
					continue;
				} else if (token == ")" && !main) {
					break;
				}
				
				StringSearch other = null;
				if (token == "(") {
					// The group ends at the first later ")". If there is none, or the group is
					// empty, "(" itself becomes a word.
					int p_end = -1;
					for (int j = i + 1; j < tokens.Count; j++)
						if (tokens[j] == ")") {
							p_end = j;
							break;
						}
					if (p_end != -1) {
						other = ParseTokens(tokens.GetRange(i + 1, p_end - i - 1), false);
						if (other != null)
							i = p_end;
					}
				}
				if (other == null)
					other = new StringSearchWord(token);
				if (negate)
					other = new StringSearchNot(other);
				if (curr == null) {
					curr = other;
				} else if (mode == "and") {
					curr = new StringSearchAnd(curr, other);
				} else if (mode == "or") {
					curr = new StringSearchOr(curr, other);
				}
				negate = false;
				mode = "and";
			}
			return curr;
		}
		
		private static List<string> Tokenize(string str)
		{
			List<string> tokens = new List<string>();
			for (int i = 0; i < str.Length; i++) {
				char ch = str[i];
				if (ch <= ' ')
					continue;
				// These stand alone only at a token's start. Inside a word only whitespace and ")"
				// end it, so "a-b" stays one word.
				if (ch == '+' || ch == '-' || ch == '(' || ch == ')') {
					tokens.Add(ch.ToString());
					continue;
				}
				if (ch == '"' || ch == '\'')
					tokens.Add(TokenDelimited(str, ref i));
				else
					tokens.Add(TokenWord(str, ref i));
			}
			return tokens;
		}
		
		private static string TokenDelimited(string str, ref int start)
		{
			string ret;
			// An unterminated quote takes the rest of the string. start is left on the closing
			// quote so the caller's i++ steps past it.
			char sep = str[start];
			for (int i = start + 1; i < str.Length; i++)
				if (str[i] == sep) {
					ret = str.Substring(start + 1, i - start - 1);
					start = i;
					return ret;
				}
			ret = str.Substring(start + 1);
			start = str.Length;
			return ret;
		}
		
		private static string TokenWord(string str, ref int start)
		{
			string ret;
			for (int i = start; i < str.Length; i++)
				if (isSeperator(str[i])) {
					ret = str.Substring(start, i - start);
					// start is set one before the separator so the caller's i++ revisits it, which
					// lets a ")" become its own token.
					start = i - 1;
					return ret;
				}
			ret = str.Substring(start);
			start = str.Length;
			return ret;
		}

		private static bool isSeperator(char ch)
		{
			return ch <= ' ' || ch == ')';
		}
		
		private abstract class StringSearchDual: StringSearch
		{
			protected StringSearch a;
			protected StringSearch b;
			
			public StringSearchDual(StringSearch a, StringSearch b)
			{
				this.a = a;
				this.b = b;
			}
		}
		
		private class StringSearchAnd: StringSearchDual
		{
			public StringSearchAnd(StringSearch a, StringSearch b):
				base(a, b)
			{}
			protected override bool Contains(string str)
			{
				return a.Contains(str) && b.Contains(str);
			}
		}
		
		private class StringSearchOr: StringSearchDual
		{
			public StringSearchOr(StringSearch a, StringSearch b):
				base(a, b)
			{}
			protected override bool Contains(string str)
			{
				return a.Contains(str) || b.Contains(str);
			}
		}
		
		private class StringSearchWord: StringSearch
		{
			string word;
			
			public StringSearchWord(string word)
			{
				this.word = word;
			}
			protected override bool Contains(string str)
			{
				return str != null && str.Contains(word);
			}
		}
		
		private class StringSearchNot: StringSearch
		{
			StringSearch other;
			
			public StringSearchNot(StringSearch other)
			{
				this.other = other;
			}
			protected override bool Contains(string str)
			{
				return !other.Contains(str);
			}
		}
	}
}
