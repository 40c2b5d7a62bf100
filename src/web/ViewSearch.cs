using System;
using System.Collections.Generic;
using NntpApp.util;
using NntpApp.nntp;
using NntpApp.nntp.config;
using NntpApp.nntp.thumbnail;
using NntpApp.nntp.server;

namespace NntpApp.web
{
	public class ViewSearch : WebPage
	{
		public class ImageSearchResult
		{
			public List<Thumbnail> Thumbnails;
			public int NumTotalFound;
		}

		public ViewSearch()
		{
		}

		override public void Print(WebContext ctx)
		{
			Title = ctx.GetResource("Toolbar", "bSearch");
			SelectedTab = SelectedTabEnum.Search;

			InitContentBox(ctx);

			String type = ctx.GetParam("type");
			String search = ctx.GetParam("q");

			// Filegroup is the default type. GetSearchTypeTabs applies the same default so that
			// the selected tab matches.
			if (StringUtil.IsEmpty(type))
				type = "filegroup";

			if (StringUtil.IsNotEmpty(search))
				Title += ": " + search;

			Template tpl = ctx.GetTemplate("search");

			ctx.Set("searchType", GetSearchTypeTabs(ctx));

			WebComboBox wc = GetCategoriesCombo(ctx, false);
			wc.FindSelected(ctx);
			ctx.Set("category", wc);
			ctx.Set("search", search);

			// This runs before any search. A single token with one of these prefixes throws a
			// redirect instead of producing results.
			CheckRedirectSearch(ctx, search);

			// actual searching content
			if (StringUtil.IsNotEmpty(search) && ctx.IsParam("search"))
			{
				if (type == "filegroup")
				{
					// ctx.Params holds the base URL that result links such as paging extend, so it
					// must carry the type and escaped query.
					ctx.Params = "/search?type=filegroup&q=" + HttpUtil.Escape(search) + "&search";
					ctx.Set("results", DoSearchFilegroups(ctx, search, ctx.GetParam("category")));
				}
				else if (type == "img")
				{
					ctx.Params = "/search?type=img&q=" + HttpUtil.Escape(search) + "&search";
					ctx.Set("results", DoSearchImages(ctx, search));
				}
				else if (type == "file")
				{
					ctx.Params = "/search?type=file&q=" + HttpUtil.Escape(search) + "&search";
					ctx.Set("results", DoSearchFiles(ctx, search, ctx.GetParam("category")));
				}
			}

			ctx.Set("type", type);

			if (type == "img")
				Add(tpl.Get("Image Search")); // special form for images
			else
				Add(tpl.Get("Main"));

			base.Print(ctx);
		}

		private void CheckRedirectSearch(WebContext ctx, String search)
		{
			if (StringUtil.IsNotEmpty(search))
			{
				search = search.Trim();

				if (!ContainsWhitespace(search))
				{
					if (search.StartsWith("zalrador:"))
						throw new WebRedirect("/link/" + HttpUtil.Escape(search));
					else if (search.StartsWith("alt.binaries."))
						throw new WebRedirect("/newsgroup/" + HttpUtil.Escape(search));
				}
			}
		}

		private static bool ContainsWhitespace(String str)
		{
			foreach (char c in str)
			{
				if (Char.IsWhiteSpace(c))
					return true;
			}

			return false;
		}

		private WebElement DoSearchFilegroups(WebContext ctx, String query, String category)
		{
			if (StringUtil.IsEmpty(query))
				return null;

			// An empty category becomes "ALL", the same ID as the first combo entry.
			if (StringUtil.IsEmpty(category))
				category = "ALL";

			List<Filegroup> filegroups = new List<Filegroup>();

			bool limitedResults;

			using (RpcClient rpcClient = new RpcClient(RpcClient.ServerType.SearchAnonymous))
			{
				rpcClient.SearchFilegroupsVirtual(query,
					NewsgroupList.Subscribed.FindCategoryByName(category), false, out limitedResults, false,
					delegate(Filegroup filegroup) { filegroups.Add(filegroup); });
			}

			// we filter the articles after we have received the response
			// because the server might have been out of date as a result
			// of articles being deleted. In that case we need to filter 
			// the responses. If filtering on server side we had blank results.
			FilterSearchResults filter = new FilterSearchResults();
			filegroups = filter.FilterFilegroups(filegroups);

			// there are filegroups, but they don't match any of the allowed
			// newsgroups. so just tell user no results were found.
			if (filegroups.Count == 0)
				return NoResults(ctx, query);

			return new WebTableFilegroups(filegroups, true);
		}

		private WebElement DoSearchFiles(WebContext ctx, String query, String category)
		{
			if (StringUtil.IsEmpty(query))
				return null;

			if (StringUtil.IsEmpty(category))
				category = "ALL";

			List<Article> files = new List<Article>();
			using (RpcClient rpcClient = new RpcClient(RpcClient.ServerType.SearchAnonymous))
			{
				rpcClient.SearchFilesVirtual(query,
					NewsgroupList.Subscribed.FindCategoryByName(category), false, false,
					delegate(Article article) { files.Add(article); });
			}

			// we filter the articles after we have received the response
			// because the server might have been out of date as a result
			// of articles being deleted. In that case we need to filter 
			// the responses. If filtering on server side we had blank results.
			FilterSearchResults filter = new FilterSearchResults();
			files = filter.FilterArticles(files);

			// there is articles, but they don't match any of the allowed
			// newsgroups. so just tell user no results were found.
			if (files.Count == 0)
				return NoResults(ctx, query);

			// exceptional toolbar with a RESPONSE column (so dirty name column)
			this.Toolbar = new WebToolbarArticles(ctx);

			return new WebTableArticles(files, true);
		}

		private WebElement DoSearchImages(WebContext ctx, String query)
		{
			int thumbnailsPerPage = AppConfig.Instance.GetThumbnailsPerPageWeb();
			// Any page value below 1, or an unparsable one, becomes page 1.
			int page = Math.Max(1, StringUtil.ToInt(ctx.GetParam("page"), 1));

			ImageSearchResult result = SearchImages(ctx, query, page);

			if (result.Thumbnails.Count == 0)
				return new TemplateElementTextEsc(ctx.GetResource("Image Search", "no_results"));

			WebPaging paging = new WebPaging("page");
			paging.SelectedItem = page.ToString();
			// Rounds up the page count. For example, 45 results at 20 per page give 3 pages.
			paging.AddNumPages((result.NumTotalFound + thumbnailsPerPage - 1) / thumbnailsPerPage);
			paging.NoBox = true;

			ctx.Set("paging", paging);
			ctx.Set("thumbnails", new WebThumbnails(result.Thumbnails));

			ImageRssServlet.SetRSSLink(ctx, ImageRssServlet.GetLinkSearch(query, page));

			return ctx.GetTemplate("search").Get("Image Search Results");
		}

		/// <summary>
		/// Perform actual server search.
		/// </summary>
		public static ImageSearchResult SearchImages(WebContext ctx, String query, int page)
		{
			int thumbnailsPerPage = AppConfig.Instance.GetThumbnailsPerPageWeb();
			// The range is zero-based and ends just past the page. For example, page 3 at 20 per
			// page requests 40 to 60.
			int offStart = (page - 1) * thumbnailsPerPage;
			int offEnd = page * thumbnailsPerPage;

			// The key includes the query and the range, so each page of each query is cached
			// separately.
			String cacheKey = "search_img:" + query + ":" + offStart + ":" + offEnd;
			ImageSearchResult result = WebCache.Instance.Get(cacheKey, delegate()
			{
				ImageSearchResult tmpResult = new ImageSearchResult();
				tmpResult.Thumbnails = new List<Thumbnail>();

				ReceiveThumbnailDlg receiveThumbnail = delegate(object param, Thumbnail thumbnail, int totalCountThumbnails)
				{
					// Thumbnails without content are dropped. Returning true lets the server keep
					// sending the rest.
					if (thumbnail != null && thumbnail.Content != null && thumbnail.Content.Length > 0)
						tmpResult.Thumbnails.Add(thumbnail);
					return true;
				};

				using (RpcClient rpcClient = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
				{
					rpcClient.SearchThumbnails(query,
						offStart, offEnd,
						out tmpResult.NumTotalFound, receiveThumbnail, null);
				}

				return tmpResult;
			});

			return result;
		}

		/**
		 * Returns combo box for newsgroup categories
		 */
		public static WebComboBox GetCategoriesCombo(WebContext ctx, bool shortVersion)
		{
			// combobox for category search
			WebComboBox wc = new WebComboBox("category");

			String resNameKey = "ALL";
			String resName = ctx.GetResource("Newsgroup Category", resNameKey);
			// The short label is used when it exists, and otherwise the full label.
			resName = ctx.GetResource("Newsgroup Category", resNameKey + ".short", resName);
			wc.AddEntry("ALL", resName);

			// filtered subscribed categories
			foreach (NewsgroupList.Category category in NewsgroupList.Subscribed.CategoriesFiltered)
				wc.AddEntry(category.Name, category.Name);

			return wc;
		}

		private WebTabControl GetSearchTypeTabs(WebContext ctx)
		{
			String type = ctx.GetParam("type");

			if (StringUtil.IsEmpty(type))
				type = "filegroup";

			WebTabControl wt = new WebTabControl();

			wt.Add("tabnav-folder", "javascript:switchView('filegroup')", ctx.GetResource("File Search", "radioTypeThreads"), type == "filegroup");
			wt.Add("tabnav-data", "javascript:switchView('file')", ctx.GetResource("File Search", "radioTypeFiles"), type == "file");

			// The image tab is only offered when the erotic filter is off.
			if (!AppConfig.Instance.GetFilterErotic())
			{
				wt.Add("tabnav-picture", "javascript:switchView('img')", ctx.GetResource("Search", "tabImages"), type == "img");
			}

			return wt;
		}

		private WebElement NoResults(WebContext ctx, String searchText)
		{
			Template tpl = ctx.GetTemplate("search");

			ctx.Set("no_results1", ctx.GetResource("No Search Results", "label1").Replace("#search#", searchText));
			ctx.Set("no_results2", ctx.GetResource("No Search Results", "label2"));

			String str = ctx.GetResource("No Search Results", "linkLabel1");
			String examplesearch = ctx.GetResource("No Search Results", "example_search");

			// In the resource text, "{" and "}" mark where the example search link opens and
			// closes. The text is then set without escaping so the tags survive.
			str = str.Replace("{", "<a href=\"/search?q=" + URLEncoding.Encode(examplesearch) + "&type=filegroup&category=MOVIE&search\">");
			str = str.Replace("}", "</a>");
			ctx.SetNoEsc("no_results3", str);

			return tpl.Get("No Results");
		}
	}
}
