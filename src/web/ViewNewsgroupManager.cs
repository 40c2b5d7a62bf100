/*
 * Renders the page for editing one subscribed newsgroup category and applies the commands posted
 * from it. Print first resolves the category from the last path segment. It then runs any cancel,
 * new, delete or save command, and fills the template with the category list, a filter combo and a
 * table of candidate newsgroups whose checkboxes show the category's current members. Saving
 * rebuilds the same filtered list from the filter and search values echoed by the previous render,
 * so only groups that were visible on the form can be added or removed. New and delete persist the
 * list and end the request by throwing a redirect.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.web
{
	public class ViewNewsgroupManager : WebPage
	{
		/// <summary>
		/// Applied after sorting by activity, so with 1500 matches only the 1000 most active are
		/// kept.
		/// </summary>
		private const int MaxCountNewsgroups = 1000;

		/// <summary>
		/// Set at the start of each Print from the URL; null when the path does not end in a known
		/// category ID, which hides the newsgroup table and shows the disabled delete button.
		/// </summary>
		private NewsgroupList.Category Category;
		private String linkBack;

		public ViewNewsgroupManager()
		{
			SelectedTab = SelectedTabEnum.Newsgroups;
			UsingColumnLayout = true;
		}

		override public void Print(WebContext ctx)
		{
			Init(ctx);
			InitContentBox(ctx);

			// Points back to the newsgroups view of the same category, e.g. category 7 gives
			// "/newsgroups/7", or plain "/newsgroups" without one; the toolbar reuses it.
			linkBack = "/newsgroups" + (Category == null ? string.Empty : "/" + Category.ID);
			ctx.Set("linkBack", linkBack);

			String search = ctx.GetParam("search");
			String categoryName = ctx.GetParam("categoryName");

			String cmd = ctx.GetParam("cmd");
			// Cancel resets only the local name and search values placed in the form fields; the
			// newsgroup table still reads the filter and search request parameters.
			if (cmd == "cancel")
			{
				search = null;
				categoryName = null;
			}
			else if (cmd == "new_category")
				CmdNewCategory(ctx);
			else if (cmd == "delete_category")
				CmdDeleteCategory(ctx);
			else if (cmd == "save")
				CmdSave(ctx);

			Template tpl = ctx.GetTemplate("newsgroup_manager");

			this.Title = ctx.GetResource(string.Empty, "manage_newsgroups");
			this.Add(tpl.Get("Main"));

			ctx.Set("categories", GetCategories(ctx));

			InitToolbar(ctx);

			if (Category != null)
			{
				// actual content
				ctx.Set("viewNewsgroup", tpl.Get("ViewNewsgroup"));
				ctx.Set("buttonDelete", tpl.Get("ButtonDelete"));

				// The current filter and search are echoed as lastFilter and lastSearch so a later
				// save can rebuild exactly the list the user was looking at.
				ctx.Set("lastFilter", ctx.GetParam("filter"));
				ctx.Set("lastSearch", ctx.GetParam("search"));

				// A submitted name wins over the stored one so the form keeps what the user typed.
				ctx.Set("categoryName", categoryName == null ? Category.Name : categoryName);
				ctx.Set("search", search);
				ctx.Set("filters", GetFilterCombo(ctx));
				ctx.Set("newsgroups", GetNewsgroups(ctx));
			}
			else
			{
				// no category selected
				ctx.Set("buttonDelete", tpl.Get("ButtonDeleteDisabled"));
			}

			base.Print(ctx);
		}

		private WebElement GetCategories(WebContext ctx)
		{
			return WebList.FromCategoryList(NewsgroupList.Subscribed.CategoriesFiltered, Category, "/newsgroup_manager/");
		}

		private WebElement GetNewsgroups(WebContext ctx)
		{
			List<Newsgroup> ret = FilterNewsgroups(ctx, "filter", "search");

			WebTableSubscribeNewsgroups wt = new WebTableSubscribeNewsgroups(ret);
			{
				// Member names go into a set once, so each row's selection check is a lookup
				// instead of a list scan.
				Set<string> newsgroupsSet = new Set<string>(Category.Newsgroups);
				wt.IsSelected = delegate(Newsgroup ng) { return newsgroupsSet.Contains(ng.Name); };
			}

			return wt;
		}

		private List<Newsgroup> FilterNewsgroups(WebContext ctx, String paramFilter, String paramSearch)
		{
			// first select newsgroups by filter
			NewsgroupFilter filter = GetFilter(ctx, paramFilter);
			// A missing or out-of-range filter index falls back to the assigned-category filter,
			// so the default view lists only the category's current groups.
			if (filter == null)
				filter = new NewsgroupFilterAssignedCategory();

			List<Newsgroup> newsgroups;

			// assigned category ?
			if (filter is NewsgroupFilterAssignedCategory)
				newsgroups = new List<Newsgroup>(NewsgroupList.Subscribed.GetNewsgroupsForCategory(Category));
			else
			{
				newsgroups = new List<Newsgroup>();
				// Every other filter scans all known groups, calling Filter with false.
				foreach (Newsgroup newsgroup in NewsgroupList.AllGroups)
					if (filter.Filter(newsgroup, false))
						newsgroups.Add(newsgroup);
			}

			// second select newsgroups by search string
			String search = ctx.GetParam(paramSearch);
			if (StringUtil.IsNotEmpty(search))
			{

				// The query is lowercased before parsing, while the newsgroup names it is matched
				// against are passed as they are.
				StringSearch stringSearch = StringSearch.Parse(search.ToLower());

				List<Newsgroup> newsgroups2 = new List<Newsgroup>();
				foreach (Newsgroup newsgroup in newsgroups)
					if (stringSearch.Search(newsgroup.Name))
						newsgroups2.Add(newsgroup);

				newsgroups = newsgroups2;
			}

			// sort by last activity
			newsgroups.Sort(new Newsgroup.SortActivity());

			// limit number of newsgroups
			if (newsgroups.Count > MaxCountNewsgroups)
				newsgroups = new List<Newsgroup>(newsgroups.GetRange(0, MaxCountNewsgroups));

			return newsgroups;
		}

		private void InitToolbar(WebContext ctx)
		{
			Toolbar.Add("toolbar-newsgroups", ctx.GetResource("Toolbar", "bNewsgroups"), linkBack);
		}

		private void Init(WebContext ctx)
		{
			Category = FindCategory(ctx);
		}

		private NewsgroupList.Category FindCategory(WebContext ctx)
		{
			String path = ctx.Request.Path;

			int idx = path.LastIndexOf('/');
			if (idx == -1)
				return null;

			// A non-numeric last segment becomes -1 through ToInt; "/newsgroup_manager/12" looks
			// up category 12.
			return NewsgroupList.Subscribed.FindCategoryByID(StringUtil.ToInt(path.Substring(idx + 1), -1));
		}

		private WebComboBox GetFilterCombo(WebContext ctx)
		{
			WebComboBox filter = new WebComboBox("filter");
			filter.SelectedID = ctx.GetParam("filter");

			List<NewsgroupFilter> cs = GetFilters(ctx);
			// Entry IDs are list positions, so the order in GetFilters decides what a submitted
			// filter value means to GetFilter.
			for (int i = 0; i < cs.Count; i++)
				filter.AddEntry(i.ToString(), cs[i].ToString());

			return filter;
		}

		private NewsgroupFilter GetFilter(WebContext ctx, String paramName)
		{
			int idx = ctx.GetParamInt(paramName, -1);

			List<NewsgroupFilter> cs = GetFilters(ctx);
			if (idx >= 0 && idx < cs.Count)
				return cs[idx];
			else
				return null;
		}

		private List<NewsgroupFilter> GetFilters(WebContext ctx)
		{
			// Index 0 is the assigned-category filter, which is also the fallback when no valid
			// index is given.
			List<NewsgroupFilter> cs = new List<NewsgroupFilter>();

			cs.Add(new NewsgroupFilterAssignedCategory());
			cs.Add(new NewsgroupFilterAllGroups());
			cs.Add(new NewsgroupFilterAllBinary());

			return cs;
		}

		private void CmdNewCategory(WebContext ctx)
		{
			NewsgroupList.Category category = new NewsgroupList.Category();
			category.Name = ctx.GetResource("Manage Categories", "name_new_category");

			NewsgroupList.Subscribed.AddCategory(category);
			NewsgroupList.Subscribed.Save();

			// The redirect is thrown, so Print stops here and the browser loads the new category
			// by its assigned ID.
			throw new WebRedirect("/newsgroup_manager/" + category.ID);
		}

		private void CmdDeleteCategory(WebContext ctx)
		{
			if (Category == null)
				return;

			NewsgroupList.Subscribed.RemoveCategory(Category);
			NewsgroupList.Subscribed.Save();

			// Thrown like the one in CmdNewCategory, so nothing after the command runs in Print.
			throw new WebRedirect("/newsgroup_manager");
		}

		private void CmdSave(WebContext ctx)
		{
			if (Category == null)
				return;

			String categoryName = ctx.GetParam("categoryName");
			if (StringUtil.IsNotEmpty(categoryName))
				Category.Name = categoryName;


			// gui: newsgroups in current category
			List<Newsgroup> guiCategoryNewsgroups = FilterNewsgroups(ctx, "lastFilter", "lastSearch");
			Set<String> guiCategorySet = new Set<string>();
			foreach (Newsgroup newsgroup in guiCategoryNewsgroups)
				guiCategorySet.Add(newsgroup.Name);

			// intersect with model newsgroups in current category. We must do this because not
			// all models may not be visible in the gui due to filtering
			Set<String> modelAndCategorySet = new Set<string>();
			// Only members visible in that list may be removed; members hidden by filtering stay.
			// E.g. category {a,b,c}, form showed a,b,d, user checked b,d: d is added, a removed, c
			// kept.
			foreach (String model in Category.Newsgroups)
				if (guiCategorySet.Contains(model))
					modelAndCategorySet.Add(model);

			// gui: selected newsgroups
			String[] newsgroupsGui = ctx.GetParamList("ID");
			Set<String> newsgroupsGuiSet = new Set<string>(newsgroupsGui);


			// 1. add all newsgroups in selected categories
			foreach (String name in newsgroupsGui)
			{
				// Checked names not already visible members are looked up among all groups;
				// unknown names are ignored, found groups are subscribed and appended to the
				// category.
				if (!modelAndCategorySet.Contains(name))
				{
					Newsgroup newsgroup = NewsgroupList.AllGroups.Find(name);
					if (newsgroup != null)
					{
						NewsgroupList.Subscribed.Add(newsgroup);
						Category.Newsgroups.Add(name);
					}
				}
			}


			// 2. remove all not selected newsgroups
			foreach (String name in modelAndCategorySet)
			{
				if (!newsgroupsGuiSet.Contains(name))
					Category.Newsgroups.Remove(name);
			}

			// Also persists any rename from above; Print then continues and renders the updated
			// category.
			NewsgroupList.Subscribed.Save();
		}
	}
}
