/*
 * Turns a download task's state into a status text from the "Download Wizard" resource table plus
 * a display color, and starts file or filegroup downloads on background threads.
 * GetDownloadTaskStatus works in two passes: the first switch picks a base text for the state, and
 * the second overrides text and color for error, finish, pause and waiting conditions. Each
 * background entry point wraps its IDs in a command object and runs that object's Run method on a
 * new named thread through ThreadUtil. DownloadFilesCmd fetches articles over an anonymous search
 * RPC connection and may queue a TaskDownload. DownloadThreadCmd fills a filegroup from the server
 * and passes it to a caller-supplied delegate; subclasses add behavior through the protected
 * virtual hooks.
 */
using System;
using System.Collections.Generic;
using NntpApp.task;
using NntpApp.util;
using System.Threading;
using NntpApp.nntp.server;

namespace NntpApp.nntp.autodl {


    public static class DownloadWizardUtil {
        private static XResource resources = new XResource("Download Wizard");
        /// <summary>
        /// Text starts empty and color black, so a state that neither switch lists gives empty
        /// black text. Example: a Download task with Pause set gets "status_Download" in the first
        /// pass, and the second pass replaces it with "status_Pause" in dark gray.
        /// </summary>
        public static void GetDownloadTaskStatus(DownloadTask task, out string text, out XColor color) {
            color = XColor.Black;
            text = "";
            DownloadState state = task.State;
            switch (state) {
                case DownloadState.Download: text = resources["status_Download"]; break;
                case DownloadState.Error: text = resources["status_Error"]; break;
                case DownloadState.Finished: text = resources["status_Finished"]; break;
                case DownloadState.Initial: text = resources["status_Initial"]; break;
                case DownloadState.PostProcess: text = resources["status_PostProcess"]; break;
                case DownloadState.Repair: text = resources["status_Repair"]; break;
                case DownloadState.Scan: text = resources["status_Scan"]; break;
                case DownloadState.Search: text = resources["status_Search"]; break;
            }
            switch (state) {
                case DownloadState.Error:
                    // ErrorMsg is used as a resource key, not as display text; when it is null,
                    // the generic "status_Error" text stays.
                    if (task.ErrorMsg != null) text = resources[task.ErrorMsg];
                    color = XColor.DarkRed;
                    break;
                case DownloadState.Finished: color = XColor.DarkBlue; break;
                default:
                    // A task's own Pause flag applies to every state that reaches this branch, but
                    // the global pause flag only applies to tasks in the Download state.
                    if (task.Pause || (AppEvents.IsPaused && task.State == DownloadState.Download)) {
                        text = resources["status_Pause"];
                        color = XColor.DarkGray;
                    } else if (state == DownloadState.Download) {
                        if (!task.IsRunning) text = resources["status_Download_wait"];
                        else text = resources["status_Download"];
                        // When the server forbids downloads and the task is waiting, the text
                        // becomes pause, while the color still follows IsRunning from the line
                        // below.
                        if (!ServerPermission.DownloadAllowed && task.IsWaiting) text = resources["status_Pause"];
                        color = !task.IsRunning ? XColor.Black : XColor.DarkBlue;
                    } else if (state == DownloadState.Search && task.IsWaiting && task.AvailablePercent < 100 && task.SearchDatabase == null) {
                        text = resources["status_Search_wait"];
                        color = XColor.DarkRed;
                    } else if (state == DownloadState.Repair || state == DownloadState.PostProcess) {
                        // Repair and PostProcess keep their base text unless the task is not
                        // running while a preview is active.
                        if (!task.IsRunning && audio.PreviewingFiles.Instance.IsPreview()) {
                            text = resources["status_Preview_wait"];
                            color = XColor.DarkGray;
                        }
                    } else if (state == DownloadState.Initial) {
                        // A waiting task in the Initial state is shown with the search text rather
                        // than the initial one.
                        if (task.IsWaiting) {
                            text = resources["status_Search"];
                            color = XColor.Black;
                        }
                    }
                    break;
            }
        }







        /// <summary>
        /// Returns at once. Failures inside the command are reported through
        /// AppEvents.ErrorWithNotification on the worker thread, so the caller never sees them.
        /// </summary>
        public static void DownloadFilesInBackground(long[] fileIDs) {
            DownloadFilesCmd cmd = new DownloadFilesCmd(fileIDs, true);
            ThreadUtil.StartThread("DownloadFiles", new ThreadStart(cmd.Run));
        }
        /// <summary>
        /// The filegroup starts with only an ID and an empty title, so GetThreadFiles later takes
        /// the title from the server. MessageID carries the ID as a string because the
        /// DownloadThreadCmd constructor re-parses FilegroupID from it.
        /// </summary>
        public static void DownloadFilegroupInBackground(long threadID, DownloadThreadCmd.StartDownloadDlg doDownload) {
            Filegroup thread = new Filegroup();
            thread.Title = "";
            thread.MessageID = threadID.ToString();
            thread.FilegroupID = threadID;
            DownloadThreadCmd cmd = new DownloadThreadCmd(thread, doDownload);
            ThreadUtil.StartThread("DownloadFilegroup", new ThreadStart(cmd.Run));
        }

        /// <summary>
        /// The base hooks do nothing, and DoShowThreadFiles reports success, so a plain instance
        /// with startDownload set queues the download without any UI step.
        /// </summary>
        public class DownloadFilesCmd {

            protected long[] FileIDs;
            protected bool StartDownload;

            public DownloadFilesCmd(long[] fileIDs, bool startDownload) {
                this.FileIDs = fileIDs;
                this.StartDownload = startDownload;
            }

            public virtual void Run() {
                try {
                    List<Article> articles;
                    using (RpcClient rpcClient = new RpcClient(RpcClient.ServerType.SearchAnonymous)) {
                        articles = rpcClient.GetArticles(FileIDs);
                    }
                    // An empty article list ends the command quietly without creating a task.
                    if (articles.Count > 0) {
                        // If the first article is not a ServerArticle, the cast throws, and the
                        // catch below reports the error.
                        ServerArticle s = (ServerArticle)articles[0];
                        string subject = s.Subject;
                        Filegroup thread = new Filegroup();
                        thread.Title = subject;
                        thread.MessageID = s.ThreadID.ToString();
                        thread.Articles = articles;

                        string groupName = s.Newsgroup;
                        bool res;
                        // The hook's out value decides whether the download task is created; the
                        // task is queued only when the command was built with startDownload true.
                        DoShowThreadFiles(groupName, thread, subject, out res);
                        if (StartDownload) {
                            if (res) {
                                NntpApp.task.TaskDownload task = new NntpApp.task.TaskDownload(groupName, thread.MessageID, subject, articles, false);
                                task.Run();
                                OpenQueueTab();
                            }
                        }
                    }

                } catch (Exception ex) {
                    AppEvents.ErrorWithNotification(ex, false);
                }
            }

            /// <summary>
            /// Overrides may show the files and report through the out value whether the download
            /// should go ahead.
            /// </summary>
            protected virtual void DoShowThreadFiles(string groupName, Filegroup thread, string title, out bool newTabCreated) {
                newTabCreated = true;
            }
            protected virtual void OpenQueueTab() { }
        }

        public class DownloadThreadCmd {

            public delegate void StartDownloadDlg(Filegroup thread);

            protected Filegroup thread;
            protected StartDownloadDlg doDownload;

            public DownloadThreadCmd(Filegroup thread, StartDownloadDlg doDownload) {
                this.thread = thread;
                // FilegroupID is overwritten from MessageID, with 0 when it does not parse.
                // Example: a MessageID of "abc" gives 0, and Run then returns without any RPC
                // call.
                thread.FilegroupID = StringUtil.ToLong(thread.MessageID, 0);
                this.doDownload = doDownload;
            }

            protected void GetThreadFiles() {
                using (RpcClient rpcClient = new RpcClient(RpcClient.ServerType.SearchAnonymous)) {
                    Filegroup actualThread;
                    // Replaces the filegroup's article list with the server's, even if it was
                    // filled before.
                    List<Article> articles = rpcClient.GetThreadFiles(thread.FilegroupID, out actualThread, null);
                    thread.Articles = articles;
                    if (actualThread != null) {
                        // A title supplied by the caller wins; the server's title is used only
                        // when the caller's is empty.
                        if (StringUtil.IsEmpty(thread.Title)) thread.Title = actualThread.Title;
                        thread.ThreadType = actualThread.ThreadType;
                        thread.Newsgroup = actualThread.Newsgroup;
                        thread.NumComments = actualThread.NumComments;
                        thread.AvgRating = actualThread.AvgRating;
                        thread.Flags = actualThread.Flags;
                        thread.Size = actualThread.Size;
                        thread.FirstDate = actualThread.FirstDate;
                        thread.LastDate = actualThread.LastDate;
                        thread.MessageID = actualThread.MessageID;
                        thread.Upload = actualThread.Upload;
                        thread.User = actualThread.User;
                        thread.IsNfo = actualThread.IsNfo;
                        thread.IsIndex = actualThread.IsIndex;
                        // The server's ID and MessageID replace the requested ones, so the
                        // delegate sees the filegroup as the server reports it.
                        thread.FilegroupID = actualThread.FilegroupID;
                    }
                    // Last fallback for the title: the subject of the first article, used when
                    // neither the caller nor the server gave one.
                    if (StringUtil.IsEmpty(thread.Title) && articles.Count > 0) {
                        String title = articles[0].Subject;
                        thread.Title = title;
                    }
                }
            }

            public virtual void Run() {
                if (thread.FilegroupID == 0) return;
                try {
                    GetThreadFiles();
                    // The delegate runs on the background thread, and any exception it throws is
                    // logged through AppEvents.Error.
                    if (doDownload != null) doDownload(thread);
                } catch (Exception ex) {
                    AppEvents.Error(ex);
                }
            }
        }
    }
}
