/*
 * Serves articles to a local HTTP client at URLs of the form /files/<key>/<name>. CreateURL
 * registers each message ID once under a random hexadecimal key, together with its newsgroup,
 * thread and list of sibling articles. Run finds the entry by the key in the request path. If a
 * downloaded copy exists it sends that file; otherwise it may prefetch message IDs for sibling
 * server articles and then streams the article through FileStreamTask. StartPlaying and
 * StopPlaying let only one stream per entry run at a time. The class is used through the single
 * static Instance.
 */
using System;
using System.IO;
using System.Text;

using NntpApp.nntp.server;
using NntpApp.util.httpd;
using NntpApp.util;

namespace NntpApp.nntp.audio
{
    public class FileStreamServlet : HttpServlet
    {
        private class FileEntry
        {
            public Article article;
            public string newsgroup;
            public string threadName;
            public string threadID;
            public bool playing;
            public long preloadBytes;
            public System.Collections.Generic.List<Article> allArticles;
        }

        private FileStreamServlet()
        {
        }

        public static FileStreamServlet Instance = new FileStreamServlet();

        private Map<string, FileEntry> KeyToEntry = new Map<string, FileEntry>();
        private Map<string, string> MessageIDToKey = new Map<string, string>();
        /// <summary>
        /// FileIDs already claimed for prefetching, shared by all entries. Nothing in this class
        /// removes them, so each file is claimed at most once per process.
        /// </summary>
        private static Set<Int64> prefetchIgnoreIDs = new Set<Int64>();
        private static Random rnd = new Random();

        public override void Run(HttpRequest req, HttpResponse res)
        {
            try
            {
                // Other methods get no response written at all.
                if (req.Method != "GET")
                    return;

                FileEntry entry = GetEntryForRequest(req);
                if (entry == null)
                    return;

                // Streaming is skipped whenever the local-file path handled the request, including
                // when copying failed partway.
                if (SendDownloadedFile(entry, res))
                    return;

                PrefetchFileParts(entry);

                StartPlaying(entry);
                try
                {
                    FileStreamTask task = new FileStreamTask(entry.newsgroup, entry.threadName, entry.threadID, entry.article, res);
                    task.Run();
                }
                finally
                {
                    StopPlaying(entry);
                }
            }
            catch (IOException)
            {
                return;
            }
            catch (Exception ex)
            {
                AppLog.Log(ex);
            }
        }

        /// <summary>
        /// Acts only when the requested article itself still lacks message IDs. It then claims
        /// sibling server articles that need them, stopping once 175 parts are collected, and
        /// fetches only batches of at least 30 parts across at least 2 files. Example: three files
        /// of 20 parts each give 60 parts in 3 files, so they are fetched; one file of 100 parts is
        /// skipped. Claimed IDs stay in the ignore set even when the batch is skipped.
        /// </summary>
        private void PrefetchFileParts(FileEntry entry)
        {
            try
            {
                if (entry == null || entry.article == null || entry.allArticles == null)
                    return;

                if (!ArticleNeedsPrefetching(entry.article))
                    return;

                var prefetchList = new System.Collections.Generic.List<Article>();
                var totalParts = 0;
                lock (prefetchIgnoreIDs)
                {
                    foreach (var a in entry.allArticles)
                    {
                        var sa = a as ServerArticle;
                        if (sa != null && ArticleNeedsPrefetching(sa) && prefetchIgnoreIDs.Add(sa.FileID))
                        {
                            prefetchList.Add(a);
                            totalParts += sa.TotalParts;
                            if (totalParts >= 175)
                                break;
                        }
                    }
                }

                if (totalParts < 30 || prefetchList.Count < 2)
                    return;

                Article.PrefetchMessageIDs(prefetchList);
            }
            catch (Exception ex)
            {
                AppLog.Log("PrefetchFileParts", ex);
            }
        }

        private bool ArticleNeedsPrefetching(Article article)
        {
            if (article == null)
                return false;

            // Only server articles with a positive FileID that still need message IDs qualify.
            return article is ServerArticle && ((ServerArticle)article).NeedsMessageIDs() && ((ServerArticle)article).FileID > 0;
        }

        /// <summary>
        /// Returns false only when there is no readable local file, so the caller goes on to
        /// stream. Once sending has started it returns true even on error, so the caller does not
        /// begin a second response.
        /// </summary>
        private bool SendDownloadedFile(FileEntry entry, HttpResponse res)
        {
            string path;

            try
            {
                path = entry.article.DownloadFile;
                if (path == null || !File.Exists(path))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            // Enter and Leave are paired through the finally block for as long as the file is
            // being sent.
            PreviewingFiles.Instance.Enter();

            try
            {
                res.Header["Content-Type"] = MimeType.GetByFilename(FileNameUtil.GetFilenameWithoutFolder(path));
                res.Header["Content-Length"] = new FileInfo(path).Length.ToString();

                Stream srcstream = File.OpenRead(path);
                try
                {                
                    StreamUtil.Copy(srcstream, res.Stream);                
                }
                finally
                {
                    srcstream.Close();
                }

                // Missing flush caused endless stream with mp3s.
                res.Stream.Flush(); // Missing flush caused endless stream with mp3s

                return true;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                PreviewingFiles.Instance.Leave();
            }
        }

        public string CreateURL(Article article, string newsgroup, string thread_name, string threadID, int server_port, string filename, System.Collections.Generic.List<Article> allArticles)
        {
            lock (this)
            {
                string key = MessageIDToKey[article.MessageID];
                if (key == null)
                {
                    // The key mixes the truncated clock ticks, the message ID hash and a random
                    // number, then makes the result non-negative and formats it as hexadecimal.
                    int hashedKey = (int)DateTime.Now.Ticks;
                    hashedKey ^= article.MessageID.GetHashCode();
                    hashedKey += rnd.Next();
                    hashedKey = System.Math.Abs(hashedKey);
                    key = Convert.ToString(hashedKey, 16);

                    // Later calls with the same message ID reuse this key and entry, so the first
                    // call's newsgroup, thread and article list are the ones kept. Only the port
                    // and filename affect the returned URL.
                    MessageIDToKey[article.MessageID] = key;

                    FileEntry entry = new FileEntry();
                    entry.article = article;
                    entry.newsgroup = newsgroup;
                    entry.threadName = thread_name;
                    entry.threadID = threadID;
                    entry.allArticles = allArticles;                    

                    KeyToEntry[key] = entry;
                }

                return "http://localhost:" + server_port + "/files/" + key + "/" + GetFilename(article, filename);
            }
        }
        
        private FileEntry GetEntryForRequest(HttpRequest req)
        {
            // For "/files/ab12/song.mp3" the split gives "", "files", "ab12", "song.mp3", so index
            // 2 is the key. An unknown key gives null.
            string[] split = req.Path.Split(new char[] { '/' });
            if (split.Length < 3)
                return null;

            lock (this)
            {
                return KeyToEntry[split[2]];
            }
        }

        /// <summary>
        /// A name starting with "*" is used as given, without the star. Otherwise the filename is
        /// used if it is longer than 12 characters, else the subject. Characters other than
        /// letters, digits, "_" and "." become spaces, spaces are condensed and turned into
        /// underscores, and the result is cut to 120 characters. Example: "song-01.mp3" becomes
        /// "song 01.mp3" and then "song_01.mp3".
        /// </summary>
        private static string GetFilename(Article article, string filename)
        {
            if (filename != null && filename.StartsWith("*"))
                return filename.Substring(1);

            StringBuilder sb = new StringBuilder();

            string subject = article.Subject;
            if(StringUtil.IsNotEmpty(filename) && filename.Length > 12)
                subject = filename;

            foreach(char ch in subject)
            {
                if((ch >= 'a' && ch <= 'z')
                || (ch >= 'A' && ch <= 'Z')
                || (ch >= '0' && ch <= '9')
                || ("_." .IndexOf(ch) != -1))
                    sb.Append(ch);
                else
                    sb.Append(' ');
            }

            string s = sb.ToString();
            s = StringUtil.CondenseSpaces(s);
            s = s.Replace(" ", "_");

            const int MaxLength = 120;
            s = StringUtil.Left(s, MaxLength);

            return s;
        }

        private void StartPlaying(FileEntry entry)
        {
            lock (entry)
            {
                // Each wait lasts at most 30 seconds, but the loop waits again while the flag is
                // still set, so the caller proceeds only after the current stream stops.
                while (entry.playing)
                    System.Threading.Monitor.Wait(entry, new TimeSpan(0, 0, 30));

                entry.playing = true;
            }
        }

        private void StopPlaying(FileEntry entry)
        {
            lock (entry)
            {
                entry.playing = false;
                // Wakes every waiter; the first one to reacquire the lock sets playing again and
                // the others go back to waiting.
                System.Threading.Monitor.PulseAll(entry);
            }
        }
    }
}
