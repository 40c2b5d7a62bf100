/*
 * Converts between strings and percent-encoded URL text through bytes in a chosen encoding, UTF-8
 * by default. Encode escapes every byte except ASCII letters, digits, '.' and '_'. Decode reverses
 * this and also turns '+' into a space.
 */
using System;
using System.Text;

namespace NntpApp.util
{
	public class URLEncoding
	{
		private URLEncoding()
		{}

		public static string Decode(string str)
		{
			return Decode(str, Encoding.UTF8);
		}
		
		public static string Decode(string str, Encoding encoding)
		{
			if (str == null)
				return string.Empty;
			// Decoded bytes never outnumber the input chars, so the buffer is sized to the input.
			byte[] buffer = new byte[str.Length];
			int dst = 0;
			for (int i = 0; i < str.Length; i ++) {
				char ch = str[i];
				if (ch == '+')
					ch = ' ';
				else if (ch == '%' && i < str.Length - 2) {
					int ch1 = FromHex(str[i + 1]);
					int ch2 = FromHex(str[i + 2]);
					if (ch1 != -1 && ch2 != -1) {
						ch = (char) ((ch1 << 4) | ch2);
						i += 2;
					}
				}
				buffer[dst ++] = (byte) ch;
			}
			return encoding.GetString(buffer, 0, dst);
		}
		
		public static string Encode(string str)
		{
			return Encode(str, false, Encoding.UTF8);
		}
		
		public static string Encode(string str, bool plus)
		{
			return Encode(str, plus, Encoding.UTF8);
		}

		public static string Encode(string str, Encoding encoding)
		{
			return Encode(str, false, encoding);
		}
		
		public static string Encode(string str, bool plus, Encoding encoding)
		{
			if (str == null)
				return string.Empty;
			StringBuilder sb = new StringBuilder();
			byte[] bytes = encoding.GetBytes(str);
			foreach (byte by in bytes) {
				if (IsUrlSave((char) by)) {
					sb.Append((char) by);
				} else if (plus && by == 32) {
					sb.Append('+');
				} else {
					sb.Append("%");
					sb.Append(ToHex((by >> 4) & 15));
					sb.Append(ToHex(by & 15));
				}
			}
			return sb.ToString();
		}

		private static bool IsUrlSave(char ch)
		{
			return
				('0' <= ch && ch <= '9') ||
				('A' <= ch && ch <= 'Z') ||
				('a' <= ch && ch <= 'z') ||
				"._".IndexOf(ch) != -1;
		}
		
		private static int FromHex(char ch)
		{
			if (ch >= '0' && ch <= '9')
				return ch - '0';
			if (ch >= 'a' && ch <= 'f')
				return ch - ('a' - 10);
			if (ch >= 'A' && ch <= 'F')
				return ch - ('A' - 10);
			return -1;
		}

		private static char ToHex(int val)
		{
			val &= 15;
			if (val >= 0 && val <= 9)
				return (char) (val + '0');
			if (val >= 10 && val <= 15)
				return (char) ((val-10) + 'A');
			return '?';
		}
	}
}
