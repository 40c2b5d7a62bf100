/*
 * Holds link entries, each with a CSS class, caption, target and selected flag, and prints them as
 * li elements in insertion order; the two static factories turn category and newsgroup lists into
 * such a list and mark the entry that equals the given selection.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;
using NntpApp.nntp;

namespace NntpApp.web
{
	public class WebList : WebElement
	{
		private List<Item> items = new List<Item>();
		
		public WebList()
		{
		}
		
		public void Add(string cls, string caption, string link, bool selected)
		{
			Item item = new Item();
			item.Class = cls;
			item.Caption = caption;
			item.Link = link;
			item.Selected = selected;
			items.Add(item);
		}
		
		public override void Print(WebContext ctx)
		{
			foreach (Item item in items) {
				// Only the opening li and the link are written here; the enclosing list element
				// comes from the caller's markup.
				if (item.Selected) ctx.Write("<li class=\"current\">");
				else ctx.Write("<li>");

				ctx.Write(String.Format(
					"<a href=\"{0}\" class=\"{1}\"><span class=\"li_padding\">{2}</span></a>\r\n",
					HttpUtil.Escape(item.Link), item.Class,
					HttpUtil.Escape(item.Caption)));
			}
		}

		public static WebList FromCategoryList(List<NewsgroupList.Category> list,
				NewsgroupList.Category selected, string linkPrefix)
		{
			WebList wl = new WebList();
			// Each category links to the prefix plus its ID and is marked current when it ==
			// selected, so a null selected marks none.
			foreach (NewsgroupList.Category cat in list)
				wl.Add("folder", cat.Name, linkPrefix + cat.ID, cat == selected);
			return wl;
		}
		
		public static WebList FromNewsgroupList(List<Newsgroup> list, Newsgroup selected, string linkPrefix)
		{
			WebList wl = new WebList();
			// The CSS class comes from WebNntpUtil per group, and the link is the prefix plus the
			// group name.
			foreach (Newsgroup ng in list)
				wl.Add(WebNntpUtil.GetNewsgroupClass(ng),
					ng.Name,
					linkPrefix + ng.Name,
					ng == selected);
			return wl;
		}
		
		private class Item
		{
			public string Class;
			public string Caption;
			public string Link;
			public bool Selected;
		}
	}
}
