using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace NntpApp.util
{
	/// <summary>
	/// Author of a mail or news header: "Name &lt;address&gt;", "address (Name)" or a bare address.
	/// </summary>
	public class MailAddress
	{
		public string Username;
		public string EMail;

		/// <summary>
		/// Never returns null and EMail is never null; Username is null when the text holds no name.
		/// Text in neither form is taken whole as the address.
		/// </summary>
		public static MailAddress Parse(string s)
		{
			MailAddress addr = new MailAddress();
			s = s == null ? string.Empty : s.Trim();

			int lt = s.LastIndexOf('<');
			int gt = s.LastIndexOf('>');
			int open = s.IndexOf('(');
			int close = s.LastIndexOf(')');
			if (lt != -1 && gt > lt)
			{
				addr.EMail = s.Substring(lt + 1, gt - lt - 1).Trim();
				addr.Username = Unquote(s.Substring(0, lt).Trim());
			}
			else if (open != -1 && close > open)
			{
				addr.EMail = s.Substring(0, open).Trim();
				addr.Username = Unquote(s.Substring(open + 1, close - open - 1).Trim());
			}
			else
			{
				addr.EMail = s;
			}
			if (addr.Username == string.Empty)
				addr.Username = null;
			return addr;
		}

		static string Unquote(string s)
		{
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
				return s.Substring(1, s.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
			return s;
		}
	}

	/// <summary>
	/// Decodes RFC 2047 encoded words (=?charset?B?...?= and =?charset?Q?...?=) in header text.
	/// </summary>
	public static class MailHeaderCharset
	{
		static readonly Regex encodedWord = new Regex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=");

		/// <summary>
		/// Replaces every encoded word by its text. White space between two encoded words is
		/// dropped, and adjacent words of one charset are decoded together, so a character split
		/// over two words comes out whole. A word with an unknown charset or bad data stays as it is.
		/// </summary>
		public static string Decode(string s)
		{
			if (s == null || s.IndexOf("=?", StringComparison.Ordinal) == -1)
				return s;

			StringBuilder sb = new StringBuilder();
			// Bytes of the encoded words read so far that are still to be decoded in charset.
			List<byte> bytes = new List<byte>();
			string charset = null;
			int pos = 0;
			foreach (Match m in encodedWord.Matches(s))
			{
				string between = s.Substring(pos, m.Index - pos);
				string cs = m.Groups[1].Value;
				int star = cs.IndexOf('*');
				if (star != -1)
					cs = cs.Substring(0, star);
				byte[] data = DecodeWord(m.Groups[2].Value, m.Groups[3].Value);
				bool adjacent = pos > 0 && between.Trim().Length == 0;

				if (data == null || GetEncoding(cs) == null)
				{
					Flush(sb, bytes, ref charset);
					sb.Append(between);
					sb.Append(m.Value);
				}
				else
				{
					if (!adjacent || charset == null || !string.Equals(cs, charset, StringComparison.OrdinalIgnoreCase))
					{
						Flush(sb, bytes, ref charset);
						if (!adjacent)
							sb.Append(between);
					}
					charset = cs;
					bytes.AddRange(data);
				}
				pos = m.Index + m.Length;
			}
			Flush(sb, bytes, ref charset);
			sb.Append(s.Substring(pos));
			return sb.ToString();
		}

		static void Flush(StringBuilder sb, List<byte> bytes, ref string charset)
		{
			if (charset != null)
				sb.Append(GetEncoding(charset).GetString(bytes.ToArray()));
			bytes.Clear();
			charset = null;
		}

		static Encoding GetEncoding(string charset)
		{
			try
			{
				return Encoding.GetEncoding(charset);
			}
			catch (ArgumentException)
			{
				return null;
			}
			catch (NotSupportedException)
			{
				return null;
			}
		}

		/// <summary>
		/// Bytes of the encoded text, null if it is not valid for its encoding.
		/// </summary>
		static byte[] DecodeWord(string encoding, string text)
		{
			if (encoding == "B" || encoding == "b")
			{
				try
				{
					return Convert.FromBase64String(text);
				}
				catch (FormatException)
				{
					return null;
				}
			}

			List<byte> result = new List<byte>();
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '_')
				{
					result.Add(32);
				}
				else if (c == '=')
				{
					if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2]))
						return null;
					result.Add((byte)Convert.ToInt32(text.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
				{
					result.Add((byte)c);
				}
			}
			return result.ToArray();
		}
	}
}
