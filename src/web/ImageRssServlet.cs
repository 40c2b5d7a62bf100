/*
 * Run checks the login, reads paging from the query and picks the thumbnail source by the first
 * parameter present: ng, cat, fg, then q. WriteFeed turns those thumbnails into RSS 2.0 with the
 * Media RSS namespace and writes it into the context's buffer, which Run sends with Flush. Each
 * thumbnail is also handed to ThumbnailServlet, so the feed's /t/ image addresses can be served.
 * Errors set a 403 or 404 status and return before anything is written.
 */
using System.Collections.Generic;
using System.Text;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.nntp.thumbnail;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
	/// <summary>
	/// Serves /imgrss: one page of thumbnails as a Media RSS feed, for image viewers that pick up
	/// the feed link of a page (SetRSSLink). The GetLink* methods build its addresses:
	/// ng=&lt;newsgroup&gt;&amp;date=&amp;page=, cat=&lt;category ID&gt;&amp;date=&amp;page=,
	/// fg=&lt;file group ID&gt;&amp;page= or q=&lt;image search&gt;&amp;page=.
	/// </summary>
	public class ImageRssServlet : HttpServlet
	{
		public const string Prefix = "/imgrss";

		/// <summary>
		/// Puts the feed link into the page header (variable rssLink of the page template).
		/// </summary>
		public static void SetRSSLink(WebContext ctx, string link)
		{
			ctx.SetNoEsc("rssLink", "<link rel=\"alternate\" type=\"application/rss+xml\" title=\"RSS\" id=\"gallery\" href=\""
				+ util.HttpUtil.Escape(link) + "\">");
		}

		public static string GetLinkNewsgroup(string newsgroup, int date, int page)
		{
			// Newsgroup names and search text are URL-encoded; the numeric parameters need no
			// encoding.
			return Prefix + "?ng=" + URLEncoding.Encode(newsgroup) + "&date=" + date + "&page=" + page;
		}

		public static string GetLinkCategory(int categoryID, int date, int page)
		{
			return Prefix + "?cat=" + categoryID + "&date=" + date + "&page=" + page;
		}

		public static string GetLinkFilegroup(long filegroupID, int page)
		{
			return Prefix + "?fg=" + filegroupID + "&page=" + page;
		}

		public static string GetLinkSearch(string query, int page)
		{
			return Prefix + "?q=" + URLEncoding.Encode(query) + "&page=" + page;
		}

		public override void Run(HttpRequest req, HttpResponse res)
		{
			if (!WebSession.CheckLogin(req, res)) {
				res.SetStatus(403, "Forbidden");
				return;
			}

			WebContext ctx = ZalraDorServlet.GetContext(req, res);
			res.Header["Content-Type"] = "application/rss+xml; charset=UTF-8";

			// A missing or non-positive page becomes 1. For example, page 3 with 20 thumbnails per
			// page gives offset 40.
			int page = System.Math.Max(1, ctx.GetParamInt("page", 1));
			int count = AppConfig.Instance.GetThumbnailsPerPageWeb();
			int offset = (page - 1) * count;
			int date = ctx.GetParamInt("date", 0);

			string title;
			List<Thumbnail> thumbnails;
			// A request holding both ng and cat is served as a newsgroup. q must be non-empty,
			// while the others only need to be present.
			if (ctx.IsParam("ng")) {
				title = ctx.GetParam("ng");
				thumbnails = ViewNewsgroup.GetThumbnails(title, date, offset, count).Thumbnails;
			}
			else if (ctx.IsParam("cat")) {
				int categoryID = ctx.GetParamInt("cat", -1);
				// A category ID is looked up among the subscribed categories first, then among the
				// system ones; if neither has it, the result is 404.
				NewsgroupList.Category category = NewsgroupList.Subscribed.FindCategoryByID(categoryID);
				if (category == null)
					category = SystemCategory.GetByInternalID(categoryID);
				if (category == null) {
					res.SetStatus(404, "Not found");
					return;
				}
				CategoryNewsgroup newsgroup = new CategoryNewsgroup(category);
				title = category.Name;
				if (newsgroup.IsSystemCategory)
					thumbnails = ViewNewsgroup.GetThumbnailsSystem(newsgroup.GetSystemCategory(), date, offset, count).Thumbnails;
				else
					thumbnails = ViewNewsgroup.GetThumbnailsVirtual(newsgroup, date, offset, count).Thumbnails;
			}
			else if (ctx.IsParam("fg")) {
				// A non-numeric fg becomes 0. An unknown file group still yields a feed, titled
				// with the ID.
				long filegroupID = StringUtil.ToLong(ctx.GetParam("fg"), 0);
				Filegroup fg = WebCache.Instance.GetFilegroup(filegroupID);
				title = (fg != null) ? fg.Title : filegroupID.ToString();
				thumbnails = ViewFilegroup.GetThumbnails(filegroupID, offset, count).Thumbnails;
			}
			else if (StringUtil.IsNotEmpty(ctx.GetParam("q"))) {
				title = ctx.GetParam("q");
				// Search takes the page number rather than offset and count.
				thumbnails = ViewSearch.SearchImages(ctx, title, page).Thumbnails;
			}
			else {
				res.SetStatus(404, "Not found");
				return;
			}

			// Output stays buffered until Flush. Every error path above returns before writing, so
			// those responses carry only the status.
			WriteFeed(ctx, title, thumbnails);
			ctx.Flush();
		}

		/// <summary>
		/// Addresses in the feed are absolute, built from the request's Host header.
		/// </summary>
		private static void WriteFeed(WebContext ctx, string title, List<Thumbnail> thumbnails)
		{
			string host = ctx.Request.Header["Host"];
			// Without a Host header the base stays empty and the feed's addresses remain relative.
			// The scheme is always http.
			string baseUrl = StringUtil.IsNotEmpty(host) ? "http://" + host : string.Empty;

			StringBuilder buf = new StringBuilder();
			buf.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
			buf.Append("<rss version=\"2.0\" xmlns:media=\"http://search.yahoo.com/mrss/\">\r\n<channel>\r\n");
			buf.Append("<title>" + Esc(title) + "</title>\r\n");
			buf.Append("<link>" + Esc(baseUrl + ctx.Request.RequestURI) + "</link>\r\n");
			buf.Append("<description>" + Esc(title) + "</description>\r\n");
			foreach (Thumbnail thumbnail in thumbnails) {
				// Registering here is what lets ThumbnailServlet answer the media:thumbnail
				// address below.
				ThumbnailServlet.Instance.AddThumbnail(thumbnail);
				string link = Esc(baseUrl + WebNntpUtil.LinkViewArticle(thumbnail.FileID));
				buf.Append("<item>\r\n");
				buf.Append("<title>" + Esc(WebThumbnails.GetTitle(thumbnail)) + "</title>\r\n");
				buf.Append("<link>" + link + "</link>\r\n");
				// The guid is the bare file ID, so it is marked as not being a link.
				buf.Append("<guid isPermaLink=\"false\">" + thumbnail.FileID + "</guid>\r\n");
				buf.Append("<media:thumbnail url=\"" + Esc(baseUrl + ThumbnailServlet.GetLink(thumbnail.FileID)) + "\"/>\r\n");
				// media:content reuses the item link, the article view page, not the image itself.
				buf.Append("<media:content url=\"" + link + "\"/>\r\n");
				buf.Append("</item>\r\n");
			}
			buf.Append("</channel>\r\n</rss>\r\n");
			ctx.Write(buf.ToString());
		}

		private static string Esc(string s)
		{
			return util.HttpUtil.Escape(s);
		}
	}
}
