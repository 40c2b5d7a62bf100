/*
 * Renders the newsgroups tab: a category list, an optional list of that category's groups, and a
 * view of the selected group, of the category, or a general info box. Init parses the path after
 * "/newsgroups/" into a category ID and an optional group name, and the other methods read the
 * three fields it sets. The category is looked up among subscribed categories first, then among
 * system categories. A "web" parameter replaces the group view with an embedded browser template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.config;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.web
{
	public class ViewNewsgroups : WebPage
	{
		private NewsgroupList.Category Category;
		/// <summary>
		/// Pseudo-group built from the chosen category, shown when the path names no single group.
		/// </summary>
		private Newsgroup NewsgroupCategory;
		private Newsgroup Newsgroup;
		private Template template;

		public ViewNewsgroups()
		{
			SelectedTab = SelectedTabEnum.Newsgroups;
			UsingColumnLayout = true;
			ShowProgressInTitle = true;
		}

		override public void Print(WebContext ctx)
		{
			Init(ctx);

			template = ctx.GetTemplate("newsgroups");

			Title = GetTitle(ctx);
			InitToolbar(ctx);

			ctx.Set("categories", GetListCategories(ctx));
			InitListNewsgroups(ctx, template);

			String web = ctx.GetParam("web");
			if (web != null)
				ViewBrowser(ctx, web);
			else
				ctx.Set("newsgroupView", GetNewsgroupView(ctx));

			Add(template.Get("Main"));

			base.Print(ctx);
		}

		private Newsgroup GetNewsgroup(WebContext ctx)
		{
			return null;
		}

		private WebElement GetNewsgroupView(WebContext ctx)
		{
			if (Newsgroup != null)
			{
				ViewNewsgroup view = new ViewNewsgroup(Newsgroup);
				view.InitRSSLink(ctx);
				return view;
			}
			else if (NewsgroupCategory != null)
			{
				ViewNewsgroup view = new ViewNewsgroup(NewsgroupCategory);
				view.InitRSSLink(ctx);
				return view;
			}
			else
			{
				InitContentBox(ctx);
				return new ViewInfo();
			}
		}

		private string GetTitle(WebContext ctx)
		{
			if (Newsgroup != null)
				return Newsgroup.Name;
			else if (Category != null)
				return Category.Name;
			else
				return ctx.GetResource("Application", "tab_newsgroups");
		}

		private WebElement GetListCategories(WebContext ctx)
		{
			List<NewsgroupList.Category> cs = new List<NewsgroupList.Category>();
			cs.AddRange(NewsgroupList.Subscribed.CategoriesFiltered);

			return WebList.FromCategoryList(cs, Category, "/newsgroups/");
		}

		private void InitListNewsgroups(WebContext ctx, Template tpl)
		{
			if (Category == null)
				return;

			List<Newsgroup> ngs;
			// System categories draw from all known groups by their preset category; user
			// categories draw from the subscribed list.
			if (Category is SystemCategory)
				ngs = NewsgroupList.AllGroups.GetNewsgroupsForPresetCategory((Category as SystemCategory).PresetCategory);
			else
				ngs = NewsgroupList.Subscribed.GetNewsgroupsForCategory(Category);

			if (ngs.Count == 0)
				return;

			// Sorting a new list leaves the order of the list returned above unchanged.
			ngs = new List<Newsgroup>(ngs);
			ngs.Sort(new Newsgroup.SortSize());

			int maxCount = 50;

			// Only system categories are truncated, to the 50 first after sorting by size; user
			// categories show every group.
			if (Category is SystemCategory && ngs.Count > maxCount)
				ngs = ngs.GetRange(0, maxCount);

			// Links take the form "/newsgroups/{ID}/{name}", e.g. category 3 and group a.b give
			// "/newsgroups/3/a.b", which Init splits back apart.
			String linkBase = "/newsgroups/" + Category.ID + "/";
			ctx.Set("newsgroups", WebList.FromNewsgroupList(ngs, Newsgroup, linkBase));
			ctx.Set("newsgroupList", tpl.Get("NewsgroupList"));
		}

		private void Init(WebContext ctx)
		{
			// Reset first so nothing from an earlier request on this page object carries over.
			Category = null;
			NewsgroupCategory = null;
			Newsgroup = null;

			String path = ctx.Request.Path;
			if (path.StartsWith("/newsgroups/"))
				path = path.Substring("/newsgroups/".Length);

			// A limit of 2 keeps everything after the first slash as one group name.
			String[] ss = path.Split(new char[] { '/' }, 2);

			// "/newsgroups"
			if (ss.Length == 0)
				return;

			// /newsgroups/{categoryName}
			int categoryID = StringUtil.ToInt(ss[0], -1);
			// A non-numeric first segment becomes -1 and is then tried as a system category ID.
			Category = NewsgroupList.Subscribed.FindCategoryByID(categoryID);
			if (Category == null)
				Category = SystemCategory.GetByInternalID(categoryID);

			if (Category == null)
				return;

			NewsgroupCategory = new CategoryNewsgroup(Category);

			// /newsgroups/{categoryName}
			if (ss.Length == 1)
				return;

			// /newsgroups/{categoryName}/newsgroup
			Newsgroup = FindNewsgroup(ss[1]);
		}

		private Newsgroup FindNewsgroup(String newsgroup)
		{
			if (StringUtil.IsEmpty(newsgroup))
				return null;

			// Subscribed groups are preferred, so a group in both lists resolves to its subscribed
			// entry.
			Newsgroup ret = NewsgroupList.Subscribed.Find(newsgroup);
			if (ret != null)
				return ret;

			ret = NewsgroupList.AllGroups.Find(newsgroup);
			if (ret != null)
				return ret;

			return null;
		}

		private void InitToolbar(WebContext ctx)
		{
			// Links to the manager page for the same category ID, or to its root without one.
			Toolbar.Add("toolbar-newsgroupsverwalten", ctx.GetResource(string.Empty, "manage_newsgroups"), "/newsgroup_manager" + (Category == null ? string.Empty : "/" + Category.ID));
		}

		private void ViewBrowser(WebContext ctx, String page)
		{
			String url = null;

			// Any other value leaves url null while the browser template is still shown.
			if (page == "memberarea")
				url = AppConfig.Instance.AppendWebsiteAuthParameters("http://www.portal.example/index.cfm?dl=memberarea");
			else if (page == "help")
				url = "http://www.portal.example/index.cfm?dl=sf&bClient=1";

			ctx.Set("link", url);
			ctx.Set("newsgroupView", template.Get("Browser"));
		}
	}
}
