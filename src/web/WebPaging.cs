/*
 * Renders paging controls from the "paging" template. Callers add items (a caption with a value,
 * or an explicit link) and set SelectedItem. Print then emits optional previous/next links and a
 * window of up to eleven items around the selected one. When the window does not reach the first
 * or last item, that item is added with a "Skipped" part between. PrintItem depends on
 * itemSelected, itemNormal and selectedIdx, which only Print sets, so it must not run before
 * Print.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Displays controls for paging lists
	/// </summary>
	public class WebPaging : WebElement
	{
		public bool NoBox;
		public bool ShowPreviousNextLinks = true;
		private List<Item> items = new List<Item>();
		private string param;
		private string selectedItem;
		
		private WebElement itemSelected;
		private WebElement itemNormal;
		private int selectedIdx;
		
		public WebPaging(string param)
		{
			this.param = param;
		}
		
		public string SelectedItem {
			get { return selectedItem; }
			set { selectedItem = value; }
		}
		
		public void Add(string caption, string value)
		{
			Add(caption, value, null);
		}
		
		public void Add(string caption, string value, string link)
		{
			Item item = new Item();
			item.Caption = caption;
			item.Value = value;
			item.Link = link;
			items.Add(item);
		}
		
		public void Add(int value)
		{
			Add(value.ToString(), value.ToString());
		}
		
		public void AddNumPages(int pages)
		{
			for (int i = 1; i <= pages; i++)
				Add(i);
		}
		
		public override void Print(WebContext ctx)
		{
			if (items.Count == 0) return;
			
			Template tmpl = ctx.GetTemplate("paging");
			tmpl.Include(ctx, NoBox ? "BeginNoBox" : "Begin");
			
			// The item template parts are kept in fields so PrintItem can print them without
			// looking them up again.
			itemSelected = tmpl.Get("ItemSelected");
			itemNormal = tmpl.Get("Item");
			
			// Search selected item
			selectedIdx = 0;
			// A null or unmatched SelectedItem leaves index 0 selected; with duplicate values the
			// first match wins.
			if (selectedItem != null) {
				for (int i = 0; i < items.Count; i++)
					if (items[i].Value == selectedItem) {
						selectedIdx = i;
						break;
					}
			}
			
			if (ShowPreviousNextLinks) {
				if (selectedIdx > 0) {
					Item item = items[selectedIdx - 1];
					// The link is passed to the Previous part through the context value "link";
					// Next and each item overwrite the same value before their part prints.
					ctx.Set("link", GetLink(ctx, item));
					tmpl.Include(ctx, "Previous");
				}
				else {
					tmpl.Include(ctx, "NoPrevious");
				}
			}
			
			if (ShowPreviousNextLinks) {
				if (selectedIdx + 1 < items.Count) {
					Item item = items[selectedIdx + 1];
					ctx.Set("link", GetLink(ctx, item));
					tmpl.Include(ctx, "Next");
				}
				else {
					tmpl.Include(ctx, "NoNext");
				}
			}
			
			// Example: 20 items with selected index 10 give startIdx 5 and endIdx 16, printing
			// indexes 5 to 15; selected index 2 gives startIdx 0 and endIdx 8.
			int startIdx = Math.Max(selectedIdx - 5, 0);
			int endIdx = Math.Min(selectedIdx + 5 + 1, items.Count);
			
			if (startIdx > 0 && items.Count >= 1) {
				PrintItem(ctx, 0);
				tmpl.Include(ctx, "Skipped");
			}
			
			for (int i = startIdx; i < endIdx; i++)
				PrintItem(ctx, i);
			
			if (endIdx < items.Count && items.Count >= 1) {
				tmpl.Include(ctx, "Skipped");
				PrintItem(ctx, items.Count - 1);
			}
			
			tmpl.Include(ctx, NoBox ? "EndNoBox" : "End");
		}
		
		private string GetLink(WebContext ctx, Item item)
		{
			// Items without an explicit link reuse the current request parameters from ctx.Params
			// and append "&param=value" with the value escaped.
			if (item.Link != null)
				return item.Link;
			else
				return ctx.Params + "&" + param + "=" + HttpUtil.Escape(item.Value);
		}
		
		private void PrintItem(WebContext ctx, int idx)
		{
			Item item = items[idx];
			
			ctx.Set("link", GetLink(ctx, item));
			ctx.Set("caption", item.Caption);
			
			// Only the item at selectedIdx uses the ItemSelected part; first and last items
			// outside the window compare the same way.
			if (idx == selectedIdx)
				itemSelected.Print(ctx);
			else
				itemNormal.Print(ctx);
		}
		
		private class Item
		{
			public string Caption;
			public string Value;
			public string Link;
		}
	}
}
