using System;

namespace NntpApp.web
{
	/// <summary>
	/// Template syntax:
	///   {{block Name}} ... {{end}}   a named block (the name may hold spaces); blocks do not nest
	///   {{name}}                     inside a block: the variable name (letters, digits, '_')
	///   {{theme}}                    inside a block: the ID of the template's theme, for /res/ links
	/// Text outside blocks is ignored, so it can hold comments.
	/// </summary>
	public static class TemplateParser
	{
		private const string TagOpen = "{{";
		private const string TagClose = "}}";
		private const string BlockPrefix = "block ";

		/// <summary>
		/// Returns null on a syntax error: an unclosed tag or block, a nested or repeated block, a
		/// variable or {{end}} outside a block, or a bad variable name.
		/// </summary>
		public static Template ParseString(string text, string themeName)
		{
			Template template = new Template();
			string themeID = GetThemeID(themeName);

			string blockName = null;
			TemplateElementList block = null;
			int pos = 0;
			while (true) {
				int start = text.IndexOf(TagOpen, pos, StringComparison.Ordinal);
				if (start == -1)
					break;
				int end = text.IndexOf(TagClose, start + TagOpen.Length, StringComparison.Ordinal);
				if (end == -1)
					return null;

				if (block != null && start > pos)
					block.Add(new TemplateElementText(text.Substring(pos, start - pos)));
				string tag = text.Substring(start + TagOpen.Length, end - start - TagOpen.Length).Trim();
				pos = end + TagClose.Length;

				if (tag.StartsWith(BlockPrefix, StringComparison.Ordinal)) {
					if (block != null)
						return null;
					blockName = tag.Substring(BlockPrefix.Length).Trim();
					if (blockName.Length == 0)
						return null;
					block = new TemplateElementList();
				}
				else if (block == null) {
					return null;
				}
				else if (tag == "end") {
					if (!template.AddBlock(blockName, block))
						return null;
					block = null;
				}
				else if (tag == "theme") {
					block.Add(new TemplateElementText(themeID));
				}
				else {
					if (!IsName(tag))
						return null;
					block.Add(new TemplateElementVariable(tag));
				}
			}

			if (block != null)
				return null;
			return template;
		}

		private static bool IsName(string tag)
		{
			if (tag.Length == 0)
				return false;
			foreach (char c in tag) {
				if (!Char.IsLetterOrDigit(c) && c != '_')
					return false;
			}
			return true;
		}

		/// <summary>
		/// A theme name that is not one of WebTheme.AllThemes gives the current theme's ID.
		/// </summary>
		private static string GetThemeID(string themeName)
		{
			foreach (WebTheme theme in WebTheme.AllThemes) {
				if (theme.Name == themeName)
					return theme.ID.ToString();
			}
			return WebTheme.Current.ID.ToString();
		}
	}
}
