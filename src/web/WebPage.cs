/*
 * Base class for full pages. Subclasses set Title, Toolbar, SelectedTab and the layout flags, add
 * their content and call Print. Print wraps that content between the Header and Footer of the
 * "page" template. The nested Navigation element draws the tab bar and marks the tab matching
 * SelectedTab.
 */
using System;


using NntpApp.util;
using NntpApp.nntp;
using NntpApp.nntp.server;


namespace NntpApp.web
{
  public class WebPage : TemplateElementList
  {
    public String Title = String.Empty;
    public WebToolbar Toolbar = new WebToolbar();
    public SelectedTabEnum SelectedTab;
    public bool UsingColumnLayout;
    public bool ShowProgressInTitle;

    private Template template;

    //--- Methods ---
    public override void Print(WebContext ctx)
    {
      template = ctx.GetTemplate("page");

      ctx.Set("Toolbar", Toolbar);
      ctx.Set("WindowTitle", GetWindowTitle());
      ctx.Set("PageTitle", Title);
      ctx.Set("Navigation", new Navigation(SelectedTab));

      // Column layout adds the class "complete" to the html tag; both variants go in unescaped as
      // raw markup.
      if (UsingColumnLayout)
        ctx.SetNoEsc("htmlTag", "<html class=\"complete\">");
      else
        ctx.SetNoEsc("htmlTag", "<html>");

      template.Include(ctx, "Header");
      base.Print(ctx);
      template.Include(ctx, "Footer");
    }

    private string GetWindowTitle()
    {
      // Each part is prepended: with Title "Wizard", app name "App" and progress 42 the result is
      // "42% - Wizard - App". A progress of zero or below adds nothing.
      string title = NntpApp.nntp.server.Partner.Instance.GetAppName();
      if (StringUtil.IsNotEmpty(Title))
        title = Title + " - " + title;

      if (ShowProgressInTitle)
      {
        int progress = ServerStatus.Instance.GetStatistics().ProgressPercent;
        if (progress > 0)
          title = progress + "% - " + title;
      }

      return title;
    }

    public void InitContentBox(WebContext ctx)
    {
      Template template = ctx.GetTemplate("page");
      // Lets page content place the content box parts of the "page" template through these context
      // keys.
      ctx.Set("contentBoxBegin", template.Get("ContentBoxBegin"));
      ctx.Set("contentBoxEnd", template.Get("ContentBoxEnd"));
      ctx.Set("contentBoxFiller", template.Get("ContentBoxFiller"));
    }

    private class Navigation : WebElement
    {
      private SelectedTabEnum selectedTab;
      private Template template;

      public Navigation(SelectedTabEnum selectedTab)
      {
        this.selectedTab = selectedTab;
      }

      public override void Print(WebContext ctx)
      {
        template = ctx.GetTemplate("navigation");
        template.Include(ctx, "Begin");

        Add(ctx, "/newsgroups", "cp-newsgroups", ctx.GetResource("Toolbar", "bNewsgroups"), selectedTab == SelectedTabEnum.Newsgroups);
        Add(ctx, "/search",     "cp-search",     ctx.GetResource("Toolbar", "bSearch"),     selectedTab == SelectedTabEnum.Search);
        Add(ctx, "/transferlist","cp-transfer",  ctx.GetResource("Toolbar", "bTransfer"),     selectedTab == SelectedTabEnum.Transferlist);
        Add(ctx, "/wizard",     "cp-wizard",     ctx.GetResource("Toolbar", "bAutoDownload"),selectedTab == SelectedTabEnum.Wizard);      
        // The pause item links to pause_off while paused and to pause_on otherwise, and shows as
        // selected while paused.
        Add(ctx, LinkCmd(ctx, AppEvents.IsPaused ? "pause_off" : "pause_on"), "cp-stop", ctx.GetResource("Toolbar", "bPause"), AppEvents.IsPaused);
        Add(ctx, "/settings",   "cp-configure",  ctx.GetResource("Toolbar", "bSettings"),    selectedTab == SelectedTabEnum.Settings);
        Add(ctx, "/newsgroups?web=memberarea",  "cp-memberarea",  ctx.GetResource("Toolbar", "bMemberArea"),  selectedTab == SelectedTabEnum.MemberArea);
        Add(ctx, "/newsgroups?web=help",        "cp-help",        ctx.GetResource("Toolbar", "bHelp"),        selectedTab == SelectedTabEnum.Help);

        // High speed / Free download
        if (!AppConfig.Instance.IsTrialAccount)
        {
          // These items are hidden for trial accounts. Exactly one of the two is selected: High
          // Speed when the flatrate is not activated.
          bool fr = AppConfig.Instance.GetFlatrateActivated();
          Add(ctx, LinkCmd(ctx, "flatrate_off"), "cp-highspeed", "High Speed", !fr);
          Add(ctx, LinkCmd(ctx, "flatrate_on"), "cp-freedownload", "Free Download", fr);
        }

        template.Include(ctx, "End");
      }

      private string LinkCmd(WebContext ctx, string cmd)
      {
        // r carries the escaped current URI; t adds the current tick count so each rendered link
        // differs.
        return "/cmd/" + cmd + "?r=" + HttpUtil.Escape(ctx.Request.RequestURI) + "&t=" + DateTime.Now.Ticks;
      }

      private void Add(WebContext ctx, string link, string cls, string caption)
      {
        Add(ctx, link, cls, caption, false);
      }

      private void Add(WebContext ctx, string link, string cls, string caption, bool selected)
      {
        ctx.Set("Link", link);
        ctx.Set("Class", cls);
        ctx.Set("Caption", caption);
        // Selected items use the ItemSelected part of the template instead of Item.
        if (selected)
          template.Include(ctx, "ItemSelected");
        else
          template.Include(ctx, "Item");
      }
    }
  }
}
