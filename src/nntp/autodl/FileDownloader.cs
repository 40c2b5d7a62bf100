/*
 * Fetches articles for a download task until its PAR repair status says the data can be fixed or
 * needs no repair, or until an exit rule fires. Run starts two Loader objects, each on its own
 * thread, and waits on this object's monitor until every loader has removed itself through
 * LoaderExit. Each loader takes work from GetNextArticle under the shared lock, decodes the
 * article into the task folder, and reports back through ProcessDownloaded. ProcessDownloaded
 * rescans the new file and credits the drop in needed repair bytes to the shared "wizard" progress
 * entry. When Run ends, the total and done bytes this downloader added to that entry are
 * subtracted again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NntpApp.nntp.codec;
using NntpApp.task;
using NntpApp.util;

namespace NntpApp.nntp.autodl {

    public class FileDownloader {

        private const int NumLoaderThreads = 2;

        private DownloadTask task;
        private bool exit;
        private DownloadProgress.ProgressEntry progress;
        private List<Loader> loaders = new List<Loader>();
        /// <summary>
        /// Snapshot of the needed repair bytes at construction; it is added to the progress total
        /// here and removed again at the end of Run.
        /// </summary>
        private long initialNeededBytes;
        /// <summary>
        /// Sum of the repair-byte reductions credited to progress, kept so Run can take exactly
        /// that amount back out.
        /// </summary>
        private long bytesDone;
        /// <summary>
        /// Articles currently being fetched. They are passed to the search database so it does not
        /// hand the same article to both loaders, and they are removed once processed.
        /// </summary>
        private Set<Article> ignoredArticles = new Set<Article>();

        public FileDownloader(DownloadTask task) {
            this.task = task;
            progress = DownloadProgress.GetEntry("wizard", "wizard", true);
            this.initialNeededBytes = task.ParRepairStatus.NeededRepairBytes;
            lock (progress) {
                progress.BeginUpdate();
                progress.BytesTotal += initialNeededBytes;
                progress.EndUpdate();
            }
        }

        public void Run() {
            task.UpdateProgress();
            // InitLoader runs under the lock, so a loader that ends early blocks in LoaderExit
            // until Monitor.Wait releases the lock, and its pulse cannot be missed.
            lock (this) {
                InitLoader();
                while (loaders.Count > 0) Monitor.Wait(this);
            }
            lock (progress) {
                progress.BeginUpdate();
                progress.BytesTotal -= initialNeededBytes;
                progress.BytesDone -= bytesDone;
                progress.EndUpdate();
            }
        }

        #region related to loader

        /// <summary>
        /// Returning null tells the calling loader to stop. While the loaders' combined connection
        /// count is at least MaxConnections + 20, it polls every 100 ms. Example: with
        /// MaxConnections 10 and loaders reporting 18 and 12, the sum of 30 is not below 30, so it
        /// waits.
        /// </summary>
        private Article GetNextArticle() {
            lock (this) {
                while (true) {
                    CheckExit();
                    if (exit) return null;
                    if (IsDownloadComplete()) return null;
                    int connections = GetMaxConnections();
                    if (connections < Settings.MaxConnections + 20) {
                        break;
                    }
                    AppLog.Trace("filedownloader", "waiting because cons=" + connections + ">= max" + (Settings.MaxConnections + 20));
                    Monitor.Wait(this, 100);
                }
                // Reget the wanted size and try to find some article to download
                long wantedBytes = task.ParRepairStatus.NeededRepairBytes;
                // The needed bytes are read again on each call because every processed article can
                // lower them.
                Article article = task.SearchDatabase.GetNextArticleToDownload(wantedBytes, ignoredArticles);
                if (article == null) {
                    // Setting exit also stops the other loader on its next request, since
                    // CheckExit keeps exit set once it is true.
                    exit = true;
                    return null;
                }
                ignoredArticles.Add(article);
                return article;
            }
        }

        private int GetMaxConnections() {
            int num = 0;
            lock (this) {
                foreach (Loader l in loaders) num += l.GetMaxConnections();
            }
            return num;
        }

        /// <summary>
        /// Runs on a loader thread after a download finishes.
        /// </summary>
        private void ProcessDownloaded(Article article, bool canceled) {
            lock (this) {
                ignoredArticles.Remove(article);
                task.ParRepair.QuickScan();
                long repairNeededBefore = task.ParRepairStatus.NeededRepairBytes;

                string downloadFile = article.DownloadFile;
                if (downloadFile != null) this.task.ParRepair.ScanNewFiles(new List<string> { downloadFile }, true);

                long repairNeededAfter = task.ParRepairStatus.NeededRepairBytes;
                // The byte gain is the drop in needed repair bytes caused by the rescan. Example:
                // 5,000,000 before and 4,200,000 after gives 800,000.
                long savedBytes = repairNeededBefore - repairNeededAfter;
                bytesDone += savedBytes;
                lock (progress) {
                    progress.BeginUpdate();
                    progress.BytesDone += savedBytes;
                    progress.EndUpdate();
                }
                // Progress gets the raw difference, which may be negative, while the search
                // database gets it clamped to 0 through article.Size. Example: 800,000 for a
                // 500,000-byte article is recorded as 500,000.
                if (savedBytes < 0) savedBytes = 0;
                if (savedBytes > article.Size) savedBytes = article.Size;
                if (!canceled) this.task.SearchDatabase.ArticleDownloaded(article, savedBytes);
                this.task.UpdateProgress();
            }
        }

        private bool IsDownloadComplete() {
            // Counts as complete when the repair can fix, rename or rejoin the data, or when no
            // repair is needed.
            return task.ParRepairStatus.CanFix() || task.ParRepairStatus.Status == par.RepairStatus.NoRepairNeeded;
        }

        private void LoaderExit(Loader loader) {
            lock (this) {
                loaders.Remove(loader);
                // PulseAll wakes both Run, which waits for the loader list to empty, and any
                // GetNextArticle call polling on the connection limit.
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Exit is sticky: once set, no later check clears it.
        /// </summary>
        private void CheckExit() {
            if (exit) return;
            // Incomplete sets are dropped unless the task allows it. Example: at 70 percent
            // complete, 70 MB still needed stops the download, while 50 MB lets it continue; below
            // 50 percent it always stops.
            if (task.AvailablePercent < 100 && !task.DownloadIfIncomplete) {
                if (task.CompletePercent < 50) exit = true;
                else if (task.CompletePercent < 80 && task.ParRepairStatus.NeededRepairBytes > 60 * 1024 * 1024) exit = true;
            }
            if (IsDownloadComplete()) exit = true;
            if (task.Cancel || task.Pause) exit = true;
        }

        #endregion


        private void InitLoader() {
            // Each loader gets an ID made of the task ID and its index, such as "7_0" and "7_1".
            for (int i = 0; i < NumLoaderThreads; i++) loaders.Add(new Loader(this, task, task.DownloadFolder, "" + task.ID + "_" + i));
        }

        #region class Loader
        private class Loader {
            private FileDownloader fd;
            private string folder;
            private DownloadTask task;
            private ArticleDecoder dec;
            private String ID;
            /// <summary>
            /// Volatile because the task's cancel event sets it from another thread.
            /// </summary>
            private volatile bool canceled;
            private DownloadTask.CancelDlg cancelEvent;
            /// <summary>
            /// Reported to GetMaxConnections while no decoder is active: the part count of the
            /// article just taken, or 0 while the loader is looking for one.
            /// </summary>
            private int maxConnections;

            public Loader(FileDownloader fd, DownloadTask task, string folder, string id) {
                this.fd = fd;
                this.task = task;
                this.folder = folder;
                this.ID = id;
                // The thread starts inside the constructor, so the loader may call back into the
                // FileDownloader before it has been added to the loaders list.
                ThreadUtil.StartThread("FileDownloader " + ID, new ThreadStart(Run));
            }

            public int GetMaxConnections() {
                // Read into a local because DoDownload sets dec to null on the loader thread while
                // another thread may be calling this.
                ArticleDecoder d = dec;
                if (d != null) {
                    AppLog.Trace("filedownloader", "loader " + ID + ": GetMaxConnections = decoder.GetMaxconnections= " + d.GetMaxConnections());
                    return d.GetMaxConnections();
                }
                AppLog.Trace("filedownloader", "loader " + ID + ": GetMaxConnections = this.maxConnections= " + this.maxConnections);
                return maxConnections;
            }

            private void Run() {
                try {
                    cancelEvent = new DownloadTask.CancelDlg(Cancel);
                    task.OnCanceled += cancelEvent;
                    while (!canceled) {
                        AppLog.Trace("filedownloader", "loader " + ID + ": getting new article to download... ");
                        Article article;
                        // Picking the article and setting maxConnections happen under the
                        // FileDownloader lock, so GetMaxConnections never sees them out of step.
                        lock (fd) {
                            maxConnections = 0;
                            article = fd.GetNextArticle();
                            if (article == null) {
                                break;
                            }
                            maxConnections = article.CountParts();
                        }
                        AppLog.Trace("filedownloader", "loader " + ID + ": got the article: " + article.Subject);
                        DoDownload(article);
                    }
                } catch (Exception ex) {
                    AppLog.Log(ex);
                } finally {
                    AppLog.Trace("filedownloader", "loader " + ID + ": exit: ");
                    // Runs on every exit path, so the loader always unsubscribes and always leaves
                    // the list that Run waits on.
                    task.OnCanceled -= cancelEvent;
                    fd.LoaderExit(this);
                }
            }

            private void Cancel() {
                try {
                    var dd = dec;
                    if (dd != null) dd.Cancel();
                    canceled = true;
                } catch (Exception) { }
            }

            private void DoDownload(Article article) {
                NntpApp.task.Task taskLoader = null;
                try {
                    // An article whose target file already exists is skipped; the finally block
                    // below still processes it unless the loader was canceled.
                    if (FileUtil.ExistsFile(article.DownloadFile)) return;
                    AppLog.Trace("filedownloader", "loader " + ID + ": DoDownload " + article.Subject);
                    task.Log("log_download", article.Subject);

                    taskLoader = new LoaderTask(article);
                    taskLoader.DownloadTask = task;
                    TaskManager.Instance.FireTaskCreated(taskLoader);

                    dec = new ArticleDecoder();
                    dec.CheckDownloadsPaused = true;
                    dec.ProgressTask = taskLoader;
                    // The first Decode call passes no target file. Only when the decoder then
                    // reports IsFile is the article decoded again, at low priority, into a .tmp
                    // file in the task folder named from dec.FileName.
                    dec.Decode(article.Newsgroup, article, NntpClient.Priority.High, null);
                    if (!dec.IsFile) return;
                    ViewState state = article.GetState();
                    // The article is marked Requested during the file decode and restored
                    // afterward only if nothing else changed its state meanwhile.
                    article.SetState(ViewState.Requested);
                    try {
                        string downloadFilename = dec.FileName;
                        downloadFilename = Path.Combine(folder, FileNameUtil.FixDownloadFilename(downloadFilename) + ".tmp");
                        FileUtil.CreateFolder(folder);
                        dec.Decode(article.Newsgroup, article, NntpClient.Priority.Low, downloadFilename);
                    } finally {
                        if (article.GetState() == ViewState.Requested) article.SetState(state);
                    }
                } catch (Exception ex) {
                    AppLog.Log("Exception in loader " + ID + ": " + ex);
                } finally {
                    dec = null;
                    // Closing the application counts as a cancel, so the article is logged as
                    // canceled and not processed.
                    if (AppEvents.ClosingApp) canceled = true;
                    if (canceled) task.Log("log_download_cancel", article.Subject);
                    AppLog.Trace("filedownloader", "loader " + ID + ": DoDownlod finished ");
                    if (!canceled) fd.ProcessDownloaded(article, canceled);
                    if (task != null) {
                        try {
                            TaskManager.Instance.FireTaskFinished(taskLoader);
                        } catch (Exception) { }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Shows one article download as its own entry in the task manager, linked to the parent
        /// task and not cancelable there.
        /// </summary>
        private class LoaderTask : Task {
            private Article article;

            public LoaderTask(Article article) {
                this.article = article;
                this.Size = article.Size;
                this.QueueText = article.Subject;
                this.CanBeCanceled = false;
                this.Newsgroup = article.Newsgroup;
                Date = article.Date;
                Author = article.Author;
            }
            public override XImage GetIcon() {
                return article == null ? XImage.None : NntpUtil.GetArticleIcon(article, false, null);
            }
            public override Article GetArticle() {
                return this.article;
            }
        }

    }
}
