using System.Net;
using System.Text;

namespace NntpApp.util
{
	/// <summary>
	/// HTML and URL text helpers of the web pages and the HTTP client.
	/// </summary>
	public static class HttpUtil
	{
		/// <summary>
		/// Replaces &amp; &lt; &gt; and the double quote by their entities, so the text is safe in
		/// element content and in quoted attributes. Null gives the empty string.
		/// </summary>
		public static string Escape(string s)
		{
			if (s == null)
				return string.Empty;
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Replaces named and numeric (&amp;#N; &amp;#xN;) HTML entities by their characters.
		/// </summary>
		public static string DecodeEntities(string s)
		{
			return WebUtility.HtmlDecode(s);
		}

		/// <summary>
		/// Form-style URL encoding of the bytes in the given encoding (space becomes "+").
		/// </summary>
		public static string UrlEncode(string s, Encoding encoding)
		{
			return URLEncoding.Encode(s, true, encoding);
		}
	}
}
