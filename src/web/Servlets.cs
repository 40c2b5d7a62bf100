using System;
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.search;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
	/// <summary>
	/// Serves /res/&lt;theme ID&gt;/&lt;file&gt; from Resources.res (ResourceData): the file of the
	/// theme's namespace (the theme name), else the global one. No login needed, the login page
	/// uses them too.
	/// </summary>
	public class ResourceServlet : HttpServlet
	{
		public const string Prefix = "/res/";

		public override void Run(HttpRequest req, HttpResponse res)
		{
			string path = req.Path.Substring(Prefix.Length);
			int slash = path.IndexOf('/');
			WebTheme theme = (slash == -1) ? null : WebTheme.GetByID(StringUtil.ToInt(path.Substring(0, slash), -1));
			if (theme == null) {
				res.SetStatus(404, "Not found");
				return;
			}

			string name = URLEncoding.Decode(path.Substring(slash + 1));
			byte[] data = ResourceData.Instance.GetData(name, theme.Name);
			if (data == null) {
				res.SetStatus(404, "Not found");
				return;
			}

			res.Header["Content-Type"] = MimeType.GetByFilename(name);
			res.Header["Content-Length"] = data.Length.ToString();
			res.Header["Cache-Control"] = "max-age=3600";
			res.Stream.Write(data, 0, data.Length);
		}
	}

	/// <summary>
	/// Serves /redirect/?&lt;encoded URL&gt;: leaves the web interface for an outside web address
	/// (links found in texts, FindLinkUtil) without passing the local address on as referrer.
	/// Only http and https addresses are followed.
	/// </summary>
	public class RedirectServlet : HttpServlet
	{
		public const string Prefix = "/redirect/";

		public static string GetLink(string url)
		{
			return Prefix + "?" + URLEncoding.Encode(url);
		}

		public override void Run(HttpRequest req, HttpResponse res)
		{
			string url = URLEncoding.Decode(req.QueryString);
			if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
				res.SetStatus(404, "Not found");
				return;
			}

			string escaped = util.HttpUtil.Escape(url);
			res.Header["Content-Type"] = "text/html; charset=UTF-8";
			res.Writer.Write("<html><head><meta name=\"referrer\" content=\"no-referrer\">"
				+ "<meta http-equiv=\"refresh\" content=\"0; url=" + escaped + "\"></head>"
				+ "<body><a href=\"" + escaped + "\" rel=\"noreferrer\">" + escaped + "</a></body></html>");
		}
	}

	/// <summary>
	/// Serves /link/&lt;app link&gt; ("zalrador:?t=...", see LinkFactory): redirects to the page
	/// that shows what the link names. The link may arrive HTML-escaped (ViewSearch).
	/// </summary>
	public class LinkServlet : HttpServlet
	{
		public const string Prefix = "/link/";

		public override void Run(HttpRequest req, HttpResponse res)
		{
			string text = util.HttpUtil.DecodeEntities(req.RequestURI.Substring(Prefix.Length));
			Link link = LinkFactory.Instance.ParseLink(text);
			if (link == null) {
				res.SetStatus(404, "Not found");
				return;
			}

			res.SetStatus(302, "Found");
			res.Header["Location"] = GetPage(link);
		}

		private static string GetPage(Link link)
		{
			if (link.IsThreadLink)
				return "/filegroup/" + link.ID + (link.Thumbnails ? "?view=img" : string.Empty);
			if (link.IsFileLink) {
				if (link.IDs.Length == 1 && !link.StartDownload)
					return WebNntpUtil.LinkViewArticle(link.ID);
				// Several files, or a link that asks for the download: ZalraDorServlet starts it
				// (cmd=article.download) and the transfer list shows it.
				List<string> ids = new List<string>();
				foreach (long id in link.IDs)
					ids.Add("u" + id);
				return "/transferlist?cmd=article.download&ID=" + String.Join(",", ids.ToArray());
			}
			if (link.IsSearchThread)
				return GetSearch("filegroup", link);
			if (link.IsSearchFile || link.IsSearchArticle)
				return GetSearch("file", link);
			if (link.IsSearchImage)
				return GetSearch("img", link);
			if (link.IsNewsgroup)
				return "/newsgroup/" + link.Newsgroup;
			if (link.IsConfigAccount)
				return "/settings?page=account";
			return "/newsgroups";
		}

		private static string GetSearch(string type, Link link)
		{
			// a file or filegroup search link names the category it searches in
			SearchQueryNewsgroup query = link.SearchQuery as SearchQueryNewsgroup;
			string category = query != null && query.Newsgroup != null && query.Newsgroup.Name != null ? "&category=" + URLEncoding.Encode(query.Newsgroup.Name) : "";
			return "/search?type=" + type + "&q=" + URLEncoding.Encode(link.SearchQuery.SearchText) + category + "&search";
		}
	}
}
