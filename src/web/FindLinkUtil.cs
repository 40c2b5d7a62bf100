using System;
using NntpApp.nntp;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Finds links in message and NFO text and gives the web address to open them with.
	/// </summary>
	public static class FindLinkUtil
	{
		private static readonly string[] WebPrefixes = { "http://", "https://", "www." };
		private const string TrailingPunctuation = ".,;:!?)]}'\"";

		/// <summary>
		/// The first link in text: a web address (http://, https://, www.) or an app link
		/// (LinkFactory scheme, "zalrador:?..."). It runs to the next white space, quote or angle
		/// bracket, less trailing punctuation. offset and length give its place in text. Returns
		/// the address for the page: "/link/&lt;app link&gt;" (LinkServlet) or
		/// "/redirect/?&lt;encoded URL&gt;" (RedirectServlet); null when text holds no link.
		/// </summary>
		public static string FindLink(string text, out int offset, out int length)
		{
			offset = 0;
			length = 0;
			string appPrefix = LinkFactory.Instance.URLScheme + ":?";

			int best = -1;
			string bestPrefix = null;
			foreach (string prefix in new string[] { WebPrefixes[0], WebPrefixes[1], WebPrefixes[2], appPrefix }) {
				int pos = Find(text, prefix);
				if (pos != -1 && (best == -1 || pos < best)) {
					best = pos;
					bestPrefix = prefix;
				}
			}
			if (best == -1)
				return null;

			int end = best + bestPrefix.Length;
			while (end < text.Length && !IsLinkEnd(text[end]))
				end++;
			while (end > best + bestPrefix.Length && TrailingPunctuation.IndexOf(text[end - 1]) != -1)
				end--;

			offset = best;
			length = end - best;
			string link = text.Substring(offset, length);

			if (bestPrefix == appPrefix)
				return "/link/" + link;
			if (bestPrefix == "www.")
				link = "http://" + link;
			return RedirectServlet.GetLink(link);
		}

		/// <summary>
		/// First place of prefix (ignoring case) that starts a word and has link text after it.
		/// </summary>
		private static int Find(string text, string prefix)
		{
			int pos = 0;
			while (true) {
				pos = text.IndexOf(prefix, pos, StringComparison.OrdinalIgnoreCase);
				if (pos == -1)
					return -1;
				bool startsWord = pos == 0 || !(Char.IsLetterOrDigit(text[pos - 1]) || text[pos - 1] == '.' || text[pos - 1] == '/');
				int next = pos + prefix.Length;
				if (startsWord && next < text.Length && !IsLinkEnd(text[next]) && TrailingPunctuation.IndexOf(text[next]) == -1)
					return pos;
				pos++;
			}
		}

		private static bool IsLinkEnd(char c)
		{
			return Char.IsWhiteSpace(c) || Char.IsControl(c) || c == '"' || c == '<' || c == '>';
		}
	}
}
