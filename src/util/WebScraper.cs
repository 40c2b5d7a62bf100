/*
 * Walks forward through an HTML string with a single cursor. Find moves past the next occurrence
 * of a marker, and GetUntil returns the text up to the next marker, entity-decoded by default.
 * Once a marker is missing the cursor stays at -1, and every later call fails.
 */
using System;

namespace NntpApp.util
{
	public class WebScraper
	{
		private string html;
		private int index;
		private bool convertEntities;
		
		public WebScraper(string html)
		{
			this.html = html;
			this.index = 0;
			this.convertEntities = true;
		}
		
		public bool Find(string text)
		{
			if (index == -1)
				return false;
			index = html.IndexOf(text, index);
			if (index == -1)
				return false;
			index += text.Length;
			return true;
		}
		public string GetUntil(string text)
		{
			if (index == -1)
				return null;
			int dest = this.index;
			if (!Find(text))
				return null;
			string result = html.Substring(dest, index - dest - text.Length);
			if (convertEntities)
				result = HttpUtil.DecodeEntities(result);
			return result;
		}
		
		public void SetConvertEntities(bool convertEntities)
		{
			this.convertEntities = convertEntities;
		}

		public bool EOF {
			get { return index == -1; }
		}
	}
}
