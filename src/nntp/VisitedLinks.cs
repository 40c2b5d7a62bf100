/*
 * Records which links have been visited. Keys starting with a dot are held only in an in-memory
 * set under a lock. All other keys are persisted through ArticleStatusStore as a Seen status, so
 * Contains and SetVisited always route the same key to the same place.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class VisitedLinks
	{
        private VisitedLinks() { }
        public static readonly VisitedLinks Instance = new VisitedLinks();

        Set<string> visited = new Set<string>();

        public bool Contains(string key)
        {
            if (IsTemporary(key))
            {
                lock (this)
                {
                    return visited.Contains(key);
                }
            }
            else
            {
                // A persisted key counts as visited whenever the store returns any status,
                // whatever states that status holds.
                ArticleStatusStore.Status status = ArticleStatusStore.Instance.Get(key, false);
                return status != null;
            }
        }

        public void SetVisited(string key)
        {
            if (IsTemporary(key))
            {
                lock (this)
                {
                    visited.Add(key);
                }
            }
            else
            {
                ArticleStatusStore.Status status = new ArticleStatusStore.Status();
                status.LastChanged = DateTime.Now;
                status.ArticleState = ViewState.Seen;
                status.ThreadState = ViewState.Seen;
                ArticleStatusStore.Instance.Set(key, status);
            }
        }

        static bool IsTemporary(string link)
        {
            return link.StartsWith(".");
        }
	}
}
