/*
 * Runs NNTP commands against a set of news servers and fails over between them. Each public method
 * wraps its request in a Command subclass and passes it to Run. Run picks candidate servers, tries
 * them through TryRun, and returns the first successful result or throws the first error it
 * recorded. Each command carries flags that GetServerList and FilterServerList use to narrow and
 * order the servers for each round: pipelining, flatrate, streaming, a server filter, an article
 * date and file IDs. With single-server mode on, the first server that succeeds is pinned for this
 * client. First parts of articles are kept in a small cache shared by all instances.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security;
using System.Threading;

using NntpApp.util;
using NntpApp.nntp.newzbin;

namespace NntpApp.nntp
{
    public class NntpClient
    {
        /// <summary>
        /// Error count at which the pinned-server loop in Run gives up and throws the first error
        /// it recorded.
        /// </summary>
        private const int MaxErrors = 30;

        public enum Priority
        {
            Low,
            Normal,
            High
        }

        /// <summary>
        /// Passed with every connection request to NntpConnectionPool.GetConnection.
        /// </summary>
        private Priority priority;

        public NntpClient(Priority priority)
        {
            this.priority = priority;
        }

        /// <summary>
        /// Set by TryRun on the first success while single-server mode is on; nothing shown clears
        /// it, so turning the mode off later does not unpin a server already chosen.
        /// </summary>
        private NewsServer singleServer;
        private bool singleServerEnabled;

        /// <summary>
        /// Only decides whether a server gets pinned; Run checks singleServer itself, not this
        /// flag.
        /// </summary>
        public void SetSingleServerEnabled(bool singleServerEnabled)
        {
            this.singleServerEnabled = singleServerEnabled;
        }

        public NntpProtocol.GroupInfo GetGroupInfo(String newsgroup)
        {
            Command<NntpProtocol.GroupInfo> cmd = new CmdGroupInfo(newsgroup);
            return Run<NntpProtocol.GroupInfo>(cmd, newsgroup, false);
        }

        #region Article methods (GetArticleHeader, GetArticleComplete, GetArticleLines, ExistsMessage)
        public String GetArticleHeader(String newsgroup, String messageID, bool isUpload)
        {
            Command<String> cmd = new CmdGetArticle(newsgroup, messageID, CmdGetArticle.CmdType.Header);
            return Run<String>(cmd, newsgroup, isUpload);
        }

        public String GetArticleComplete(String newsgroup, String messageID, bool isUpload)
        {
            Command<String> cmd = new CmdGetArticle(newsgroup, messageID, CmdGetArticle.CmdType.Complete);
            return Run<String>(cmd, newsgroup, isUpload);
        }

        /// <summary>
        /// Only first parts go through the shared cache: a cached first part is returned without a
        /// download, and a downloaded first part is stored when it is not null. FileID, FilegroupID
        /// and ArticleDate feed the not-found and retention filters in FilterServerList.
        /// </summary>
        public String[] GetArticleLines(String newsgroup, String messageID, bool isUpload, int articleSize, 
            NntpProtocol.ProgressHandler progress, bool firstPart, long fileID, long filegroupID, bool useFlatrate, bool useStreaming, DateTime articleDate)
        {
            String[] response;
            
            if (firstPart)
            {
                response = GetCachedArticle(messageID);
                if (response != null) return response;
            }            
            
            Command<String[]> cmd = new CmdGetArticleLines(newsgroup, messageID, articleSize, progress, useFlatrate);
            cmd.FileID = fileID;
            cmd.FilegroupID = filegroupID;
            cmd.ArticleDate = articleDate;
			cmd.UseStreaming = useStreaming;
			response = Run<String[]>(cmd, newsgroup, isUpload);

            if (firstPart && response != null) SetCachedArticle(messageID, response);
            return response;
        }

        public bool ExistsMessage(String newsgroup, String messageID, bool isUpload)
        {
            Command<bool> cmd = new CmdExistsMessage(newsgroup, messageID);
            return Run<bool>(cmd, newsgroup, isUpload);
        }
        #endregion

        #region Overviews by date
        public List<NntpProtocol.MessageInfo> GetOverviewAsList(String newsgroup, String range, Encoding encoding)
        {
            Command<List<NntpProtocol.MessageInfo>> cmd = new CmdGetOverviewAsList(newsgroup, range, encoding);
            return Run<List<NntpProtocol.MessageInfo>>(cmd, newsgroup, false);
        }
        #endregion

        public void PostMessage(String newsgroup, String[] lines)
        {
            Command<bool> cmd = new CmdPostMessage(newsgroup, lines);
            Run<bool>(cmd, newsgroup, false);
        }

        #region Execution of commands

        /// <summary>
        /// GetServerList and TryRun read these fields before Run(nntp) is called. The defaults give
        /// flatrate servers and no filtering, and ArticleDate at MinValue skips the retention
        /// check.
        /// </summary>
        private abstract class Command<T>
        {
            /// <summary>
            /// Applies only to the first of TryRun's attempts on a server; later attempts ask for a
            /// plain connection.
            /// </summary>
            public bool UsePipelining;
            public bool UseFlatrate = true;
			public bool UseStreaming;
            public FilterServerEnum FilterServers = FilterServerEnum.All;
            public DateTime ArticleDate = DateTime.MinValue;
            public long FileID;
            public long FilegroupID;
            
            public abstract T Run(NntpProtocol nntp);
        }

        /// <summary>
        /// One instance is shared by every TryRun call of a single Run, so Errors holds failures
        /// from all servers and attempts, and Run throws the earliest.
        /// </summary>
        private class Status<T>
        {
            public T Result;
            public List<Exception> Errors = new List<Exception>();
        }

        /// <summary>
        /// Upload requests fall back to normal servers when Settings.FreezoneEnabled is false, and
        /// only non-upload requests are checked against trial and account state. Without a pinned
        /// server, Run makes one pass over the filtered list with timeout 0, then up to seven
        /// rounds with fresh lists. It returns default(T) only when nothing succeeded and no error
        /// was recorded.
        /// </summary>
        private T Run<T>(Command<T> cmd, String newsgroup, bool isUpload)
        {
			if (isUpload && !Settings.FreezoneEnabled) isUpload = false; // No upload servers -> use normal NNTP servers

            if (!isUpload)
            {
                // Check number of downloaded articles
                if (AppConfig.Instance.IsTrialExpired()) throw new AppException(ErrorCode.ErrDownloadLimit);
                if (!AppConfig.Instance.IsAccountConfigured) throw new AppException(ErrorCode.ErrLoginFailed);
            }

            Status<T> status = new Status<T>();

            // Once a server is pinned, no other server is tried. The loop ends only on success,
            // after MaxErrors errors, or when the app closes.
            if (singleServer != null)
            {
                // TryRun gets a null triedServers and a 2000 timeout here. A failed connection
                // that records no error keeps the loop going until an error is recorded or the app
                // closes.
                while (true)
                {
                    if (TryRun<T>(cmd, newsgroup, singleServer, 2000, status, null)) return status.Result;
                    if (status.Errors.Count >= MaxErrors) throw status.Errors[0];
                    if (AppEvents.ClosingApp) throw new AppException(ErrorCode.ErrConnectionClosed);
                }
            }

            // Holds each server for which a connection was obtained; it shortens later timeouts
            // and tells the retry loop whether any server was reachable.
            Set<NewsServer> triedServers = new Set<NewsServer>();
            List<NewsServer> servers = GetServerList<T>(cmd, isUpload, 0);
            foreach (NewsServer server in servers) if (TryRun<T>(cmd, newsgroup, server, 0, status, triedServers)) return status.Result;

            int retry = 0;
            while (retry < 7)
            {
                if (AppEvents.ClosingApp) throw new AppException(ErrorCode.ErrConnectionClosed);

                // Passing retry + 1 means FilterServerList sees 1 to 7 here, after 0 on the first
                // pass. The Article filters therefore apply on the first pass and while retry is 0
                // or 1, and the Headers fallback list appears once retry reaches 2.
                servers = GetServerList<T>(cmd, isUpload, retry + 1);
                // When filters leave no servers, the loop waits and counts a retry.
                if (servers.Count <= 0) { Thread.Sleep(1000); retry++; continue; }

                foreach (NewsServer server in servers)
                {
                    // On retry 1, a server already tried in the first pass gets 1000 and an
                    // untried one gets 1500; in the round with retry 0 both use 0.
                    int timeout = triedServers.Contains(server) ? 1000 : 1500;
                    if (retry == 0) timeout = 0;
                    if (TryRun<T>(cmd, newsgroup, server, timeout, status, triedServers)) return status.Result;
                }

                // If no connection has been obtained from any server yet, the round does not
                // count: Run sleeps one second and repeats without limit until a connection is
                // made or the app closes.
                if (triedServers.Count <= 0) Thread.Sleep(1000);
                else retry++;
            }

            if (status.Errors.Count > 0) throw status.Errors[0];
            return default(T);
        }

        /// <summary>
        /// Copies the servers NewsServerList gives for the command's flatrate, upload and streaming
        /// flags into a new list, then applies the command's filter for this retry.
        /// </summary>
        private List<NewsServer> GetServerList<T>(Command<T> cmd, bool uploadServer, int retry)
        {
            List<NewsServer> servers = new List<NewsServer>();

            NewsServerList list = NewsServerList.Instance;
            foreach (NewsServer s in list.GetList(cmd.UseFlatrate, uploadServer, cmd.UseStreaming)) servers.Add(s);
            servers = FilterServerList(servers, cmd.FilterServers, retry, cmd.ArticleDate, cmd.FileID, cmd.FilegroupID);

            return servers;
        }

        /// <summary>
        /// Article filtering narrows without emptying: each step is kept only if at least one
        /// server remains, and from retry 3 on the full list is returned. Headers returns the
        /// ClientHeaders servers and, from retry 3 on, appends the whole list sorted by ID, so
        /// those servers appear twice and come first. Posting may return an empty list, which makes
        /// Run wait and count a retry.
        /// </summary>
        private List<NewsServer> FilterServerList(List<NewsServer> servers, FilterServerEnum filter, int retry, DateTime articleDate, long fileID, long filegroupID)
        {
            if (filter == FilterServerEnum.All) return servers;
            
            if (filter == FilterServerEnum.Article)
            {
                if (retry <= 2)
                { 
                    List<NewsServer> servers2 = FilterNewsserverNotFound(servers, fileID, filegroupID);
                    if (servers2.Count >= 1) servers = servers2;

                    servers2 = FilterNewsserverRetention(servers, articleDate);
                    if (servers2.Count >= 1) servers = servers2;
                }
                return servers;
            }

            if (filter == FilterServerEnum.Headers)
            {
                List<NewsServer> fitting = new List<NewsServer>();
                foreach (NewsServer s in servers) if (s.ClientHeaders) fitting.Add(s);

                if (retry >= 3)
                {
                    List<NewsServer> others = new List<NewsServer>(servers);
                    others.Sort(delegate(NewsServer a, NewsServer b) { return a.ID.CompareTo(b.ID); });
                    fitting.AddRange(others);
                }

                return fitting;
            }

            if (filter == FilterServerEnum.Posting)
            {
                List<NewsServer> fitting = new List<NewsServer>();
                foreach (NewsServer s in servers) if (s.ClientPosting) fitting.Add(s);
                return fitting;
            }

            return servers;
        }

        private List<NewsServer> FilterNewsserverRetention(List<NewsServer> servers, DateTime articleDate)
        {
            // MinValue means no article date is known, so every server is kept.
            if (articleDate == DateTime.MinValue) return servers;

            List<NewsServer> servers2 = new List<NewsServer>();
            // Keeps servers with no MaxRetention set, or whose MaxRetention is not later than the
            // article date.
            foreach (NewsServer s in servers)
                if (s.MaxRetention == DateTime.MinValue || articleDate >= s.MaxRetention)
                    servers2.Add(s);

            return servers2;
        }

        private List<NewsServer> FilterNewsserverNotFound(List<NewsServer> servers, long fileID, long filegroupID)
        {
            // Without a file or filegroup ID there is nothing to look up in NewsServerNotFound.
            if (fileID <= 0 && filegroupID <= 0) return servers;

            List<NewsServer> servers2 = new List<NewsServer>();
            foreach (NewsServer s in servers)
                if (!NewsServerNotFound.Instance.ExistsNotFoundEntry(s, fileID, filegroupID))
                    servers2.Add(s);

            return servers2;
        }

        /// <summary>
        /// Makes up to seven attempts on one server and logs every exception into status.Errors.
        /// Only ErrConnectionClosed leads to another attempt; any other exception ends with false.
        /// It also returns false, without recording an error, when the pool gives no connection.
        /// Each attempt's connection is released in finally with the same pipelining flag it was
        /// requested with.
        /// </summary>
        private bool TryRun<T>(Command<T> cmd, String newsgroup, NewsServer server, int timeout, Status<T> status, Set<NewsServer> triedServers)
        {
            if (server == null) return false;

            int repeatCount = 7;
            for (int i = 0; i < repeatCount; i++)
            {
                bool isPipelined = cmd.UsePipelining;
                if (i > 0) isPipelined = false; // fallback to non-pipelined connection
                NntpProtocol nntp = NntpConnectionPool.Instance.GetConnection(server, priority, timeout, isPipelined);
                if (nntp == null) return false;

                // Added only after a connection was obtained, so Run's sleep-without-retry branch
                // can tell unreachable servers from failing ones.
                if (triedServers != null) triedServers.Add(server);

                try
                {
                    try
                    {
                        status.Result = cmd.Run(nntp);
                    }
                    catch (ThreadAbortException)
                    {
                        nntp.Close(); // Interrupt download, wait till the connection is aborted
                        return true;
                    }
                    
                    // Pins the first server that succeeds while single-server mode is on; every
                    // later Run on this client uses only it.
                    if (singleServerEnabled && singleServer == null) singleServer = server;
                    return true;
                }
                catch (Exception e)
                {
                    AppLog.Log(server.Name, e);
                    status.Errors.Add(e);
                    if (AppException.IsCode(e, ErrorCode.ErrConnectionClosed))
                    {
                        continue;
                    }
                    return false;
                }
                finally
                {
                    NntpConnectionPool.Instance.ReleaseConnection(nntp, isPipelined);
                }
            }

            return false;
        }
        #endregion


        #region Commands
        //----------------------------------------------------
        // Commands
        //----------------------------------------------------
        private class CmdGetArticle : Command<String>
        {
            public enum CmdType
            {
                Header,
                Body,
                Complete
            }

            CmdType cmd;
			string newsgroup;
            string messageID;

            public CmdGetArticle(string newsgroup, String messageID, CmdType cmd)
            {
                this.newsgroup = newsgroup;
                this.messageID = messageID;
                this.cmd = cmd;
            }

            public override string Run(NntpProtocol nntp)
            {
                nntp.SelectGroupIfRequired(newsgroup);
                if (cmd == CmdType.Body) return nntp.GetArticleBody(messageID, null);
                else if (cmd == CmdType.Header) return nntp.GetArticleHeader(messageID);
                else if (cmd == CmdType.Complete) return nntp.GetArticleComplete(messageID);
                return null;
            }
        }

        private class CmdGetArticleLines : Command<String[]>
        {
            string newsgroup;
            string messageID;
            NntpProtocol.ProgressHandler progress;
            int articleSize;

            public CmdGetArticleLines(string newsgroup, String messageID, int articleSize, NntpProtocol.ProgressHandler progress, bool useFlatrate)
            {
                this.newsgroup = newsgroup;
                this.messageID = messageID;
                this.progress = progress;
                this.articleSize = articleSize;
                this.UseFlatrate = useFlatrate;

                // Article downloads ask for a pipelined connection on the first attempt and use
                // the Article filter, so not-found history and retention narrow the servers.
                this.UsePipelining = true;
                this.FilterServers = FilterServerEnum.Article;
            }

            /// <summary>
            /// Records in NewsServerNotFound whether this server had the article: true after a
            /// usable download, false on ErrArticleNotFound. An incomplete article throws a plain
            /// Exception, which records nothing and is not another attempt on the same server in
            /// TryRun.
            /// </summary>
            public override string[] Run(NntpProtocol nntp)
            {
                try
                {
                    String[] response = nntp.GetArticleLinesPipeline(newsgroup, messageID, progress);

                    // Fails when the received size is under half the expected size: articleSize
                    // 400000 gives a limit of 200000, so receiving 150000 throws. A size of 0 or
                    // less skips the check.
                    if (articleSize > 0 && NntpUtil.GetArticleSize(response) < (int)(articleSize * 0.5))
                    {
                        AppLog.Log("Article is incomplete: " + messageID);
                        throw new Exception("Article is incomplete: " + messageID);
                    }

                    NewsServerNotFound.Instance.AddEntry(nntp.GetServer(), FileID, FilegroupID, true);
                    return response;
                }
                catch (AppException ae)
                {
                    if (ae.Code == ErrorCode.ErrArticleNotFound) 
                        NewsServerNotFound.Instance.AddEntry(nntp.GetServer(), FileID, FilegroupID, false);
                    throw;
                }
            }
        }

        //----------------------------------------------------

        private class CmdExistsMessage : Command<bool>
        {
            string newsgroup;
            string messageID;

            public CmdExistsMessage(string newsgroup, String messageID)
            {
				this.newsgroup = newsgroup;
                this.messageID = messageID;
            }

            public override bool Run(NntpProtocol nntp)
            {
				nntp.SelectGroupIfRequired(newsgroup);
                return nntp.ExistsMessage(messageID);
            }
        }

        //----------------------------------------------------

        private class CmdGetOverviewAsList : Command<List<NntpProtocol.MessageInfo>>
        {
            string newsgroup;
            string range;
            Encoding encoding;

            public CmdGetOverviewAsList(string newsgroup, String range, Encoding encoding)
            {
                this.newsgroup = newsgroup;
                this.range = range;
                this.encoding = encoding;

                // FilterServerList then offers only ClientHeaders servers until its later
                // fallback.
                this.FilterServers = FilterServerEnum.Headers;
                this.UseFlatrate = false;
            }

            public override List<NntpProtocol.MessageInfo> Run(NntpProtocol nntp)
            {
				nntp.SelectGroup(newsgroup, true);
                return nntp.GetOverviewAsList(range, encoding);
            }
        }

        //----------------------------------------------------

        private class CmdPostMessage : Command<bool>
        {
            string newsgroup;
            String[] lines;

            public CmdPostMessage(string newsgroup, String[] lines)
            {
                this.newsgroup = newsgroup;
                this.lines = lines;

                // Only ClientPosting servers are used; if none exist, Run sleeps through its seven
                // retries and PostMessage returns without an error.
                this.FilterServers = FilterServerEnum.Posting;
                this.UseFlatrate = false;
            }

            public override bool Run(NntpProtocol nntp)
            {
				nntp.SelectGroup(newsgroup);
                nntp.PostMessage(lines);
                return true;
            }
        }

        //----------------------------------------------------

        private class CmdGroupInfo : Command<NntpProtocol.GroupInfo>
        {
            string newsgroup;

            public CmdGroupInfo(string newsgroup)
            {
                this.newsgroup = newsgroup;

                // Group info uses the same ClientHeaders selection as overviews.
                this.FilterServers = FilterServerEnum.Headers;
                this.UseFlatrate = false;
            }

            public override NntpProtocol.GroupInfo Run(NntpProtocol nntp)
            {
                return nntp.SelectGroup(newsgroup);
            }
        }
        #endregion


        #region Chaching
        private class CachedMessage
        {
            public String MessageID;
            public String[] Article;
        }

        /// <summary>
        /// Static, so it is shared by all NntpClient instances; every access locks the list.
        /// </summary>
        private static List<CachedMessage> cachedMessages = new List<CachedMessage>();
        private const int MaxCachedMessages = 10;

        /// <summary>
        /// Returns the first entry with the same ID and hands out the stored array itself.
        /// </summary>
        private String[] GetCachedArticle(String messageID)
        {
            lock (cachedMessages)
            {
                foreach (CachedMessage cachedMessage in cachedMessages)
                    if (cachedMessage.MessageID == messageID) 
                        return cachedMessage.Article;
            }
            return null;
        }

        /// <summary>
        /// Appends without checking for an existing entry and drops the oldest once more than
        /// MaxCachedMessages are held, so at most 10 remain.
        /// </summary>
        private void SetCachedArticle(String messageID, String[] article)
        {
            lock (cachedMessages)
            { 
                CachedMessage cachedMessage = new CachedMessage();
                cachedMessage.MessageID = messageID;
                cachedMessage.Article = article;
                cachedMessages.Add(cachedMessage);

                if (cachedMessages.Count > MaxCachedMessages) cachedMessages.RemoveAt(0);
            }
        }

        #endregion

        /// <summary>
        /// Chooses how FilterServerList narrows the servers for a command.
        /// </summary>
        private enum FilterServerEnum
        {
            All, Article, Posting, Headers
        }
    }
}
