/*
 * Prints a tab strip from the "tabcontrol" template. The Begin part comes first, then one part per
 * tab in insertion order, then End. Each tab's link, caption and optional class reach the template
 * as context values set just before its part prints.
 */
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Represents the html object that tabs use
	/// </summary>
	public class WebTabControl : WebElement
	{
		private List<Item> items = new List<Item>();
		
		public WebTabControl()
		{
		}
		
		public void Add(string link, string caption, bool isSelected)
		{
			Add(null, link, caption, isSelected);
		}

		public void Add(string cls, string link, string caption, bool isSelected)
		{
			Item item = new Item();
			item.Class = cls;
			item.Link = link;
			item.Caption = caption;
			item.Selected = isSelected;
			items.Add(item);
		}

		public override void Print(WebContext ctx)
		{
			Template tmpl = ctx.GetTemplate("tabcontrol");
			tmpl.Get("Begin").Print(ctx);
			
			foreach (Item item in items) {
				ctx.Set("TabLink", item.Link);
				ctx.Set("TabCaption", item.Caption);
				// A class picks Item or ItemSelected; a null class, which the three-argument Add
				// always passes, picks ItemNoIcon or ItemNoIconSelected and leaves TabClass
				// untouched.
				if (item.Class != null) {
					ctx.Set("TabClass", item.Class);
					tmpl.Get(item.Selected ? "ItemSelected" : "Item").Print(ctx);
				}
				else {
					tmpl.Get(item.Selected ? "ItemNoIconSelected" : "ItemNoIcon").Print(ctx);
				}
			}

			tmpl.Get("End").Print(ctx);
		}
		
		private class Item
		{
			public string Class;
			public string Link;
			public string Caption;
			public bool Selected;
		}
	}
}
