/*
 * Renders the status and info box: app name, version, account status, bytes received, progress,
 * size left, speed and time left, plus a search form. When a search is submitted it redirects to
 * the search page instead of rendering.
 */
using System;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.web
{
    public class ViewInfo : WebElement
    {
        public ViewInfo()
        {
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization",
            "CA1307:SpecifyStringComparison", MessageId = "System.String.StartsWith(System.String)")]
        public override void Print(WebContext ctx)
        {
            // A search counts as submitted when do_search is present or q is non-empty. In that
            // case the box never renders.
            if (ctx.IsParam("do_search") || StringUtil.IsNotEmpty(ctx.GetParam("q")))
            {
                string searchText = ctx.GetParam("q", string.Empty);
                string category = ctx.GetParam("category", string.Empty);
                string type = "filegroup";
                // The MUSIC and BOOK categories search single files; all other categories search
                // filegroups. Only the query text is escaped in the redirect.
                if (category == "MUSIC" || category == "BOOK") type = "file";
                throw new WebRedirect("/search?q=" + HttpUtil.Escape(searchText) + "&category=" + category + "&type=" + type + "&search=true");
            }

            Template template = ctx.GetTemplate("info");

            ctx.Set("appName", Partner.Instance.GetAppName());
            ctx.Set("version", Partner.Instance.GetVersion());

            ServerStatus.Statistics stats = ServerStatus.Instance.GetStatistics();
            ctx.Set("accountStatus", stats.AccountStatus);
            ctx.SetNoEsc("sizeReceived", WebNntpUtil.FormatSize(stats.BytesReceived));
            // A negative progress percent is passed as null, which leaves the progress value
            // unset.
            ctx.Set("progress", (stats.ProgressPercent < 0) ? null :
                stats.ProgressPercent.ToString());
            ctx.SetNoEsc("sizeLeft", WebNntpUtil.FormatSize(stats.SizeLeft));
            ctx.SetNoEsc("speed", WebNntpUtil.FormatColor(stats.SpeedText, stats.SpeedColor));
            ctx.Set("timeLeft", (stats.TimeLeftText == null) ? "-" : stats.TimeLeftText);

            ctx.Set("category", ViewSearch.GetCategoriesCombo(ctx, true));

            template.Include(ctx, "Main");
        }
    }
}
