/*
 * Removes bookmarks whose filegroups no longer exist on the search server, at most about once a
 * day. Run reads the last check date from AppConfig and either returns at once or starts a
 * background thread. That thread waits ten minutes, collects filegroup and thumbnail bookmarks,
 * turns their links into filegroup IDs, and asks the server in one RPC call which IDs are missing.
 * Bookmarks for missing IDs are removed. The check date is saved only when the server call did not
 * fail, so a failed check is retried on the next Run.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp.server;
using NntpApp.util;
using System.Threading;

namespace NntpApp.nntp.bookmark
{
    // -----------------------------------------------------------------
    // BookmarkExistsCheck
    // -----------------------------------------------------------------
    public class BookmarkExistsCheck {

        // Singleton instance
        public static readonly BookmarkExistsCheck Instance = new BookmarkExistsCheck();


        // -------------------------------------------------------------
        // BookmarkExistsCheck
        // -------------------------------------------------------------
        private BookmarkExistsCheck() {
        }

        // -------------------------------------------------------------
        // run
        // -------------------------------------------------------------
        public void Run()
        {
            // Recently run?
            DateTime lastCheck = AppConfig.Instance.GetLastBookmarkCheck();
            // DateTime.MinValue means no check has been recorded yet, so the age test is skipped
            // and the check runs.
            if (lastCheck != DateTime.MinValue) {
                // Age of the last check in days. For example, a check 6 hours ago gives 0.25,
                // which is below 1, so Run returns.
                double lastCheckDays = (DateTime.Now - lastCheck).TotalDays;
                // Requiring a positive age means a last-check time in the future, from a clock
                // that was set back, runs the check instead of blocking it.
                if (lastCheckDays < 1.0 && lastCheckDays > 0) {  // also handle broken time
                    return;
                }
            }

            // Go async
            ThreadUtil.StartThread("CheckBookmarks", _Run);
        }

        // -------------------------------------------------------------
        // run
        // -------------------------------------------------------------
        private void _Run()
        {
            // The whole background run is wrapped so any exception is logged instead of escaping
            // the worker thread.
            try {
                // Delay
                Thread.Sleep(new TimeSpan(0, 10, 0));

                // Find links
                List<Bookmark> bookmarksList = new List<Bookmark>();
                // Both filegroup and thumbnail bookmarks point at filegroups, so both are checked
                // in one batch.
                bookmarksList.AddRange(BookmarkList.Instance.GetList(BookmarkType.Filegroup));
                bookmarksList.AddRange(BookmarkList.Instance.GetList(BookmarkType.FilegroupThumbnails));
                // Maps each filegroup ID back to its bookmark. If two bookmarks share an ID, the
                // map keeps the later one while the ID list holds the ID twice.
                Map<long, Bookmark> bookmarksMap = new Map<long, Bookmark>();
                List<long> filegroupIDs = new List<long>();
                foreach (Bookmark bookmark in bookmarksList) {
                    try {
                        // Only links that parse as thread links with a positive ID take part.
                        // Other bookmarks are left alone.
                        Link link = LinkFactory.Instance.ParseLink(bookmark.Link);
                        if (link != null && link.IsThreadLink && link.ID > 0) {
                            bookmarksMap[link.ID] = bookmark;
                            filegroupIDs.Add(link.ID);
                        }
                    }
                    catch (Exception exp) {
                        // A bookmark whose link fails to parse is logged and skipped, and the rest
                        // are still checked.
                        AppLog.Log(exp);
                    }
                }

                // Check
                Boolean error = false;
                // With no IDs, no server call is made, and error stays false, so the date is still
                // saved.
                if (filegroupIDs.Count > 0) {
                    Set<long> existingIDs = new Set<long>();
                    Set<long> missingIDs = new Set<long>();
                    try {
                        using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous)) {
                            // The out parameters replace the empty sets created above with the
                            // server's answer.
                            client.FilegroupExists(filegroupIDs.ToArray(), out missingIDs, out existingIDs);
                        }
                    }
                    catch (Exception) {
                        // A failed call sets error, which skips removal and leaves the last-check
                        // date unchanged.
                        error = true;
                    }
                    if (!error) {
                        // Remove
                        List<Bookmark> removeList = new List<Bookmark>();
                        // The set returned as missing drives which bookmarks are removed.
                        foreach (long filegroupID in missingIDs) {
                            Bookmark bm = bookmarksMap[filegroupID];
                            if (bm != null) {
                                removeList.Add(bm);
                            }
                        }
                        // Removal stops at the first bookmark that throws. That exception is
                        // logged, error stays false, and the date is still saved.
                        if (removeList.Count > 0) {
                            try {
                                foreach (Bookmark bm in removeList) {
                                    BookmarkList.Instance.RemoveBookmark(bm);
                                }
                            }
                            catch (Exception exp) {
                                AppLog.Log("Remove bookmark", exp);
                            }
                        }
                    }
                }

                // Save date
                if (!error) {
                    // Reached only when the RPC call did not throw, so a failed server check is
                    // retried on the next Run.
                    AppConfig.Instance.SetLastBookmarkCheck();
                }
            }
            catch (Exception exp) {
                // Catches anything else, including failures while collecting bookmarks. In that
                // case the date is not saved.
                AppLog.Log("BookmarkCheck", exp);
            }
        }
    }
}
