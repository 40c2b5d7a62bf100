/*
 * Chooses the icon shown for a bookmark from its target type. Filegroup bookmarks use the loaded
 * filegroup's thread icon, or the NZB image when none is loaded. Newsgroup bookmarks use the
 * loaded newsgroup first. Failing that, they parse the bookmark link, look the name up among
 * subscribed newsgroups, and fall back to a temporary Newsgroup built from the name. Search
 * bookmarks share the search icon, and any other type gets no icon.
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.bookmark
{
    // ------------------------------------------------------------------
    // BookmarkUtil
    // ------------------------------------------------------------------
    public static class BookmarkUtil
    {
        // ------------------------------------------------------------------
        // getIcon
        // ------------------------------------------------------------------
        public static XImage GetIcon(Bookmark bookmark)
        {
            // Every case returns directly, so there is no fall-through between types except the
            // grouped search types.
            switch (bookmark.TargetType) {

                case BookmarkType.Filegroup: {
                    // When the filegroup object is not loaded, the generic NZB image is used
                    // instead.
                    if (bookmark.Filegroup != null) {
                        return NntpUtil.GetThreadIcon(bookmark.Filegroup, false, false);
                    }
                    return XImage.NZB;
                }

                case BookmarkType.FilegroupThumbnails: {
                    return XImage.Image;
                }

                // All three search kinds share one icon.
                case BookmarkType.SearchFile:
                case BookmarkType.SearchThread:
                case BookmarkType.SearchImage: {
                    return XImage.Search;
                }

                case BookmarkType.Newsgroup: {
                    if (bookmark.Newsgroup != null) {
                        return NntpUtil.GetNewsgroupIcon(bookmark.Newsgroup);
                    }

                    // Preliminary logic for bookmark sync
                    Link link = LinkFactory.Instance.ParseLink(bookmark.Link);
                    // Only a link that carries a newsgroup name can be resolved. Otherwise the
                    // generic newsgroup image is returned below.
                    if (link != null && link.Newsgroup != null) {
                        // Prefers the subscribed instance so the icon reflects that newsgroup's
                        // stored data. An unsubscribed name gets a bare Newsgroup object instead.
                        Newsgroup newsgroup = NewsgroupList.Subscribed.Find(link.Newsgroup);
                        if (newsgroup == null) {
                            newsgroup = new Newsgroup(link.Newsgroup);
                        }
                        return NntpUtil.GetNewsgroupIcon(newsgroup);
                    }

                    // Unknown
                    return XImage.Newsgroup;
                }

                // Any other bookmark type has no icon.
                default: {
                    return XImage.None;
                }
            }
        }
    }
}
