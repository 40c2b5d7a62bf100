/*
 * Runs upload-related RPC actions off the calling thread and reports results through callbacks
 * that run on the worker thread. DeleteUploads, ChangeUploadState and ToggleAutoUpload each pass a
 * per-upload delegate to RunUploadAction. RunUploadAction starts a named thread, reuses one
 * RpcClient across the uploads, retries each upload a fixed number of times and calls finished
 * once per upload. QueryUploads fetches one page of uploads on its own thread. The link helpers
 * check upload link syntax and test a link against a website's space-separated LinkMatch patterns
 * through UrlMatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp.upload
{
	public class UploadUtil
	{
        #region Upload Actions
        private delegate void RunActionDlg(RpcClient rpc, Upload upload);
        public delegate void ActionFinishedDlg(Upload upload, bool success);

        public static void DeleteUploads(List<Upload> uploads, ActionFinishedDlg finished)
        {
            RunUploadAction(uploads, "DeleteUploads", 3, 500, delegate(RpcClient rpc, Upload upload)
            {
                UploadRPC.DeleteUpload(rpc, upload.ID);
            }, finished);
        }

        public static void ChangeUploadState(List<Upload> uploads, string newState, string newStateParam, ActionFinishedDlg finished)
        {
            RunUploadAction(uploads, "ChangeUploadState", 5, 500, delegate(RpcClient rpc, Upload upload)
            {
                UploadRPC.SetUploadState(rpc, upload.ID, newState, newStateParam);
            }, finished);
        }

        public static void ToggleAutoUpload(List<Upload> list, ActionFinishedDlg finished)
        {
            // A null or empty list returns at once, and finished is never called.
            if (list == null || list.Count == 0) return;

            // The target state is on if any upload in the list has auto-upload off. For example,
            // uploads flagged true and false both end up true, and only the false one gets an RPC.
            bool enable = false;
            foreach (Upload up in list) if (!up.FlagAutoUpload) enable = true;

            RunUploadAction(list, "AutoUpload", 3, 500, delegate(RpcClient rpc, Upload upload)
            {
                // Uploads already in the target state get no RPC. The local flag changes only
                // after the call returns without throwing.
                if (upload.FlagAutoUpload != enable)
                {
                    UploadRPC.SetAutoUpload(rpc, upload.ID, enable);
                    upload.FlagAutoUpload = enable;
                }
            }, finished);
        }

        /// <summary>
        /// attempts is the number of tries per upload, and waitError is the sleep in milliseconds
        /// after each failed try.
        /// </summary>
        static void RunUploadAction(List<Upload> uploads, string name, int attempts, int waitError, RunActionDlg run, ActionFinishedDlg finished)
        {
            if (uploads == null || uploads.Count == 0) return;

            ThreadUtil.StartThread(name, delegate()
            {
                RpcClient rpc = null;

                foreach (Upload up in uploads)
                {
                    bool success = false;
                    for (int i = 0; i < attempts; i++)
                    {
                        try
                        {
                            // The client is created lazily and kept for the following uploads.
                            // After a failure it is disposed and set to null, so the next try
                            // opens a fresh connection.
                            if (rpc == null) rpc = new RpcClient(RpcClient.ServerType.Upload);
                            run(rpc, up);
                            success = true;
                            break;
                        }
                        catch (Exception x)
                        {
                            AppLog.Log(x);

                            if (rpc != null)
                            {
                                rpc.Dispose();
                                rpc = null;
                            }
                            // The sleep also follows the last failed try, before finished reports
                            // false.
                            Thread.Sleep(waitError);
                        }
                    }
                    // success stays false only when every try threw.
                    finished(up, success);
                }

                if (rpc != null)
                {
                    rpc.Dispose();
                    rpc = null;
                } // End of if
            });
        }

        #endregion

        public delegate void QueryFinishedDlg(List<Upload> uploads, bool success, int numTotalResults);

        public static void QueryUploads(string query, long ID, int offset, int count, bool login, QueryFinishedDlg finished)
        {
            ThreadUtil.StartThread("QueryUploads", delegate()
            {
                try
                {
                    List<Upload> ups;
                    int numTotalResults;
                    // login chooses between the authenticated and the anonymous upload server.
                    using (RpcClient rpc = new RpcClient(login ? RpcClient.ServerType.Upload : RpcClient.ServerType.UploadAnonymous))
                    {
                        ups = UploadRPC.GetUploadList(rpc, query, ID, offset, count, out numTotalResults);
                    }
                    finished(ups, true, numTotalResults);
                }
                catch (Exception x)
                {
                    // On failure the callback still fires, with an empty list and a total of zero,
                    // before the exception is logged.
                    finished(new List<Upload>(), false, 0);
                    AppLog.Log(x);
                }
            });
        }

        public static bool IsValidUploadLink(string link)
        {
            return IsValidUploadLink(link, true);
        }

        public static bool IsValidUploadLink(string link, bool requirePath)
        {
            if (link == null) return false;
            // FTP links are accepted only while Program.IsFreezoneAdmin is set.
            if (Program.IsFreezoneAdmin && link.StartsWith("ftp://")) return true;
            if (link.StartsWith("http://") && link.Length > 7 && link.Contains("."))
            {
                int len = requirePath ? link.IndexOf('/', 7) : 0;
                if (len != -1) return true;
            }
            return false;
        }

        public static bool DoesLinkMatchWebsites(string link, List<UploadWebsite> list)
        {
            if (list != null)
            {
                foreach (UploadWebsite site in list)
                {
                    if (DoesLinkMatchWebsite(link, site)) return true;
                }
            }
            return false;
        }

        public static bool DoesLinkMatchWebsite(string link, UploadWebsite website)
        {
            try
            {
                if (StringUtil.IsEmpty(website.LinkMatch)) return false;
                string[] matches = website.LinkMatch.Split(' ');
                if (matches.Length == 0) return false;

                foreach (string match in matches)
                {
                    string m = match.Trim();
                    bool pos = true;
                    if (m.StartsWith("!"))
                    {
                        pos = false;
                        m = m.Substring(1);
                    }

                    if (UrlMatcher.Matches(link, m)) return pos;
                }

                // No pattern matched, so the link does not belong to this site.
                return false;
            }
            catch (Exception x)
            {
                AppLog.Log(x);
                return false;
            }
        }
	}
}
