using System.Collections.Generic;
using System.Text;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Row of page commands. Links are plain anchors; command buttons submit the page's list form
	/// (id "f", the form holding the "ID" checkboxes) with cmd=&lt;command&gt;.
	/// </summary>
	public class WebToolbar : WebElement
	{
		public const string FormID = "f";

		private List<Item> items = new List<Item>();

		public void Add(string cssClass, string caption, string link)
		{
			Item item = new Item();
			item.Class = cssClass;
			item.Caption = caption;
			item.Link = link;
			items.Add(item);
		}

		public void AddCmd(string cssClass, string caption, string cmd)
		{
			Item item = new Item();
			item.Class = cssClass;
			item.Caption = caption;
			item.Cmd = cmd;
			items.Add(item);
		}

		/// <summary>
		/// An empty toolbar prints nothing.
		/// </summary>
		public override void Print(WebContext ctx)
		{
			if (items.Count == 0)
				return;

			StringBuilder buf = new StringBuilder();
			buf.Append("<div class=\"toolbar\">\r\n");
			foreach (Item item in items) {
				if (item.Cmd != null)
					buf.Append("<button type=\"submit\" form=\"" + FormID + "\" name=\"cmd\" value=\"" + HttpUtil.Escape(item.Cmd)
						+ "\" class=\"" + HttpUtil.Escape(item.Class) + "\">" + HttpUtil.Escape(item.Caption) + "</button>\r\n");
				else
					buf.Append("<a href=\"" + HttpUtil.Escape(item.Link) + "\" class=\"" + HttpUtil.Escape(item.Class) + "\">"
						+ HttpUtil.Escape(item.Caption) + "</a>\r\n");
			}
			buf.Append("</div>\r\n");
			ctx.Write(buf.ToString());
		}

		private class Item
		{
			public string Class;
			public string Caption;
			public string Link;
			public string Cmd;
		}
	}

	/// <summary>
	/// Toolbar of the article lists: select all, select a range, download the checked articles
	/// (cmd=article.download, handled by ZalraDorServlet for any page).
	/// </summary>
	public class WebToolbarArticles : WebToolbar
	{
		public WebToolbarArticles(WebContext ctx)
		{
			Add("toolbar-checkall", ctx.GetResource("Web", "select_all"), "javascript:checkAll(" + FormID + ".ID)");
			Add("toolbar-checkrange", ctx.GetResource("Web", "select_range"), "javascript:checkRange(" + FormID + ".ID)");
			AddCmd("toolbar-download", ctx.GetResource("Article Toolbar", "bDownload"), "article.download");
		}
	}
}
