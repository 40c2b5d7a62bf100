/*
 * Renders the page for one filegroup at /filegroup/<id>, with a tab strip that switches between
 * files, thumbnails, comments, NFO text and a download wizard. Print loads the filegroup, fills
 * shared template values, then adds the part for the selected view between the template's Begin
 * and End parts. The filegroup, its file list, thumbnails, NFO and comments are read from WebCache
 * first and fetched over RPC on a miss. Posted comments and wizard loaders are kept in static
 * collections shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NntpApp.nntp;
using NntpApp.nntp.autodl;
using NntpApp.nntp.chat;
using NntpApp.nntp.server;
using NntpApp.nntp.thumbnail;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
    public class ViewFilegroup : WebPage
    {
        private const string ViewFiles = "files";
        private const string ViewImages = "img";
        private const string ViewComments = "comments";
        private const string ViewInfo = "info";
        private const string ViewWizard = "wizard";

        /// <summary>
        /// Loaded in Print before any helper runs. GetFilegroupInfo, ShowViewComments and
        /// ShowRatingStatistics read parts from it, so they must not be called before it is set.
        /// </summary>
        private Template template;

        public ViewFilegroup()
        {
            SelectedTab = SelectedTabEnum.Newsgroups;
        }

        public override void Print(WebContext ctx)
        {
            InitContentBox(ctx);

            Filegroup fg = GetFilegroup(ctx);
            // An unparsable or non-positive id, or a filegroup the server does not return, renders
            // only the bare page with no filegroup content.
            if (fg == null) { base.Print(ctx); return; }
            Title = fg.Title;
            template = ctx.GetTemplate("filegroup");

            string view = ctx.GetParam("view");
            // A missing view parameter means the files view. An unknown value matches no branch
            // below, so only the Begin and End parts are shown.
            if (StringUtil.IsEmpty(view)) view = ViewFiles;

            ctx.Set("switchViewTab", GetViewTab(ctx, fg, view));
            ctx.Set("view", view);
            ctx.Set("filegroupInfo", GetFilegroupInfo(ctx, fg));

            Add(template.Get("Begin"));

            if (view == ViewFiles)
            {
                Toolbar = new WebToolbarArticles(ctx);
                ctx.Set(ViewFiles, GetFilesTable(fg));
                Add(template.Get("Files"));
            }
            else if (view == ViewComments) ShowViewComments(ctx, fg);
            else if (view == ViewInfo)
            {
                ctx.Set("infoText", new TemplateElementText(GetNFO(fg)));
                Add(template.Get("Info"));
            }
            else if (view == ViewWizard) ShowViewWizard(ctx, fg);
            else if (view == ViewImages)
            {
                ctx.Set("thumbnails", LoadThumbnails(ctx, fg));
                Add(template.Get("Images"));
            }

            Add(template.Get("End"));

            base.Print(ctx);
        }

        private WebElement GetFilegroupInfo(WebContext ctx, Filegroup fg)
        {
            ctx.Set("newsgroup", fg.Newsgroup);
            // Picks the "info" resource for exactly one file and "info_multi" otherwise. The
            // chosen format string gets the file count and formatted total size; for example, 3
            // files selects "info_multi".
            string info = string.Format(ctx.GetResource("Transferlist Tab", (fg.CountFiles != 1) ?
                "info_multi" : ViewInfo),
                fg.CountFiles, WebNntpUtil.FormatSize(fg.Size));
            ctx.SetNoEsc("sizeInfo", info);
            // The rating stars link to this filegroup's comments view. The value is set without
            // escaping because it already holds HTML.
            ctx.SetNoEsc("rating", "<a href=\"/filegroup/" + fg.FilegroupID + "?view=comments\">"
                + WebUtil.Image(WebNntpUtil.GetFilegroupRatingStars(fg)) + "</a>");
            return template.Get("FilegroupInfo");
        }

        /// <summary>
        /// Takes the id from the text after "/filegroup/", so "/filegroup/42" gives 42 and
        /// "/filegroup/abc" gives 0. On a cache miss one RPC call returns both the filegroup and
        /// its files. Both are cached, with the files sorted by subject, so a later GetFiles call
        /// for the same id is served from the cache.
        /// </summary>
        private Filegroup GetFilegroup(WebContext ctx)
        {
            long threadID = StringUtil.ToLong(ctx.Request.Path.Substring("/filegroup/".Length), 0);
            if (threadID <= 0) return null;

            Filegroup fg = WebCache.Instance.GetFilegroup(threadID);
            if (fg == null)
            {
                using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous))
                {
                    List<Article> articles = client.GetThreadFiles(threadID, out fg, ArticleStatusStore.Instance);
                    if (fg != null) WebCache.Instance.SetFilegroup(fg);
                    if (articles != null)
                    {
                        Article.SortBySubject(articles);
                        WebCache.Instance.SetFilegroupFiles(threadID, articles);
                    }
                }
            }
            return fg;
        }

        /// <summary>
        /// Returns the cached, subject-sorted file list. When the list is not cached it refetches
        /// over RPC and caches it under the filegroup id.
        /// </summary>
        private List<Article> GetFiles(Filegroup fg)
        {
            List<Article> articles = WebCache.Instance.GetFilegroupFiles(fg.FilegroupID);
            if (articles != null) return articles;

            using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous))
            {
                articles = client.GetThreadFiles(fg.FilegroupID, out fg, ArticleStatusStore.Instance);
                if (articles != null)
                {
                    Article.SortBySubject(articles);
                    WebCache.Instance.SetFilegroupFiles(fg.FilegroupID, articles);
                }
            }
            return articles;
        }

        private WebTableArticles GetFilesTable(Filegroup fg)
        {
            return new WebTableArticles(GetFiles(fg), false);
        }

        /// <summary>
        /// The files and comments tabs are always present. The images, NFO and wizard tabs appear
        /// only when the filegroup has thumbnails, has an NFO, or allows the wizard. Each tab is
        /// marked selected when its view is the current one.
        /// </summary>
        private WebTabControl GetViewTab(WebContext ctx, Filegroup fg, string view)
        {
            long filegroupID = fg.FilegroupID;
            WebTabControl tabControl = new WebTabControl();

            tabControl.Add("tabnav-data", "/filegroup/"+filegroupID+"?view=" + ViewFiles,
                ctx.GetResource("Newsgroup Tab", "tabFiles"), view == ViewFiles);

            if (fg.ContainsThumbnails)
                tabControl.Add("tabnav-picture", "/filegroup/"+filegroupID+"?view=" + ViewImages,
                    ctx.GetResource("Newsgroup Tab", "tabImages"), view == ViewImages);
            
            tabControl.Add("tabnav-comments", "/filegroup/"+filegroupID+"?view=" + ViewComments,
                ctx.GetResource("Web", "comments"), view == ViewComments);

            if (fg.IsNfo)
                tabControl.Add("tabnav-info", "/filegroup/"+filegroupID+"?view=" + ViewInfo,
                    ctx.GetResource("Web", "nfo_file"), view == ViewInfo);

            if (fg.IsDownloadWizardEnabled())
                tabControl.Add("tabnav-wizard", "/filegroup/"+filegroupID+"?view=" + ViewWizard,
                    ctx.GetResource("Article Toolbar", "bDownloadWizard"), view == ViewWizard);

            return tabControl;
        }

        /// <summary>
        /// Collects one page of thumbnails together with the server's total count, which is used to
        /// size the paging links.
        /// </summary>
        public class ThumbnailResults
        {
            public int CountTotalThumbnails;
            public List<Thumbnail> Thumbnails = new List<Thumbnail>();
        }

        private WebThumbnails LoadThumbnails(WebContext ctx, Filegroup fg)
        {
            int countPerPage = AppConfig.Instance.GetThumbnailsPerPageWeb();
            int currentPage = ctx.GetParamInt("page", 1);

            // Pages are 1-based. With 20 per page, page 3 starts at offset 40.
            int offset = (currentPage - 1) * countPerPage;
            int count = countPerPage;

            ThumbnailResults thumbnails = GetThumbnails(fg.FilegroupID, offset, count);

            WebPaging paging = new WebPaging("page");
            paging.SelectedItem = currentPage.ToString();
            // Rounds up. For example, 45 thumbnails at 20 per page give (45 + 19) / 20 = 3 pages.
            int countPages = (thumbnails.CountTotalThumbnails + countPerPage - 1) / countPerPage;
            for (int page = 1; page <= countPages; page++) paging.Add(page.ToString(), page.ToString(),
                "?view=img&page=" + page);
            ctx.Set("linkPages", paging);

            ImageRssServlet.SetRSSLink(ctx, ImageRssServlet.GetLinkFilegroup(fg.FilegroupID, currentPage));

            return new WebThumbnails(thumbnails.Thumbnails);
        }

        public static ThumbnailResults GetThumbnails(long filegroupID, int offset, int count)
        {
            // The cache key holds the filegroup, offset and count, so each page size and page is
            // cached on its own.
            string cacheID = "filegroup_thumbs:" + filegroupID + ":" + offset + ":" + count;
            return WebCache.Instance.Get<ThumbnailResults>(cacheID, delegate
            {
                ThumbnailResults r = new ThumbnailResults();
                // Called for each thumbnail the server sends. It keeps the latest total count and
                // adds only non-null thumbnails whose IsContent is set.
                ReceiveThumbnailDlg receiver = delegate(object param, Thumbnail thumbnail, int totalCountThumbnails)
                {
                    r.CountTotalThumbnails = totalCountThumbnails;
                    if (thumbnail != null && thumbnail.IsContent) r.Thumbnails.Add(thumbnail);
                    return true;
                };
                using (RpcClient client = new RpcClient(RpcClient.ServerType.ThumbnailAnonymous))
                {
                    client.GetThumbnailsForThread(filegroupID, offset, count, receiver, null);
                }
                return r;
            });
        }

        /// <summary>
        /// Returns the NFO text as converted by WebNfoFile, caching it per filegroup after the
        /// first fetch.
        /// </summary>
        private string GetNFO(Filegroup fg)
        {
            string nfo = WebCache.Instance.GetFilegroupNFO(fg.FilegroupID);
            if (nfo != null) return nfo;

            using (RpcClient client = new RpcClient(RpcClient.ServerType.EditAnonymous))
            {
                nfo = WebNfoFile.Convert(client.GetNfoFile(fg.FilegroupID));
            }
            WebCache.Instance.SetFilegroupNFO(fg.FilegroupID, nfo);
            return nfo;
        }

        /// <summary>
        /// Holds a key for every comment this process has posted. Shared by all requests, it stops
        /// an identical comment from being sent twice, for example by a resubmitted form.
        /// </summary>
        private static Set<string> sentComment = new Set<string>();

        private void ShowViewComments(WebContext ctx, Filegroup fg)
        {
            string cmd = ctx.GetParam("cmd");
            // The send runs before the comment list is loaded. Its cache entry for this
            // filegroup's comments is removed first.
            if (cmd == "send_comment") DoSendComment(ctx, fg);

            List<Comment> comments = WebRpcUtil.GetCommentsForFilegroup(fg.FilegroupID);
            CommentStatistics stats = new CommentStatistics(fg, comments);

            ShowRatingStatistics(ctx, stats);

            ctx.Set(ViewComments, new WebComments(comments));

            // An anonymous nickname gets a prompt to configure one instead of the form. A user who
            // already has 5 or more comments here gets a message with that limit. Otherwise the
            // form is shown, with the image and audio quality fields only when the statistics call
            // for them.
            if (ChatUtil.IsAnonymous(ChatUtil.GetNickname())) ctx.Set("commentInfo", template.Get("Configure Nickname"));
            else if (ServerCommentUtil.GetCountCommentsByUser(comments) >= 5)
            {
                string info = string.Format(ctx.GetResource("Filegroup Comment Form", "numcomments"), 5);
                ctx.Set("commentInfo", info);
            }
            else
            {
                ctx.Set("newComment", template.Get("New Comment"));
                if (stats.ShowRatingImage) ctx.Set("newCommentRatingImage", template.Get("NewCommentRatingImage"));
                if (stats.ShowRatingAudio) ctx.Set("newCommentRatingAudio", template.Get("NewCommentRatingAudio"));
            }

            Add(template.Get("Comments"));
        }

        /// <summary>
        /// Builds a comment from the form fields and the local nickname, language and chat color.
        /// It posts it to the edit server, then also through the chat server.
        /// </summary>
        private void DoSendComment(WebContext ctx, Filegroup fg)
        {
            Comment comment = new Comment();
            comment.Author = ChatUtil.GetNickname();
            comment.ThreadID = fg.FilegroupID;
            comment.Language = Settings.Language;
            comment.Created = DateTime.Now;
            comment.UserColor = XColor.EncodeChatColor(AppConfig.Instance.GetChatColor());
            comment.Rating = GetRating(ctx.GetParam("rating"));
            comment.RatingAudio = GetQualityRating(ctx.GetParam("audioQuality"));
            comment.RatingImage = GetQualityRating(ctx.GetParam("imageQuality"));
            string text = ctx.GetParam("comment");
            // A missing comment field becomes an empty string, so the text is never null.
            comment.Text = text == null ? string.Empty : text.Trim();

            // The duplicate key joins thread id, the three ratings and the trimmed text with "|".
            // The author and time are left out, so the same text and ratings on the same filegroup
            // count as a repeat.
            string commentID = comment.ThreadID + "|" + comment.Rating + "|" + comment.RatingAudio
                + "|" + comment.RatingImage + "|" + comment.Text;

            lock (sentComment)
            {
                // A repeat or a comment that ServerCommentUtil treats as empty returns silently.
                // Holding the lock across the RPC calls serialises all sends.
                if (sentComment.Contains(commentID) || ServerCommentUtil.IsCommentEmpty(comment)) return;

                using (RpcClient client = new RpcClient(RpcClient.ServerType.Edit))
                {
                    client.CreateComment(comment, false);
                }
                // Recorded only after the edit-server call returns. If that call throws, the
                // comment is not marked as sent.
                sentComment.Add(commentID);
                WebCache.Instance.RemoveFilegroupComments(fg.FilegroupID);

                // A failure on the chat server is logged only. The comment is already stored and
                // marked as sent.
                try
                {
                    using (RpcClient client = new RpcClient(RpcClient.ServerType.Chat))
                    {
                        client.CreateComment(comment, true);
                    }
                }
                catch (Exception error)
                {
                    AppLog.Log(error);
                }
            }
        }

        /// <summary>
        /// Maps "+" to 100, "o" to 50 and "-" to 0. Any other value, or null, gives -1.
        /// </summary>
        private int GetRating(string rating)
        {
            if (rating != null)
            {
                if (rating == "+") return 100;
                if (rating == "o") return 50;
                if (rating == "-") return 0;
            }
            return -1;
        }

        private int GetQualityRating(string rating)
        {
            // Accepts one character from '1' to '5' and returns its digit value, so "4" gives 4.
            // Anything else, including "0" or "10", gives 0.
            if (rating != null && rating.Length == 1 && (rating[0] >= '1' && rating[0] <= '5')) return rating[0] - '1' + 1;
            return 0;
        }

        private void ShowRatingStatistics(WebContext ctx, CommentStatistics stats)
        {
            ctx.Set("viewRating", template.Get("Rating"));
            ctx.Set("ratingMain", stats.Rating);
            ctx.Set("viewRatingMain", template.Get("RatingText"));
            ctx.Set("ratingAudio", stats.RatingAudio);
            ctx.Set("viewRatingAudio", template.Get("RatingAudio"));
            ctx.Set("ratingImage", stats.RatingImage);
            ctx.Set("viewRatingImage", template.Get("RatingImage"));
        }

        /// <summary>
        /// Runs a DownloadWizardSelectLoader for one filegroup, started in the constructor. It
        /// keeps the latest item list and a finished flag set from the loader's events. The lock
        /// guards both fields between the event handlers and the request threads that read them.
        /// </summary>
        private class WizardLoader
        {
            private DownloadWizardSelectLoader loader;
            private List<DownloadWizardSelectLoader.DownloadItem> items = new List<DownloadWizardSelectLoader.DownloadItem>();
            private bool finished;

            public WizardLoader(Filegroup fg)
            {
                List<Filegroup> fgs = new List<Filegroup>();
                fgs.Add(fg);
                loader = new DownloadWizardSelectLoader(fgs, ArticleStatusStore.Instance);
                loader.ItemsChanged += loader_ItemsChanged;
                loader.Finished += loader_Finished;
                loader.Start();
            }

            private void loader_Finished()
            {
                lock (this) { finished = true; }
            }

            void loader_ItemsChanged(List<DownloadWizardSelectLoader.DownloadItem> items)
            {
                // Replaces the list reference rather than copying it. Readers get whatever list
                // was last reported.
                lock (this) { this.items = items; }
            }

            public bool Finished
            {
                get { lock (this) { return finished; } }
            }

            public List<DownloadWizardSelectLoader.DownloadItem> Items
            {
                get { lock (this) { return items; } }
            }
        }

        /// <summary>
        /// Holds one loader per filegroup id for all requests, so repeated visits to the wizard tab
        /// reuse the loader started by the first visit.
        /// </summary>
        private static Dictionary<long, WizardLoader> filegroupToLoader = new Dictionary<long,WizardLoader>();

        private void ShowViewWizard(WebContext ctx, Filegroup fg)
        {
            WizardLoader loader = GetWizardLoader(fg);
            // Waits at most half a second, once. If the loader is still running, the Wait part is
            // shown and a later request checks again.
            if (!loader.Finished) System.Threading.Thread.Sleep(500);
            if (!loader.Finished)
            {
                Add(ctx.GetTemplate("filegroup_wizard").Get("Wait"));
                return;
            }

            List<DownloadWizardSelectLoader.DownloadItem> items = loader.Items;
            if (items.Count == 0)
            {
                Add(ctx.GetTemplate("filegroup_wizard").Get("Empty"));
                return;
            }

            // Starts the checked items and pauses briefly, then redirects to the wizard page. The
            // redirect is thrown as a WebRedirect, so nothing after it renders.
            if (ctx.IsParam("start_download"))
            {
                StartDownloadWizard(ctx, items);
                System.Threading.Thread.Sleep(500);
                throw new WebRedirect("/wizard");
            }
            else
            {
                ctx.Set("list", new WebTableDownloadItem(items));
                Add(ctx.GetTemplate("filegroup_wizard").Get("Main"));
            }
        }

        private static void StartDownloadWizard(WebContext ctx, List<DownloadWizardSelectLoader.DownloadItem> items)
        {
            // Matches the posted ID values against each item's Hash. Items whose hash is not among
            // them are not started.
            Set<string> articleIDs = new Set<string>(ctx.GetParamList("ID"));
            foreach (DownloadWizardSelectLoader.DownloadItem item in items)
            {
                if (articleIDs.Contains(item.Hash))
                {
                    string path = null;
                    item.StartDownload(path);
                }
            }
        }

        /// <summary>
        /// Returns the existing loader for the filegroup or creates and registers a new one. The
        /// lock keeps concurrent requests from starting two loaders for the same id.
        /// </summary>
        private static WizardLoader GetWizardLoader(Filegroup fg)
        {
            lock (filegroupToLoader)
            {
                if (filegroupToLoader.ContainsKey(fg.FilegroupID)) return filegroupToLoader[fg.FilegroupID];
                WizardLoader loader = new WizardLoader(fg);
                filegroupToLoader[fg.FilegroupID] = loader;
                return loader;
            }
        }
    }
}
