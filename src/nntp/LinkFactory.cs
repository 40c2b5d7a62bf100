/*
 * Turns app-specific URLs into Link objects and builds Links for files, threads, searches,
 * newsgroups, views and account setup. Subclasses supply the URL scheme and the concrete Link
 * through CreateLink, and the static Instance must be set before parsing because URLPrefix reads
 * the scheme through it. ParseLink strips the scheme prefix, splits the rest as a UTF-8 query
 * string and dispatches on the first recognised key in a fixed order.
 */
using NntpApp.util;
using NntpApp.search;

namespace NntpApp.nntp
{
	/// <summary>
	/// Factory for creating links of the UI.
	/// </summary>
	public abstract class LinkFactory
	{
		public static LinkFactory Instance;

		public Link CreateLink(Link.TargetEnum target)
		{
			return CreateLink(target, null);
		
		}
		public abstract Link CreateLink(Link.TargetEnum target, SearchQuery query);
		
		public abstract string URLScheme
		{
			get;
		}
		
		/// <summary>
		/// Cached once for the whole process from the scheme of Instance at first use; assigning
		/// another Instance later does not change it.
		/// </summary>
		private static string urlprefix;
		
		private string URLPrefix
		{
			get {
				// For a scheme "abc" the prefix is "abc:?".
				if (urlprefix == null) urlprefix = Instance.URLScheme + ":?";
				return urlprefix;
			}
		}
		
		public virtual SearchQuery CreateDefaultQuery(string search)
		{
			return new SearchQuery(search);
		}
		
		/* Parses an URL of the format:
		 * 
		 * zalrador:?f=[ids]
		 * zalrador:?t=[ids]
		 * zalrador:?q=[searchtext]&qt=[querytarget]
		 * zalrador:?n=[newsgroup]
		 * zalrador:?v=[view]
		 * 
		 * [ids] is one ID or a list of IDs.
		 * dl=1 means that the link should start the download immediately.
		 * */
		public Link ParseLink(string link)
		{
			// Null or empty input gives null, and so does any link that lacks the prefix. The
			// input is trimmed first, and the prefix match is case-sensitive.
			if (StringUtil.IsEmpty(link)) return null;
			
			link = link.Trim();
			if (!link.StartsWith(URLPrefix)) return null;
			
			link = link.Substring(URLPrefix.Length);
			// Only the part after the prefix is parsed as the query string.
			Map<string, string> param = QueryStringParser.Parse(link, System.Text.Encoding.UTF8);
			
			return ParseLink(param);
		}
		
		public virtual Link ParseLink(Map<string, string> param)
		{
			// Only the presence of dl is checked, its value is never read, so dl=0 also starts a
			// download.
			bool startDownload = param.ContainsKey("dl");
			
			// Keys are tried in this order: f, t, qt, n, v, then user with password. A link
			// carrying both f and n becomes a file link.
			if (param.ContainsKey("f")) {
				long[] ids = Link.DecodeNumList(param["f"]);
				// An id list that decodes to nothing rejects the whole link.
				if (ids.Length == 0) return null;
				return NewFileLink(ids, startDownload);
				
			} else if (param.ContainsKey("t")) {
				long[] ids = Link.DecodeNumList(param["t"]);
				if (ids.Length == 0) return null;
				// The thumbnail form needs img, ng and title together, uses only the first id and
				// ignores dl.
				if (param.ContainsKey("img") && param.ContainsKey("ng") && param.ContainsKey("title")) {
					return NewThumbnailThreadLink(ids[0], param["ng"], param["title"]);
				} else {
					return NewThreadLink(ids[0], startDownload);
				}
				
			} else if (param.ContainsKey("qt")) {
				string target = param["qt"];
				string search = param["q"];
				// A qt value other than f, t or i, or a null q, gives null.
				if (target == "f" && search != null) {
					return NewSearchFileLink(search);
				} else if (target == "t" && search != null) {
					return NewSearchThreadLink(search);
				} else if (target == "i" && search != null) {
					return NewSearchImageLink(search);
				} else return null;
				
			} else if (param.ContainsKey("n")) {
				return NewNewsgroupLink(param["n"]);
			
			} else if (param.ContainsKey("v")) {
				// The whole parameter map, including v itself, is passed on as the view's
				// parameters.
				return NewViewLink(param["v"], param);
				
			} else if (param.ContainsKey("user") && param.ContainsKey("password")) {
				return NewConfigAccountLink(param["user"], param["password"]);
				
			} else {
				return null;
				
			}
		}
		
		public Link NewFileLink(long[] ids, bool startDownload)
		{
			// This method is also public, so it repeats the empty-list check for direct callers.
			if (ids.Length == 0) return null;
			Link link = CreateLink(Link.TargetEnum.File);
			link.ids = ids;
			link.StartDownload = startDownload;
			return link;
		}
		
		public Link NewThreadLink(long id, bool startDownload)
		{
			Link link = CreateLink(Link.TargetEnum.Thread);
			link.ids = new long[] { id };
			link.StartDownload = startDownload;
			link.Thumbnails = false;
			return link;
		}
		
		public Link NewThumbnailThreadLink(long id, string newsgroup, string title)
		{
			Link link = CreateLink(Link.TargetEnum.Thread);
			link.ids = new long[] { id };
			link.StartDownload = false;
			link.Thumbnails = true;
			link.Newsgroup = newsgroup;
			link.Title = title;
			return link;
		}
		
		public Link NewSearchAuthorLink(string author)
		{
			// The author name becomes a thread search through the query that NntpUtil builds.
			return NewSearchThreadLink(NntpUtil.GetUploaderQuery(author));
		}
		
		public Link NewSearchFileLink(string search)
		{
			return NewSearchFileLink(CreateDefaultQuery(search));
		}
		
		public Link NewSearchFileLink(SearchQuery query)
		{
			return CreateLink(Link.TargetEnum.SearchFile, query);
		}
		
		public Link NewSearchImageLink(string search)
		{
			return CreateLink(Link.TargetEnum.SearchImage, CreateDefaultQuery(search));
		}
		
		public Link NewSearchArticleLink(string search)
		{
			return CreateLink(Link.TargetEnum.SearchArticle, CreateDefaultQuery(search));
		}
		
		public Link NewSearchThreadLink(string search)
		{
			return NewSearchThreadLink(CreateDefaultQuery(search));
		}
		
		public Link NewSearchThreadLink(SearchQuery search)
		{
			return CreateLink(Link.TargetEnum.SearchThread, search);
		}
		
		public Link NewNewsgroupLink(string newsgroup)
		{
			Link link = CreateLink(Link.TargetEnum.Newsgroup);
			link.Newsgroup = newsgroup;
			return link;
		}
		
		public Link NewViewLink(string view, Map<string, string> viewParams)
		{
			Link link = CreateLink(Link.TargetEnum.View);
			link.View = view;
			link.ViewParams = viewParams;
			return link;
		}
		
		public Link NewConfigAccountLink(string user, string password)
		{
			Link link = CreateLink(Link.TargetEnum.ConfigAccount);
			link.User = user;
			link.Password = password;
			return link;
		}
	}
}
