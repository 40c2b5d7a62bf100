/*
 * Keeps a 26-bit letter-presence mask per string as a cheap pre-filter. A string can contain,
 * start with or end with another only if it has every letter of it, and can equal it only if the
 * masks match. The static helpers therefore skip the real comparison whenever the masks rule it
 * out.
 */
using System;

namespace NntpApp.util
{
	public class StringSignature
	{
		private int hash;

		public StringSignature(string str)
		{
			hash = CalcHash(str);
		}

		public int Hash {
			get { return hash; }
		}

		public bool MaybeContains(StringSignature other)
		{
			return (hash & other.hash) == other.hash;
		}

		public bool MaybeEquals(StringSignature other)
		{
			return hash == other.hash;
		}

		public static bool Contains(string strA, StringSignature sigA,
			string strB, StringSignature sigB)
		{
			if (!sigA.MaybeContains(sigB))
				return false;
			return strA.IndexOf(strB) != -1;
		}

		public static bool Equals(string strA, StringSignature sigA,
			string strB, StringSignature sigB)
		{
			if (!sigA.MaybeEquals(sigB))
				return false;
			return strA == strB;
		}

		public static bool StartsWith(string strA, StringSignature sigA,
			string strB, StringSignature sigB)
		{
			if (!sigA.MaybeContains(sigB))
				return false;
			return strA.StartsWith(strB);
		}

		public static bool EndsWith(string strA, StringSignature sigA,
			string strB, StringSignature sigB)
		{
			if (!sigA.MaybeContains(sigB))
				return false;
			return strA.EndsWith(strB);
		}

		public static int CalcHash(string str)
		{
			// Letters are folded case-insensitively and all other chars are ignored. "Ab1" and
			// "ba" both give 3, and a string with no letters gives 0, which MaybeContains accepts
			// against any mask.
			int hash = 0;
			foreach (char ch in str)
				if (ch >= 'a' && ch <= 'z')
					hash |= 1 << (ch - 'a');
				else if (ch >= 'A' && ch <= 'Z')
					hash |= 1 << (ch - 'A');
			return hash;
		}
	}
}
