/*
 * Runs one search on the anonymous search server in a background thread and reports results
 * through a callback. Callers set the query fields and then call Start. Run publishes a snapshot
 * and calls the callback with false every 50 results. It calls the callback with true once done,
 * even after an error, which is left in Error.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class ServerSearchThread
    {
        public delegate void SearchFinishedDlg(ServerSearchThread thread, bool finished);

        public string SearchQuery;
        public bool SearchFiles;
        public string SearchCategory;
        public NewsgroupList.Category SearchNewsgroupCategory;
        public List<Filegroup> FoundFilesgroups = new List<Filegroup>();
        public List<Article> FoundFiles = new List<Article>();
        /// <summary>
        /// Volatile so that a flag set by another thread is seen. It is only checked before
        /// connecting and before the final callback, so intermediate callbacks can still arrive
        /// after it is set.
        /// </summary>
        public volatile bool Cancel;
        public Exception Error;
        private SearchFinishedDlg onFinished;

        public void Start(SearchFinishedDlg onFinished)
        {
            this.onFinished = onFinished;
            ThreadUtil.StartThread("ServerSearch", Run);
        }

        private void OnFinished(bool finished)
        {
            AppLog.Log("ServerSearchThread: OnFinished(" + finished + ")");

            try
            {
                // Runs on the search thread, not the caller's. Callback exceptions are logged so
                // they do not end the search.
                onFinished(this, finished);
            }
            catch (Exception ex)
            {
                AppLog.Log("ServerSearchThread: exception while calling onFinished" + ex);
            }
        }

        private void Run()
        {
            try
            {
                if (Cancel) return;
                // Always the anonymous server type, whatever the account setup.
                RpcClient.ServerType serverType = RpcClient.ServerType.SearchAnonymous;

                using (RpcClient rpc = new RpcClient(serverType))
                {
                    if (SearchFiles)
                    {
                        List<Article> results = new List<Article>();

                        rpc.SearchFilesVirtual(SearchQuery, SearchNewsgroupCategory, false, false, delegate(Article article)
                        {
                            results.Add(article);

                            if (DoShowResults(results.Count))
                            {
                                // A copy is published so that later Adds to results do not change
                                // the list the callback's receiver is reading.
                                FoundFiles = new List<Article>(results);
                                OnFinished(false);
                            }
                        });

                        // After the search, the full list replaces the last snapshot.
                        FoundFiles = results;
                    }
                    else
                    {
                        List<Filegroup> results = new List<Filegroup>();
                        bool found;
                        rpc.SearchFilegroupsVirtual(SearchQuery, SearchNewsgroupCategory, false, out found, false, delegate(Filegroup filegroup)
                        {
                            results.Add(filegroup);

                            if (DoShowResults(results.Count))
                            {
                                FoundFilesgroups = new List<Filegroup>(results);
                                OnFinished(false);
                            }
                        });

                        FoundFilesgroups = results;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error ends the search but does not stop the final callback. The found lists
                // keep whatever was last published before the error.
                Error = ex;
                AppLog.Log(ex);
            }

            try
            {
                if (Cancel) return;
                OnFinished(true);
            }
            catch (Exception ex)
            {
                AppLog.Log(ex);
            }
        }

        private bool DoShowResults(int count)
        {
            // True at 50, 100, 150 and so on; the count here is always at least 1, so never at 0.
            return (count % 50) == 0;
        }
    }
}
