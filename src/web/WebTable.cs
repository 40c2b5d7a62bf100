/*
 * Renders any list as an HTML table. Each column holds a caption, an optional width and a delegate
 * that turns an item into cell HTML. Print writes one header row, then one row per item, calling
 * the column delegates in the order the columns were added. The subclasses add their columns
 * inside their own Print override, using the context's localized captions, and then call
 * base.Print. Printing the same instance a second time therefore appends a second set of columns.
 * Some subclass constructors also register every item with WebCache.Instance.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;
using NntpApp.nntp;

namespace NntpApp.web
{
	/// <summary>
	/// Generic web table for any kind of class
	/// </summary>
	public class WebTable<T> : WebElement
	{
		/// <summary>
		/// Only the reference is stored, so changes to the caller's list before Print appear in the
		/// output.
		/// </summary>
		private List<T> list;
		private List<Column> columns = new List<Column>();
		
		public delegate string GetTextDlg(T item);
		public delegate bool GetSelectedDlg(T item);
		
		public WebTable(List<T> list)
		{
			this.list = list;
		}
		
		/// <summary>
		/// Cell text from the delegate, and the caption and width, are written as given without
		/// escaping, so delegates escape their own data.
		/// </summary>
		public void AddColumn(string caption, string width, GetTextDlg getText)
		{
			Column col = new Column();
			col.Caption = caption;
			col.Width = width;
			col.GetText = getText;
			columns.Add(col);
		}
		
		public void AddColumn(string caption, GetTextDlg getText)
		{
			AddColumn(caption, null, getText);
		}
		
		public void AddColumnImage(string caption, string width, GetTextDlg getImage)
		{
			// The image delegate returns an image name, which WebUtil.Image turns into markup each
			// time a cell is printed.
			AddColumn(caption, width, delegate(T item) {
				return WebUtil.Image(getImage(item));
			});
		}
		public void AddColumnImage(string caption, GetTextDlg getImage)
		{
			AddColumnImage(caption, null, getImage);
		}
		
		public void AddColumnCheckbox(string caption, GetTextDlg getID)
		{
			AddColumnCheckbox(caption, getID, null);
		}

		public void AddColumnCheckbox(string caption, GetTextDlg getID, GetSelectedDlg getSelected)
		{
			// Every checkbox uses the form field name ID, so a submit sends all checked IDs under
			// one name; the escaped ID is also the element id that label for attributes point to.
			AddColumn(caption, "20px", delegate(T item) {
				string id = getID(item);
				// An item with an empty ID gets an empty cell instead of a checkbox.
				if (StringUtil.IsEmpty(id)) return string.Empty;
				string id2 = HttpUtil.Escape(id);
				// Without a getSelected delegate, every box starts unchecked.
				bool sel = getSelected != null && getSelected(item);
				
				return "<input type=\"checkbox\" name=\"ID\" id=\"" + id2 + "\" value=\"" + id2 + "\"" +
					(sel ? " checked" : string.Empty) + ">";
			});
		}

		public override void Print(WebContext ctx)
		{
			ctx.Write("<table class=\"list\" border=\"0\" cellspacing=\"0\" cellpadding=\"3\" width=\"100%\"\">\r\n");
			
			// Columns
			ctx.Write("<thead>");
			ctx.Write("<tr>");
			foreach (Column col in columns) {
				if (col.Width != null)
					ctx.Write(String.Format("<th style=\"width: {1}\">{0}</th>", col.Caption, col.Width));
				else
					ctx.Write(String.Format("<th>{0}</th>", col.Caption));
			}
			ctx.Write("</tr>");
			ctx.Write("</thead>\r\n");
			
			// Items
			ctx.Write("<tbody>");
			// An empty list still prints the header row and an empty tbody.
			foreach (T item in list) {
				ctx.Write("<tr>");
				foreach (Column col in columns) {
					if (col.Width != null)
						ctx.Write("<td style=\"width: " + col.Width +"\"" + ">");
					else
						ctx.Write("<td>");
					ctx.Write(col.GetText(item));
					ctx.Write("</td>");
				}
				ctx.Write("</tr>");
			}
			ctx.Write("</tbody>\r\n");
			
			ctx.Write("</table>\r\n");
		}
		
		private class Column
		{
			public string Caption;
			public GetTextDlg GetText;
			public string Width;
		}
	}
	
	/// <summary>
	/// Table that shows articles in FileSearch
	/// </summary>
	class WebTableArticles : WebTable<Article>
	{
		/// <summary>
		/// Chooses per row between FormatDateYear and FormatDate for the date column.
		/// </summary>
		private bool dateYearFormat;
		
		public WebTableArticles(List<Article> articles, bool dateYearFormat)
			: base(articles)
		{
			this.dateYearFormat = dateYearFormat;
			
			// Every article goes into WebCache.Instance when the table is built, before any
			// printing.
			foreach (Article article in articles)
				WebCache.Instance.SetArticle(article);
		}
		
		public override void Print(WebContext ctx)
		{
			AddColumnCheckbox(string.Empty, delegate(Article article) {
				return article.ID;
			});
			AddColumnImage(string.Empty, "20px", delegate(Article article) {
				return WebNntpUtil.GetArticleIcon(article, true);
			});
			// The subject links to the article view only when the article has an ID; otherwise it
			// is plain escaped text.
			AddColumn(ctx.GetResource("File Search", "colfile_title"), delegate(Article article) {
				string id = article.ID;
				if (id != null)
					return WebUtil.Link(WebNntpUtil.LinkViewArticle(id), HttpUtil.Escape(article.Subject));
				else
					return HttpUtil.Escape(article.Subject);
			});
			AddColumn(ctx.GetResource("File Search", "colfile_author"), delegate(Article article) {
				// The author is cut to 15 characters for display, while the link still uses the
				// full name.
				return WebUtil.Nobr(WebUtil.Link(WebNntpUtil.LinkAuthor(article.Author),
					HttpUtil.Escape(WebUtil.LimitLength(article.Author, 15))));
			});
			AddColumn(ctx.GetResource("File Search", "colfile_size"), delegate(Article article) {
				return WebNntpUtil.FormatSize(article.Size);
			});
			AddColumn(ctx.GetResource("File Search", "colfile_date"), delegate(Article article) {
				return dateYearFormat ? WebNntpUtil.FormatDateYear(article.Date) :
					WebNntpUtil.FormatDate(article.Date);
			});
			base.Print(ctx);
		}
	}

	/// <summary>
	/// Table that shows filegroups in FileSearch
	/// </summary>
	public class WebTableFilegroups : WebTable<Filegroup>
	{
		private bool dateYearFormat;
		/// <summary>
		/// Set to false before Print to leave out the newsgroup column.
		/// </summary>
		public bool ShowColumnNewsgroup = true;
		
		public WebTableFilegroups(List<Filegroup> filegroups, bool dateYearFormat)
			: base(filegroups)
		{
			this.dateYearFormat = dateYearFormat;

			foreach (Filegroup fg in filegroups)
				WebCache.Instance.SetFilegroup(fg);
		}
		
		public override void Print(WebContext ctx)
		{
			AddColumnImage(string.Empty, "20px", delegate(Filegroup fg) {
				return WebNntpUtil.GetFilegroupIcon(fg);
			});
			AddColumn(ctx.GetResource("File Search", "colthread_title"), delegate(Filegroup fg) {
				return "<a href=\"" + WebNntpUtil.GetFilegroupLink(fg) + "\">" +
					HttpUtil.Escape(fg.Title) + "</a>";
			});
			if (ShowColumnNewsgroup)
				AddColumn(ctx.GetResource("File Search", "colthread_newsgroup"), delegate(Filegroup fg) {
					return WebNntpUtil.FormatNewsgroup(fg.Newsgroup);
				});
			AddColumn(ctx.GetResource("File Search", "colthread_size"), delegate(Filegroup fg) {
				return WebNntpUtil.FormatSize(fg.Size);
			});
			AddColumn(ctx.GetResource("File Search", "colthread_count"), delegate(Filegroup fg) {
				return fg.CountFiles.ToString();
			});
			// This unlabeled column links to the filegroup's info view only when IsNfo is set; the
			// next one links the rating image to the comments view only when rating stars exist.
			AddColumn(string.Empty, delegate(Filegroup fg) {
				return fg.IsNfo ? "<a href=\"/filegroup/" + fg.FilegroupID + "?view=info\">" +
					WebUtil.Image("comment.gif") + "</a>" : string.Empty;
			});
			AddColumn(string.Empty, delegate(Filegroup fg) {
				string stars = WebNntpUtil.GetFilegroupRatingStars(fg);
				if (StringUtil.IsEmpty(stars)) return string.Empty;
				return "<a href=\"/filegroup/" + fg.FilegroupID + "?view=comments\">" +
					WebUtil.Image(stars) + "</a>";
			});
			AddColumn(ctx.GetResource("File Search", "colthread_date"), delegate(Filegroup fg) {
				return dateYearFormat ? WebNntpUtil.FormatDateYear(fg.LastDate) :
					WebNntpUtil.FormatDate(fg.LastDate);
			});
			base.Print(ctx);
		}
	}

	/// <summary>
	/// Table that shows newsgroup selection in FileSearch
	/// </summary>
	public class WebTableNewsgroups : WebTable<Newsgroup>
	{
		public Newsgroup Selected = null;
		/// <summary>
		/// Both fields are optional; with GetLink null, WebUtil.Link receives a null link, and the
		/// row whose group equals Selected has its name underlined.
		/// </summary>
		public GetLinkDlg GetLink = null;
		
		public delegate string GetLinkDlg(Newsgroup ng);
		
		public WebTableNewsgroups(List<Newsgroup> list)
			: base(list)
		{
		}
		
		public override void Print(WebContext ctx)
		{
			AddColumnImage(string.Empty, "20px", delegate(Newsgroup ng) {
				return WebNntpUtil.GetNewsgroupIcon(ng);
			});
			AddColumn(ctx.GetResource("Newsgroup Tab", "col_name"), delegate(Newsgroup ng) {
				string link = null;
				if (GetLink != null) link = GetLink(ng);
				
				if (Selected != null && Selected == ng)
					return WebUtil.Link(link, "<u>" + HttpUtil.Escape(ng.Name) + "</u>");
				else
					return WebUtil.Link(link, HttpUtil.Escape(ng.Name));
			});
			base.Print(ctx);
		}
	}

	/// <summary>
	/// Table that shows the newsgroup list in Newsgroups
	/// </summary>
	public class WebTableSubscribeNewsgroups : WebTable<Newsgroup>
	{
		/// <summary>
		/// Optional delegate deciding which checkboxes start checked; null leaves all unchecked.
		/// </summary>
		public IsSelectedDlg IsSelected = null;
		
		public delegate bool IsSelectedDlg(Newsgroup ng);
		
		public WebTableSubscribeNewsgroups(List<Newsgroup> list)
			: base(list)
		{
		}
		
		public override void Print(WebContext ctx)
		{
			// The group name is both the checkbox id and the label's for target in the name
			// column, so clicking the name toggles the box.
			AddColumnCheckbox(string.Empty, delegate(Newsgroup ng) {
				return ng.Name;
			},
			delegate(Newsgroup ng) {
				return IsSelected != null && IsSelected(ng);
			});
			AddColumnImage(string.Empty, "20px", delegate(Newsgroup ng) {
				return WebNntpUtil.GetNewsgroupIcon(ng);
			});
			AddColumn(ctx.GetResource("Newsgroup Tab", "col_name"), delegate(Newsgroup ng) {
				return "<label for=\"" + HttpUtil.Escape(ng.Name) + "\">" +
					HttpUtil.Escape(ng.Name) + "</label>";
			});
			AddColumn(ctx.GetResource(string.Empty, "size"), "75px", delegate(Newsgroup ng) {
				const int maxBarWidth = 75;
				// The group size from NntpUtil is scaled as a percentage onto 75 pixels with
				// integer division: 40 gives 40 * 75 / 100 = 30 pixels.
				int barWidth = NntpUtil.GetNewsgroupSize(ng) * maxBarWidth / 100;
				return "<img src=\"/res/" + WebTheme.Current.ID + "/progressbar.png" +
					"\" width=\"" + barWidth + "\" height=\"12\">";
			});
			base.Print(ctx);
		}
	}
}
