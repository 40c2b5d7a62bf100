/*
 * Renders an HTML select element whose options come from entries added in order. FindSelected
 * copies the submitted request parameter of the same name into SelectedID, and Print then marks
 * the option whose ID equals it. FindSelected must therefore run before Print for a posted choice
 * to stay selected.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// HTML form element that displays a combo box with a list
	/// of items, an can submit a value
	/// </summary>
	public class WebComboBox : WebElement
	{
		private string name;
		private List<Entry> entries = new List<Entry>();
		public string SelectedID;
		
		public WebComboBox(string name)
		{
			this.name = name;
		}
		
		public void FindSelected(WebContext ctx)
		{
			SelectedID = ctx.Request.Params.Get(name);
		}

		public void AddEntry(string ID, string caption)
		{
			entries.Add(new Entry(ID, caption));
		}
		
		public override void Print(WebContext ctx)
		{
			ctx.Write("<select name=\"" + name + "\" id=\"" + name + "\">\r\n");
			
			foreach (Entry entry in entries) {
				// IDs are compared before escaping; if SelectedID is null or matches no entry, no
				// option carries selected and the browser shows the first one.
				string s = entry.ID == SelectedID ? "selected " : string.Empty;
				ctx.Write(String.Format(
					"<option {2}value=\"{0}\">{1}</option>\r\n",
					HttpUtil.Escape(entry.ID), HttpUtil.Escape(entry.Caption), s));
			}
			
			ctx.Write("</select>\r\n");
		}
		
		private class Entry
		{
			public string ID;
			public string Caption;
			
			public Entry(string id, string caption)
			{
				ID = id;
				Caption = caption;
			}
		}
	}
}
