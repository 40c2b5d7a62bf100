/*
 * Routes each web request to a view by path, behind a session login check. Only /login is
 * reachable without a session; every other path redirects there with the current path in r. Views
 * stop a request by throwing WebRedirect, which is turned into a 302 here. Any other exception is
 * rendered as an error page, and the buffered output is flushed last.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.util.httpd;

namespace NntpApp.web
{
    public class ZalraDorServlet : HttpServlet
    {
        public override void Run(HttpRequest req, HttpResponse res)
        {
            WebContext ctx = GetContext(req, res);

            try
            {
                // A form command (the cmd parameter) runs before the view renders, and only with a
                // valid session. The page then reflects its effect.
                bool loggedIn = WebSession.CheckLogin(req, res);
                if (loggedIn) ProcessCommand(ctx);

                res.Header["Content-Type"] = "text/html; charset=UTF-8";

                if (req.Path == "/login") new ViewLogin().Print(ctx);
                else
                {
                    // The original path is escaped into r so the login page can send the user back
                    // after success.
                    if (!loggedIn) throw new WebRedirect("/login?r=" + util.HttpUtil.Escape(req.Path));

                    if (req.Path == "/search") new ViewSearch().Print(ctx);
                    else if (req.Path == "/wizard") new ViewWizard().Print(ctx);
                    else if (req.Path.StartsWith("/filegroup/")) new ViewFilegroup().Print(ctx);
                    else if (req.Path.StartsWith("/newsgroup/"))
                    {
                        string newsgroup = req.Path.Substring("/newsgroup/".Length);
                        WebPage page = new WebPage();
                        page.Title = newsgroup;
                        ViewNewsgroup view = new ViewNewsgroup(newsgroup);
                        view.InitRSSLink(ctx);
                        page.Add(view);
                        page.Print(ctx);
                    }
                    else if (req.Path.StartsWith("/newsgroup_manager")) new ViewNewsgroupManager().Print(ctx);
                    else if (req.Path == "/settings") new ViewSettings().Print(ctx);
                    else if (req.Path == "/files") new ViewFiles().Print(ctx);
                    else if (req.Path == "/transferlist") new ViewTransferList().Print(ctx);
                    else if (req.Path.StartsWith("/newsgroups")) new ViewNewsgroups().Print(ctx);
                    else if (req.Path.StartsWith("/cmd/")) RunCommand(ctx);
                    else if (req.Path == "/") throw new WebRedirect("/newsgroups");
                }
            }
            catch (WebRedirect redirect)
            {
                // Drops any partial page output, so the 302 response carries no half-rendered
                // content.
                ctx.ClearOutput();
                ctx.Response.SetStatus(302, "Found");
                ctx.Response.Header["Location"] = redirect.TargetPath;
            }
            catch (Exception error)
            {
                ShowError(ctx, error);
            }

            ctx.Flush();
        }

        /// <summary>
        /// Replaces any partial output with the error template. It shows the exception message and
        /// its full ToString text.
        /// </summary>
        private void ShowError(WebContext ctx, Exception error)
        {
            ctx.ClearOutput();
            WebPage page = new WebPage();
            page.InitContentBox(ctx);
            page.Title = ctx.GetResource(string.Empty,
                "error");
            page.Add(ctx.GetTemplate("error").Get("Main"));
            ctx.Set("error", error.Message);
            ctx.Set("full", error.ToString());
            page.Print(ctx);
        }

        /// <summary>
        /// Adds a default Content-Type only if none is set yet, and always marks the response as
        /// private for caches.
        /// </summary>
        public static WebContext GetContext(HttpRequest req, HttpResponse res)
        {
            if (res.Header.Get("Content-Type") == null) res.Header["Content-Type"] = "text/html; charset=UTF-8";
            res.Header["Cache-Control"] = "private";
            WebContext ctx = new WebContext();
            ctx.Request = req;
            ctx.Response = res;
            return ctx;
        }

        private void RunCommand(WebContext ctx)
        {
            string cmd = ctx.Request.Path.Substring("/cmd/".Length);

            string returnUrl = ctx.Request.Params.Get("r");
            // A missing or non-local return URL becomes "/". An unknown command still redirects
            // without acting.
            if (!IsLocalPath(returnUrl)) returnUrl = "/";

            if (cmd == "pause_on") AppEvents.SetPauseDownloads(true);
            else if (cmd == "pause_off") AppEvents.SetPauseDownloads(false);
            else if (cmd == "flatrate_on") AppCommands.Instance.SetFlatrateActivated(true, false);
            else if (cmd == "flatrate_off") AppCommands.Instance.SetFlatrateActivated(false, false);

            ctx.Response.SetStatus(302, "Found");
            ctx.Response.Header["Location"] = returnUrl;
        }

        private static bool IsLocalPath(string path)
        {
            if (path == null || !path.StartsWith("/") || path.StartsWith("//") || path.StartsWith("/\\")) return false;
            foreach (char c in path) if (char.IsControl(c)) return false;
            return true;
        }

        /// <summary>
        /// Handles "article.download" by looking up the articles named in the ID parameters and
        /// running a download task for them when any are found. The short sleep afterwards gives
        /// the task time to start before the page renders.
        /// </summary>
        private static void ProcessCommand(WebContext ctx)
        {
            string cmd = ctx.GetParam("cmd");
            if (util.StringUtil.IsEmpty(cmd)) return;

            if (cmd == "article.download")
            {
                List<Article> articles = WebNntpUtil.FindArticlesByID(
                    new List<string>(ctx.GetParamList("ID")));

                if (articles.Count > 0)
                {
                    task.TaskDownload downloader = new NntpApp.task.TaskDownload(null, null, null,
                        articles, false);
                    downloader.Run();
                    System.Threading.Thread.Sleep(300);
                }
            }
        }
    }

    /// <summary>
    /// Thrown by views to end rendering and send the browser to TargetPath. Run catches it and
    /// answers with a 302.
    /// </summary>
    public class WebRedirect : Exception
    {
        public string TargetPath;

        public WebRedirect(string targetPath) { TargetPath = targetPath; }
    }
}
