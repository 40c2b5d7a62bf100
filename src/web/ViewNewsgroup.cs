/*
 * Renders one newsgroup page in one of four views: latest filegroups, top filegroups, files or
 * image thumbnails. The target can be a plain newsgroup, a category newsgroup that spans the
 * subscribed newsgroups of a category, or a system category. The constructor classifies the target
 * once, and every fetch then branches three ways on that state: system category first, then
 * category, then plain name. Print resolves the view from the request, the stored setting or a
 * default, saves it back, and fills template sections. The data comes from RpcClient calls wrapped
 * in WebCache lookups, keyed by strings that encode every query parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;

using NntpApp.nntp;
using NntpApp.util;
using NntpApp.nntp.thumbnail;
using NntpApp.nntp.server;

namespace NntpApp.web
{
	public class ViewNewsgroup : WebElement
	{
		/// <summary>
		/// View identifiers double as the "view" query value, the saved per-newsgroup setting and,
		/// for files and images, the context key that carries the built table.
		/// </summary>
		private const string ViewTopFilegroups = "top_filegroups";
		private const string ViewNewFilegroups = "new_filegroups";
		private const string ViewFiles = "files";
		private const string ViewImages = "images";

		/// <summary>
		/// Set once in the constructor; newsgroupName, isCategory and systemCategory are derived
		/// from it there and never change afterwards.
		/// </summary>
		private Newsgroup newsgroup;
		private bool isCategory;
		private string newsgroupName;

		/// <summary>
		/// Stays null unless the newsgroup is a category that reports itself as a system category.
		/// A non-null value takes priority over isCategory in every fetch method.
		/// </summary>
		private SystemCategory systemCategory;

		/// <summary>
		/// Resolves the name before delegating, so the other constructor always receives a non-null
		/// Newsgroup.
		/// </summary>
		public ViewNewsgroup(string newsgroupName)
			: this(FindNewsgroup(newsgroupName))
		{
		}

		public ViewNewsgroup(Newsgroup newsgroup)
		{
			this.newsgroup = newsgroup;
			this.newsgroupName = newsgroup.Name;
			// The three-way choice between system category, category and plain group is made here
			// and reused by every later fetch.
			this.isCategory = (newsgroup is CategoryNewsgroup);
			if (this.isCategory)
			{
				CategoryNewsgroup ng = (CategoryNewsgroup)newsgroup;
				if (ng.IsSystemCategory)
					this.systemCategory = ng.GetSystemCategory();
			}
		}

		/// <summary>
		/// Looks in subscribed groups first, then in all groups. If neither has the name, it builds
		/// a bare Newsgroup carrying only the name, so an unknown name still yields a page.
		/// </summary>
		private static Newsgroup FindNewsgroup(string newsgroupName)
		{
			Newsgroup newsgroup = NewsgroupList.Subscribed.Find(newsgroupName);
			if (newsgroup != null)
				return newsgroup;
			newsgroup = NewsgroupList.AllGroups.Find(newsgroupName);
			if (newsgroup != null)
				return newsgroup;
			newsgroup = new Newsgroup();
			newsgroup.Name = newsgroupName;
			return newsgroup;
		}

		/// <summary>
		/// Sets the image RSS link only when the resolved view is images. It picks the date the
		/// same way GetImages does, taking the first overview date when none is given, and returns
		/// without a link when no dates exist.
		/// </summary>
		public void InitRSSLink(WebContext ctx)
		{
			string view = ctx.GetParam("view");
			if (StringUtil.IsEmpty(view))
				view = GetView(newsgroup);
			if (view == ViewNewsgroup.ViewImages)
			{
				int date = ctx.GetParamInt("date", 0);
				if (date <= 0)
				{
					List<ThumbnailOverview> dateList = GetThumbnailOverviews();
					if (dateList.Count == 0)
						return;
					date = dateList[0].Date;
				}
				int pageNum = ctx.GetParamInt("page", 1);
				if (isCategory)
					ImageRssServlet.SetRSSLink(ctx, ImageRssServlet.GetLinkCategory(((CategoryNewsgroup)newsgroup).Category.ID, date, pageNum));
				else
					ImageRssServlet.SetRSSLink(ctx, ImageRssServlet.GetLinkNewsgroup(newsgroupName, date, pageNum));
			}
		}

		public override void Print(WebContext ctx)
		{
			Template template = ctx.GetTemplate("newsgroup");
			string view = ctx.GetParam("view");
			if (StringUtil.IsEmpty(view))
				view = GetView(newsgroup);
			// Saving the resolved view makes it the default the next time this newsgroup is opened
			// without a view parameter.
			AppConfig.Instance.SetWebNewsgroupView(newsgroup, view);

			ctx.Set("viewTab", GetViewTab(ctx, newsgroup, view));

			template.Include(ctx, "Begin");
			// An unrecognised view value matches no branch, so only the Begin and End sections are
			// rendered.
			if (view == ViewNewsgroup.ViewTopFilegroups || view == ViewNewsgroup.ViewNewFilegroups)
			{
				GetFilegroupsTable(ctx, view);
				template.Include(ctx, "Filegroups");
			}
			else if (view == ViewNewsgroup.ViewImages)
			{
				// GetImages returns null when the newsgroup has no thumbnail dates, which selects
				// the ImagesEmpty section.
				WebElement table = GetImages(ctx);
				if (table != null)
				{
					ctx.Set(ViewNewsgroup.ViewImages, table);
					template.Include(ctx, "Images");
				}
				else
					template.Include(ctx, "ImagesEmpty");
			}
			else if (view == ViewNewsgroup.ViewFiles)
			{
				WebElement table = GetFiles(ctx);
				ctx.Set(ViewNewsgroup.ViewFiles, table);
				template.Include(ctx, "Files");
			}
			template.Include(ctx, "End");
		}

		/// <summary>
		/// A view saved through SetWebNewsgroupView takes precedence. GetDefaultView is only
		/// consulted when nothing has been stored for this newsgroup.
		/// </summary>
		private string GetView(Newsgroup ng)
		{
			string view = AppConfig.Instance.GetWebNewsgroupView(ng);
			if (view == null)
				view = GetDefaultView(ng);
			return view;
		}

		/// <summary>
		/// A category defaults to images only when IsViewImages approves. A plain group defaults to
		/// images when it has files and thumbnails enabled; otherwise it defaults to top
		/// filegroups.
		/// </summary>
		private string GetDefaultView(Newsgroup ng)
		{
			if (isCategory)
			{
				if (IsViewImages())
					return ViewNewsgroup.ViewImages;
				else
					return ViewNewsgroup.ViewTopFilegroups;
			}

			if (ng.NumFiles > 0 && ng.Thumbnails)
				return ViewNewsgroup.ViewImages;
			else if (ng.NumFileGroups > 0)
				return ViewNewsgroup.ViewTopFilegroups;
			else
				return ViewNewsgroup.ViewTopFilegroups;
		}

		/// <summary>
		/// Both filegroup tabs are always shown. The files and images tabs appear only when
		/// IsViewFiles or IsViewImages allows them, and the tab matching the current view is marked
		/// selected.
		/// </summary>
		private WebTabControl GetViewTab(WebContext ctx, Newsgroup ng, string view)
		{
			WebTabControl tab = new WebTabControl();
			tab.Add(Link(ViewNewFilegroups), ctx.GetResource("Newsgroup Tab", "tabFilegroupLatest"), view == ViewNewFilegroups);
			tab.Add(Link(ViewTopFilegroups), ctx.GetResource("Newsgroup Tab", "tabFilegroupTop"), view == ViewTopFilegroups);
			if (IsViewFiles())
				tab.Add(Link(ViewFiles), ctx.GetResource("Newsgroup Tab", "tabFiles"), view == ViewFiles);
			if (IsViewImages())
				tab.Add(Link(ViewImages), ctx.GetResource("Newsgroup Tab", "tabImages"), view == ViewImages);

			return tab;
		}

		/// <summary>
		/// Categories never get a files tab. Plain groups get one only while Activity is below
		/// 200,000.
		/// </summary>
		private bool IsViewFiles()
		{
			if (isCategory)
				return false;
			else
				return newsgroup != null && newsgroup.Activity < 1000L * 200;
		}
		private bool IsViewImages()
		{
			if (isCategory)
			{
				CategoryNewsgroup catNg = (CategoryNewsgroup)newsgroup;
				if (systemCategory != null)
				{
					// A system category shows images only when it is the erotic-image category,
					// whatever its member newsgroups contain.
					return systemCategory == SystemCategory.BinaryEroticImage;
				}

				// virtual newsgroup
				int numNo = 0;
				int numYes = 0;
				foreach (Newsgroup ng in NewsgroupList.Subscribed.GetNewsgroupsForCategory(catNg.Category))
				{
					if (ng.Thumbnails && ng.NumFiles > 0)
						numYes++;
					else
						numNo++;
				}
				// Images win only if at least one member qualifies and qualifying members are not
				// outnumbered. With 2 yes and 2 no the result is true; with 1 yes and 2 no it is
				// false.
				return (numYes > 0 && !(numYes < numNo));
			}
			else
			{
				return newsgroup.Thumbnails && newsgroup.NumFiles > 0;
			}
		}
		/// <summary>
		/// Produces a query-only link, so the browser keeps the current path and changes only the
		/// view parameter.
		/// </summary>
		private string Link(string view)
		{
			return "?view=" + HttpUtil.Escape(view);
		}

		private void GetFilegroupsTable(WebContext ctx, string view)
		{
			int pageNum = ctx.GetParamInt("page", 1);
			// Fixed page size of 500. Page 3 starts at offset (3 - 1) * 500 = 1000.
			int n = 500;
			int first = (pageNum - 1) * n;
			RpcClient.GroupThreadsResult groupResult;
			if (systemCategory != null)
				groupResult = GetFilegroupsSystem(systemCategory, view, first, n);
			else if (isCategory)
				groupResult = GetFilegroupsVirtual(newsgroup, view, first, n);
			else
				groupResult = GetFilegroups(newsgroupName, view, first, n);

			// Rounds up: 1001 threads give (1001 + 499) / 500 = 3 pages, while exactly 1000 give
			// 2.
			int pageCount = (groupResult.NumThreads + n - 1) / n;

			WebPaging paging = new WebPaging("page");
			paging.SelectedItem = pageNum.ToString();
			for (int i = 0; i < pageCount; i++)
				paging.Add((i + 1).ToString(), (i + 1).ToString(), "?view=" + view + "&page=" + (i + 1));
			ctx.Set("linkPage", paging);

			WebTableFilegroups table = new WebTableFilegroups(groupResult.Threads, false);
			// Shows the newsgroup column only for categories, whose rows come from several groups.
			table.ShowColumnNewsgroup = isCategory;
			ctx.Set("table", table);
		}

		private RpcClient.GroupThreadsResult GetFilegroups(
			string newsgroup, string view, int offset, int count)
		{
			// The view, group, offset and count all go into the key, so each page of each view is
			// stored separately.
			string key = "newsgroup_filegroups:" + view + ":" + newsgroup + ":" + offset + ":" + count;
			return WebCache.Instance.Get<RpcClient.GroupThreadsResult>(key, delegate()
			{
				using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous))
				{
					// The last argument selects latest ordering when the view is new_filegroups
					// and top ordering otherwise. The returned list is then reversed in place
					// before it is handed back.
					RpcClient.GroupThreadsResult r = client.GetGroupThreads(newsgroup, "end", offset, count, view == ViewNewFilegroups);
					r.Threads.Reverse();
					return r;
				}
			});
		}

		private RpcClient.GroupThreadsResult GetFilegroupsVirtual(
			Newsgroup virtualNewsgroup, string view, int offset, int count)
		{
			List<Newsgroup> newsgroups = NewsgroupList.Subscribed.GetNewsgroupsForCategory(((CategoryNewsgroup)virtualNewsgroup).Category);
			// Sorting by activity fixes the member order. That order feeds both the names sent to
			// the server and the order-sensitive hash in the key.
			newsgroups.Sort(new Newsgroup.SortActivity());
			if (newsgroups.Count == 0) return RpcClient.GroupThreadsResult.Empty();
			// The key includes a hash of the member list, so adding or removing a subscribed group
			// in the category produces a new key instead of reusing the old result.
			string key = "newsgroup_filegroups_v:" + view + ":" + virtualNewsgroup.Name + ":" + GetNewsgroupListHash(newsgroups) + ":" + offset + ":" + count;

			return WebCache.Instance.Get<RpcClient.GroupThreadsResult>(key, delegate()
			{
				List<String> names = new List<string>();
				foreach (Newsgroup ng in newsgroups)
					names.Add(ng.Name);
				using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous))
				{
					RpcClient.GroupThreadsResult r = client.GetGroupThreadsVirtual(names, "end", offset, count, view == ViewNewFilegroups);
					r.Threads.Reverse();
					return r;
				}
			});
		}

		private RpcClient.GroupThreadsResult GetFilegroupsSystem(
			SystemCategory sysCat, string view, int offset, int count)
		{
			// Returns an empty result when no system category is given, without a lookup or server
			// call.
			if (sysCat == null) return RpcClient.GroupThreadsResult.Empty();
			string key = "newsgroup_filegroups_s:" + view + ":" + sysCat.ID + ":" + offset + ":" + count;
			return WebCache.Instance.Get<RpcClient.GroupThreadsResult>(key, delegate()
			{
				using (RpcClient client = RpcClient.SearchAnonymous())
				{
					RpcClient.GroupThreadsResult r = client.GetGroupThreadsSystem(sysCat, "end", offset, count, view == ViewNewFilegroups);
					r.Threads.Reverse();
					return r;
				}
			});
		}

		/// <summary>
		/// h1 sums the name hashes and does not depend on order. h2 hashes the names joined with
		/// dots, so it does depend on order. XOR-ing them yields one long for cache keys.
		/// </summary>
		private static long GetNewsgroupListHash(List<Newsgroup> list)
		{
			long h1 = 0;
			foreach (Newsgroup ng in list)
				h1 += ng.Name.GetHashCode();
			StringBuilder sb = new StringBuilder();
			foreach (Newsgroup ng in list)
			{
				sb.Append(ng.Name);
				sb.Append('.');
			}
			long h2 = sb.ToString().GetHashCode();
			return h1 ^ h2;
		}

		private WebElement GetImages(WebContext ctx)
		{
			List<NntpApp.nntp.thumbnail.ThumbnailOverview> dateList = GetThumbnailOverviews();

			// An empty date list means nothing to show. Print turns the null return into the
			// ImagesEmpty section.
			if (dateList.Count == 0) return null;
			int date = ctx.GetParamInt("date", 0);
			if (date <= 0 && dateList.Count > 0) date = dateList[0].Date;

			int pageNum = ctx.GetParamInt("page", 1);
			// Page size comes from configuration here, unlike the fixed 500 used for filegroups
			// and files.
			int pageSize = AppConfig.Instance.GetThumbnailsPerPageWeb();
			int first = (pageNum - 1) * pageSize;
			int n = pageSize;
			ThumbnailResults results;
			if (systemCategory != null)
				results = GetThumbnailsSystem(systemCategory, date, first, n);
			else if (isCategory)
				results = GetThumbnailsVirtual(newsgroup, date, first, n);
			else
				results = GetThumbnails(newsgroupName, date, first, n);

			// Rounds up as well: with 50 per page, 101 thumbnails give 3 pages.
			int numPages = (results.TotalThumbnails + pageSize - 1) / pageSize;

			WebPaging paging = new WebPaging("page");
			for (int i = 0; i < numPages; i++)
			{
				string link = "?view=images&date=" + date + "&page=" + (i + 1);
				paging.Add((i + 1).ToString(), (i + 1).ToString(), link);
			}
			paging.SelectedItem = pageNum.ToString();
			paging.NoBox = true;

			ctx.Set("pageLinks", paging);

			// A second paging control lists one entry per overview date. Each entry links to page
			// 1 of its date and is labelled with the short formatted date.
			paging = new WebPaging("date");
			paging.ShowPreviousNextLinks = false;
			foreach (NntpApp.nntp.thumbnail.ThumbnailOverview overview in dateList)
			{
				string link = "?view=images&date=" + overview.Date + "&page=1";

				paging.Add(NntpUtil.FormatDateShort(ThumbnailOverview.ToDateTime(overview.Date)), overview.Date.ToString(), link);
			}
			paging.SelectedItem = date.ToString();
			paging.NoBox = true;

			ctx.Set("dateLinks", paging);

			return new WebThumbnails(results.Thumbnails);
		}

		private List<NntpApp.nntp.thumbnail.ThumbnailOverview> GetThumbnailOverviews()
		{
			if (systemCategory != null)
			{
				// Each branch keys its overview list separately: by system category ID, by
				// category name plus member-list hash, or by newsgroup name.
				return WebCache.Instance.Get<List<NntpApp.nntp.thumbnail.ThumbnailOverview>>("thumb_overview_s:" + systemCategory.ID, delegate()
				{
					using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
					{
						return client.GetThumbnailOverviewSystem(systemCategory);
					}
				});
			}
			else if (isCategory)
			{
				// This member list is not sorted before hashing, unlike in GetFilegroupsVirtual
				// and GetThumbnailsVirtual.
				List<Newsgroup> newsgroups = NewsgroupList.Subscribed.GetNewsgroupsForCategory(((CategoryNewsgroup)newsgroup).Category);
				string key = "thumb_overview_v:" + newsgroup.Name + ":" + GetNewsgroupListHash(newsgroups);

				return WebCache.Instance.Get<List<NntpApp.nntp.thumbnail.ThumbnailOverview>>(key, delegate()
				{
					List<string> names = new List<string>();
					foreach (Newsgroup ng in newsgroups)
						names.Add(ng.Name);
					using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
					{
						return client.GetThumbnailOverviewVirtual(names);
					}
				});
			}
			else
			{
				return WebCache.Instance.Get<List<NntpApp.nntp.thumbnail.ThumbnailOverview>>("thumb_overview:" + newsgroup.Name, delegate()
				{
					using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
					{
						return client.GetThumbnailOverview(newsgroup.Name);
					}
				});
			}
		}

		/// <summary>
		/// Fetches one page of thumbnails for a plain group. The server receives the end index
		/// offset + count; offset 40 with count 20 requests 40 to 60.
		/// </summary>
		public static ThumbnailResults GetThumbnails(string newsgroup, int date, int offset, int count)
		{
			string key = "newsgroup_thumbs:" + newsgroup + ":" + date + ":" + offset + ":" + count;
			return WebCache.Instance.Get<ThumbnailResults>(key, delegate()
			{
				using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
				{
					ThumbnailResults results = new ThumbnailResults();
					// Invoked once per received thumbnail. It overwrites the running total each
					// time, keeps only thumbnails marked as content, and returns true each time.
					ReceiveThumbnailDlg dlg = delegate(object param, Thumbnail thumbnail, int totalCountThumbnails)
					{
						results.TotalThumbnails = totalCountThumbnails;
						if (thumbnail.IsContent)
							results.Thumbnails.Add(thumbnail);
						return true;
					};
					// The total is written both through the out argument and by the callback, into
					// the same field.
					client.GetThumbnailsForGroup(newsgroup, date, offset, offset + count, out results.TotalThumbnails, dlg, null);
					return results;
				}
			});
		}


		public static ThumbnailResults GetThumbnailsVirtual(Newsgroup virtualNewsgroup, int date, int offset, int count)
		{
			List<Newsgroup> newsgroups = NewsgroupList.Subscribed.GetNewsgroupsForCategory(((CategoryNewsgroup)virtualNewsgroup).Category);
			newsgroups.Sort(new Newsgroup.SortActivity());
			// A category with no subscribed members returns an empty result before any cache
			// lookup or server call.
			if (newsgroups.Count == 0) return ThumbnailResults.Empty();


			string key = "newsgroup_thumbs_v:" + virtualNewsgroup.Name
				+ ":" + GetNewsgroupListHash(newsgroups) + ":" + date + ":" + offset + ":" + count;
			return WebCache.Instance.Get<ThumbnailResults>(key, delegate()
			{
				using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
				{
					ThumbnailResults results = new ThumbnailResults();
					ReceiveThumbnailDlg dlg = delegate(object param, Thumbnail thumbnail, int totalCountThumbnails)
					{
						results.TotalThumbnails = totalCountThumbnails;
						if (thumbnail.IsContent)
							results.Thumbnails.Add(thumbnail);
						return true;
					};
					List<String> names = new List<string>();
					foreach (Newsgroup ng in newsgroups)
						names.Add(ng.Name);
					client.GetThumbnailsForGroupVirtual(names, date, offset, offset + count, out results.TotalThumbnails, dlg, null);
					return results;
				}
			});
		}

		public static ThumbnailResults GetThumbnailsSystem(SystemCategory sysCat, int date, int offset, int count)
		{
			if (sysCat == null) return ThumbnailResults.Empty();
			string key = "newsgroup_thumbs_s:" + sysCat.ID + ":" + date + ":" + offset + ":" + count;
			return WebCache.Instance.Get<ThumbnailResults>(key, delegate()
			{
				using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
				{
					ThumbnailResults results = new ThumbnailResults();
					ReceiveThumbnailDlg dlg = delegate(object param, Thumbnail thumbnail, int totalCountThumbnails)
					{
						results.TotalThumbnails = totalCountThumbnails;
						if (thumbnail.IsContent)
							results.Thumbnails.Add(thumbnail);
						return true;
					};
					client.GetThumbnailsForGroupSystem(sysCat, date, offset, offset + count, out results.TotalThumbnails, dlg, null);
					return results;
				}
			});
		}

		/// <summary>
		/// Result container shared by the three thumbnail fetchers. A new instance starts with a
		/// zero total and an empty list, which is also what Empty returns.
		/// </summary>
		public class ThumbnailResults
		{
			public int TotalThumbnails = 0;
			public List<Thumbnail> Thumbnails = new List<Thumbnail>();

			public static ThumbnailResults Empty()
			{
				return new ThumbnailResults();
			}
		}


		/// <summary>
		/// Files view for plain groups only; it always queries by newsgroupName, even though the
		/// tab is never offered for categories.
		/// </summary>
		private WebElement GetFiles(WebContext ctx)
		{
			int n = 500;
			int pageNum = ctx.GetParamInt("page", 1);
			int first = (pageNum - 1) * n;
			FilesResult filesResult = GetFiles(newsgroupName, first, n);
			WebPaging paging = new WebPaging("page");
			paging.SelectedItem = pageNum.ToString();
			// Same rounding-up scheme as the filegroup pages, with 500 files per page.
			int pageCount = (filesResult.TotalCountOfFiles + n - 1) / n;
			for (int i = 1; i <= pageCount; i++)
				paging.Add(i.ToString(), i.ToString(), "?view=files&page=" + i);
			ctx.Set("linkPages", paging);
			return new WebTableArticles(filesResult.Files, false);
		}

		/// <summary>
		/// Bundles the page of articles with the server's total count, so both are stored together
		/// under one cache key.
		/// </summary>
		private class FilesResult
		{
			public List<Article> Files;
			public int TotalCountOfFiles;
		}

		private FilesResult GetFiles(
						string newsgroup, int offset, int count)
		{
			string key = "newsgroup_files:" + newsgroup + ":" + offset + ":" + count;

			return WebCache.Instance.Get<FilesResult>(key, delegate()
			{
				using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous))
				{
					FilesResult filesResult = new FilesResult();
					// The total count arrives through the out parameter, in the same call that
					// returns the page of articles.
					filesResult.Files = client.GetGroupFiles(newsgroup, offset, count, out filesResult.TotalCountOfFiles);
					return filesResult;
				}
			});
		}
	}
}
