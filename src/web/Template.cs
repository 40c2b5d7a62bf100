using System;
using System.Collections.Generic;

namespace NntpApp.web
{
	/// <summary>
	/// A parsed .tpl file: named blocks of text and variables (see TemplateParser). A block prints
	/// with the variables the context holds at the time it prints, so a block taken with Get may
	/// be added to a page before its variables are set.
	/// </summary>
	public class Template
	{
		private Dictionary<string, WebElement> blocks = new Dictionary<string, WebElement>();

		internal Template()
		{
		}

		internal bool AddBlock(string name, WebElement block)
		{
			if (blocks.ContainsKey(name))
				return false;
			blocks[name] = block;
			return true;
		}

		/// <summary>
		/// Throws for a block the template does not have.
		/// </summary>
		public WebElement Get(string block)
		{
			WebElement element;
			if (!blocks.TryGetValue(block, out element))
				throw new Exception(String.Format("Template block '{0}' not found", block));
			return element;
		}

		public void Include(WebContext ctx, string block)
		{
			Get(block).Print(ctx);
		}
	}
}
