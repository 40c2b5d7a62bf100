/*
 * Static helpers that turn NNTP data into icon file names, CSS class names, site-relative links
 * and small HTML fragments for the web pages. The data covered includes filegroups, newsgroups,
 * articles, file names, sizes, colours, dates and ratings. Each icon or class chooser tests
 * conditions in a fixed order and returns the first match, so earlier tests such as download
 * status, deleting or updating flags and category codes win over later filter or extension tests.
 * Article lookups by "u"-prefixed ID try WebCache and the thumbnail servlet first, then fetch the
 * rest in one RPC call and store them in WebCache. Extension matching goes through IsAnyExtension
 * and IsExtension, which compare characters exactly, so the icon choosers lower-case their text
 * first.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.nntp.verify;
using NntpApp.util;
using NntpApp.task;

namespace NntpApp.web
{
    // ----------------------------------------------------------------------
    // WebNntpUtil
    // ----------------------------------------------------------------------
    public class WebNntpUtil
    {
        /// <summary>
        /// Divisor for each size step: bytes to KB, KB to MB, MB to GB.
        /// </summary>
        private const long SizeFactor = 1024;
        /// <summary>
        /// Upper-case hex digits, indexed by a 4-bit value (0 to 15).
        /// </summary>
        private const string Hex = "0123456789ABCDEF";

        // ------------------------------------------------------------
        // getFilegroupIcon
        // ------------------------------------------------------------
        public static string GetFilegroupIcon(Filegroup fg)
        {
            // This overload lets download progress override the type icon.
            return GetFilegroupIcon(fg, true);
        }

        // ------------------------------------------------------------
        // getFilegroupIcon
        // ------------------------------------------------------------
        public static string GetFilegroupIcon(Filegroup fg, bool useRequestStatus)
        {
            // A null filegroup gives a null icon name rather than a default.
            if (fg == null) {
                return null;
            }

            // Requested?
            if (useRequestStatus && fg.MessageID != null) {
                // A progress entry that is neither finished nor active falls through to the type
                // checks below.
                DownloadProgress.ProgressEntry dpe = DownloadProgress.GetEntry(fg.MessageID);
                if (dpe != null) {
                    if (dpe.IsFinished) {
                        return "downloaded.png";
                    }
                    else if (dpe.IsActive) {
                        return "requested2.png";
                    }
                }
            }

            // Delete / Update?
            if (fg.FlagDeleting) {
                // Deleting is tested before updating, so a filegroup with both flags shows the
                // deleting icon.
                return "incomplete3.png";
            }
            if (fg.FlagUpdating) {
                return "arrow_refresh_small.png";
            }

            // Container
            if (fg.ThreadType != 0) {
                // ThreadType keeps a base type in its low ten bits and uses bit value 1024 as the
                // PAR flag.
                int threadType = fg.ThreadType;

                // Extract ExtendedType flag
                bool hasPAR = ((fg.ThreadType & 1024) != 0);
                // Keeps only the low ten bits. For example, 1027 gives hasPAR true and base type
                // 3, so the film icon wins over PAR. A value of 1024 alone gives base 0 and the
                // PAR icon.
                threadType &= 1023;

                // Container: Pictures
                if (threadType == 1) {
                    return "picture.gif";
                }
                // Container: Audio
                else if (threadType == 2) {
                    return "audio.gif";
                }
                // Container: Movie
                else if (threadType == 3) {
                    return "film.gif";
                }
                // Container: Other (application etc.)
                else if (threadType == 4) {
                    return "compress.gif";
                }
                // Container: PAR
                else if (hasPAR) {
                    return "type_par.png";
                }
            }

            // Container: Thumbnails
            if (fg.FlagContainsThumbnails) {
                // Reached when ThreadType is 0, or when its base type is not 1 to 4 and no PAR
                // flag is set.
                return "picture.gif";
            }

            // Container: Unknown
            return "type_nzb.png";
        }

        // ------------------------------------------------------------
        // getNewsgroupClass
        // ------------------------------------------------------------
        public static string GetNewsgroupClass(Newsgroup ng)
        {
            // CategoryNewsgroup?
            if (ng is CategoryNewsgroup) {
                // Checked before NewsgroupType is read. Any other newsgroup must not be null,
                // because its NewsgroupType is read next.
                return "folder";
            }

            // Check Canonical category
            String cat = ng.NewsgroupType;
            // An empty or unrecognised category code falls through to the name filters.
            if (StringUtil.IsNotEmpty(cat)) {

                // Movie
                if (cat == ServerCategory.MOVIE.Code) {
                    return "movie";
                }

                // Game
                if (cat == ServerCategory.GAME.Code) {
                    return "game";
                }

                // Application
                if (cat == ServerCategory.APP.Code) {
                    return "app";
                }

                // EBook
                if (cat == ServerCategory.BOOK.Code) {
                    return "book";
                }

                // Music
                if (cat == ServerCategory.MUSIC.Code) {
                    return "audio";
                }

                // Erotic
                if (cat == ServerCategory.EROTIC.Code || cat == "IMG") {
                    // The literal code "IMG" is treated the same as the erotic category.
                    return "img";
                }
            }

            // Check filters
            if (NewsgroupFilter.Text.Filter(ng, false)) {
                // The filters are tried in a fixed order, Text first. A group that matches Text
                // and another filter therefore gets "newsgroup".
                return "newsgroup";
            }
            if (NewsgroupFilter.Movies.Filter(ng, false)) {
                return "movie";
            }
            if (NewsgroupFilter.Pictures.Filter(ng, false)) {
                return "img";
            }
            if (NewsgroupFilter.Music.Filter(ng, false)) {
                return "audio";
            }
            if (NewsgroupFilter.Games.Filter(ng, false)) {
                return "game";
            }
            if (NewsgroupFilter.Applications.Filter(ng, false)) {
                return "app";
            }

            // Unknown
            return "newsgroup";
        }

        // ------------------------------------------------------------
        // getNewsgroupIcon
        // ------------------------------------------------------------
        public static string GetNewsgroupIcon(Newsgroup ng)
        {
            // CategoryNewsgroup?
            if (ng is CategoryNewsgroup) {
                // Same decision order as GetNewsgroupClass, but returns image file names instead
                // of CSS classes.
                return "type_newsgroup.png";
            }

            // Check Canonical category
            String cat = ng.NewsgroupType;
            if (StringUtil.IsNotEmpty(cat)) {

                // Movie
                if (cat == ServerCategory.MOVIE.Code) {
                    return "film.gif";
                }

                // Game
                if (cat == ServerCategory.GAME.Code) {
                    return "type_game.png";
                }

                // Application
                if (cat == ServerCategory.APP.Code) {
                    return "compress.gif";
                }

                // EBook
                if (cat == ServerCategory.BOOK.Code) {
                    // Book groups get the same icon as music groups.
                    return "audio.gif";
                }

                // Music
                if (cat == ServerCategory.MUSIC.Code) {
                    return "audio.gif";
                }

                // Erotic
                if (cat == ServerCategory.EROTIC.Code || cat == "IMG") {
                    // Within the erotic category, a group tagged with the erotic-video category
                    // shows the film icon. Every other group in that category shows a picture.
                    if (ng.CategoryIDs != null) {
                        foreach (int cat2 in ng.CategoryIDs) {
                            if (cat2 == PresetGroupCategory.BinaryEroticVideo.ID) {
                                return "film.gif";
                            }
                        }
                    }
                    return "picture.gif";
                }
            }

            // Check filters
            if (NewsgroupFilter.Text.Filter(ng, false)) {
                // Filter order matches GetNewsgroupClass, so both methods classify a group the
                // same way.
                return "type_newsgroup.png";
            }
            if (NewsgroupFilter.Movies.Filter(ng, false)) {
                return "film.gif";
            }
            if (NewsgroupFilter.Pictures.Filter(ng, false)) {
                return "picture.gif";
            }
            if (NewsgroupFilter.Music.Filter(ng, false)) {
                return "audio.gif";
            }
            if (NewsgroupFilter.Games.Filter(ng, false)) {
                return "type_game.png";
            }
            if (NewsgroupFilter.Applications.Filter(ng, false)) {
                return "compress.gif";
            }

            // Unknown
            return "type_newsgroup.png";
        }

        // ------------------------------------------------------------
        // formatSize
        // ------------------------------------------------------------
        public static string FormatSize(long size)
        {
            // Division truncates toward zero, so the single decimal shown is cut off, not rounded.
            String str;
            String cls;
            long sizeKB = size / SizeFactor;
            // Any non-empty size under 1 KB shows as 1 KB. For example, 500 bytes shows "1 KB",
            // while 0 bytes shows "0 KB".
            if (sizeKB == 0 && size > 0) {
                sizeKB = 1;
            }
            if (sizeKB < SizeFactor) {
                str = sizeKB + " KB";
                // The size10KB class marks sizes of 10 KB and up within the KB range.
                cls = (sizeKB >= 10) ? "size10KB" : "sizeKB";
            }
            else if (sizeKB < 10 * SizeFactor) {
                // Below 10 MB, one decimal is shown. For example, 5,000,000 bytes gives 4882 KB,
                // then 48820 / 1024 = 47, which shows "4.7 MB".
                str = ((sizeKB * 10 / SizeFactor) / 10.0) + " MB";
                cls = "sizeMB";
            }
            else if (sizeKB < 1000 * SizeFactor) {
                // From 10 MB up to 1000 * 1024 KB, whole megabytes are shown. For example,
                // 50,000,000 bytes gives 48828 KB, which shows "47 MB".
                str = (sizeKB / SizeFactor) + " MB";
                cls = "sizeMB";
            }
            else {
                // One decimal of GB. For example, 2,000,000,000 bytes gives 1953125 KB, then
                // 19531250 / 1024 / 1024 = 18, which shows "1.8 GB". Exactly 1,024,000 KB shows
                // "0.9 GB".
                str = ((sizeKB * 10 / SizeFactor / SizeFactor) / 10.0) + " GB";
                cls = "sizeGB";
            }
            // nobr keeps the number and its unit on one line.
            return "<span class=\"" + cls + "\"><nobr>" + str + "</nobr></span>";
        }

        // ------------------------------------------------------------
        // formatColor
        // ------------------------------------------------------------
        public static string FormatColor(string text, XColor color)
        {
            if (StringUtil.IsEmpty(text)) {
                // Empty or null text skips the font tag and is returned only through
                // HttpUtil.Escape.
                return HttpUtil.Escape(text);
            }
            return "<font color=\"" + GetHtmlColor(color) + "\">" + HttpUtil.Escape(text) + "</font>";
        }

        // ------------------------------------------------------------
        // getFilegroupRatingStars
        // ------------------------------------------------------------
        public static string GetFilegroupRatingStars(Filegroup fg)
        {
            if (fg == null) {
                return null;
            }
            int rating = fg.AvgRating;
            if (rating < 0) { 
                // A negative AvgRating is treated as unrated. Such a filegroup shows the comments
                // icon if it has comments, and otherwise no icon.
                return (fg.NumComments > 0) ? "rating_comments.png" : null;
            }
            // Bands are about nine points wide. For example, a rating of 70 falls below 73 and
            // gives rating_2.png.
            if (rating < 45) { return "rating_x.png"; }
            if (rating < 55) { return "rating_comments.png"; }
            if (rating < 64) { return "rating_1.png"; }
            if (rating < 73) { return "rating_2.png"; }
            if (rating < 82) { return "rating_3.png"; }
            if (rating < 91) { return "rating_4.png"; }
            return "rating_5.png";
        }

        // ------------------------------------------------------------
        // getFilegroupLink
        // ------------------------------------------------------------
        public static string GetFilegroupLink(Filegroup fg)
        {
            if (fg == null) {
                return String.Empty;
            }
            // Filegroups with thumbnails open in image view, and all others open in file view.
            if (fg.ContainsThumbnails) {
                return "/filegroup/" + fg.FilegroupID + "?view=img";
            }
            return "/filegroup/" + fg.FilegroupID + "?view=files";
        }

        // ------------------------------------------------------------
        // getColor
        // ------------------------------------------------------------
        public static string GetColor(int color)
        {
            // Converts the low 24 bits of color with its lowest byte first. For example, 0x112233
            // gives "#332211". Higher bits are ignored.
            char[] buffer = new char[6];
            for (int i = 0; i < 3; i++) {
                buffer[i * 2 + 0] = Hex[(color >> (8 * i + 4)) & 0x0F];
                buffer[i * 2 + 1] = Hex[(color >> (8 * i)) & 0x0F];
            }
            return "#" + new String(buffer);
        }

        // ------------------------------------------------------------
        // getHtmlColor
        // ------------------------------------------------------------
        public static string GetHtmlColor(XColor color)
        {
            char[] buffer = new char[7];
            buffer[0] = '#';
            // Two upper-case hex digits per channel in R, G, B order. For example, R=255, G=128,
            // B=0 gives "#FF8000".
            buffer[1] = Hex[(color.R >> 4) & 0x0F];
            buffer[2] = Hex[(color.R & 0x0F)];
            buffer[3] = Hex[(color.G >> 4) & 0x0F];
            buffer[4] = Hex[(color.G & 0x0F)];
            buffer[5] = Hex[(color.B >> 4) & 0x0F];
            buffer[6] = Hex[(color.B & 0x0F)];
            return new String(buffer);
        }

        // ------------------------------------------------------------
        // formatDate
        // ------------------------------------------------------------
        public static string FormatDate(DateTime date)
        {
            // DateTime.MinValue stands for no date and renders as an empty string.
            if (date == DateTime.MinValue) {
                return String.Empty;
            }
            return "<nobr>" + NntpUtil.FormatDate(date) + "</nobr>";
        }

        // ------------------------------------------------------------
        // formatDateYear
        // ------------------------------------------------------------
        public static string FormatDateYear(DateTime date)
        {
            // Same empty-date rule as FormatDate, using the year-including format.
            if (date == DateTime.MinValue) {
                return String.Empty;
            }
            return "<nobr>" + NntpUtil.FormatDateYear(date) + "</nobr>";
        }

        // ------------------------------------------------------------
        // formatRating
        // ------------------------------------------------------------
        public static string FormatRating(int rating)
        {            
            // A negative rating renders nothing, 0 to 24 renders bad, 25 to 74 renders neutral,
            // and 75 or more renders good.
            if (rating < 0) { 
                return null;
            }
            if (rating < 25) { return WebUtil.Image("rating_bad.png"); }
            if (rating < 75) { return WebUtil.Image("rating_neutral.png"); }
            return WebUtil.Image("rating_good.png");            
        }

        // ------------------------------------------------------------
        // getArticleIcon
        // ------------------------------------------------------------
        public static string GetArticleIcon(Article article, Boolean useArticleStatus)
        {
            // Article status
            if (useArticleStatus) {
                // Status icons take priority over type icons when useArticleStatus is set.
                ViewState state = article.GetState();
                if (state == ViewState.Download) {
                    return "downloaded.png";
                }
                if (state == ViewState.Requested) {
                    return "requested2.png";
                }
                // An incomplete article, or one in the error state, shows the incomplete icon even
                // when its state is not Download or Requested.
                if (!article.IsComplete() || state == ViewState.Error) {
                    return "incomplete3.png";
                }
            }

            // Lower-cased so the exact-match extension and "re:" tests ignore case. A null Subject
            // would throw here.
            string subject = article.Subject.ToLower();
            // Type detection is skipped for small replies. An article under 3000 bytes whose
            // subject contains "re:" goes straight to the size fallback below.
            if (article.Size >= 3000 || !IsReplySubject(subject)) {

                // PAR
                if (VerifyUtil.IsVerifyArticle(article)) {
                    return "type_par.png";
                }

                // Compressed
                if (FileNameUtil.IsArchiveArticle(article) && article.Size >= 10000) {
                    // Archive, audio, image and movie icons need at least 10000 bytes. NFO, NZB
                    // and document icons match at any size.
                    return "compress.gif";
                }

                // Audio
                if (NntpUtil.IsAnyExtension(subject, NntpUtil.ExtensionAudio) && article.Size >= 10000) {
                    return "audio.gif";
                }

                // Image
                if (NntpUtil.IsAnyExtension(subject, NntpUtil.ExtensionImage) && article.Size >= 10000) {
                    return "picture.gif";
                }

                // Movie
                if (NntpUtil.IsAnyExtension(subject, NntpUtil.ExtensionMovie) && article.Size >= 10000) {
                    return "film.gif";
                }

                // NFO
                if (NntpUtil.IsAnyExtension(subject, NntpUtil.ExtensionNFO)) {
                    return "comment.gif";
                }

                // NZB
                if (NntpUtil.IsAnyExtension(subject, NntpUtil.ExtensionNZB)) {
                    return "type_nzb.png";
                }

                // Misc
                if (NntpUtil.IsAnyExtension(subject, NntpUtil.ExtensionDOC)) {
                    return "type_text.png";
                }
            }


            // Text
            if (article.Size < 10000) {
                // For example, a 2000-byte post "re: pic.jpg" skips type detection and lands here
                // as text.
                return "type_text.png";
            }

            // Image
            if (StringUtil.IsNotEmpty(article.Newsgroup) &&
                NntpUtil.IsImageNewsgroup(article.Newsgroup) &&
                article.Size >= 10000 && article.Size <= 5000000) {
                // Large posts in an image newsgroup count as pictures only up to 5,000,000 bytes.
                // Bigger posts fall through to unknown.
                return "picture.gif";
            }


            // Unknown
            return "type_unknown.png";
        }

        // ------------------------------------------------------------
        // isReplySubject
        // ------------------------------------------------------------
        private static bool IsReplySubject(string subject)
        {
            // Matches "re:" anywhere in the lower-cased subject, not only as a prefix.
            return (subject.IndexOf("re:") != -1);
        }

        // ------------------------------------------------------------
        // formatNewsgroup
        // ------------------------------------------------------------
        public static string FormatNewsgroup(string newsgroup)
        {
            if (StringUtil.IsEmpty(newsgroup)) {
                return String.Empty;
            }
            string newsgroupF = newsgroup;
            if (newsgroupF.StartsWith("alt.binaries.")) {
                // Only the visible text is shortened. For example, "alt.binaries.test" shows as
                // "a.b.test", while the link keeps the full name.
                newsgroupF = "a.b." + newsgroupF.Substring("alt.binaries.".Length);
            }
            // Both the path part and the link text are HTML-escaped.
            return String.Format("<a href=\"/newsgroup/{0}\">{1}</a>", HttpUtil.Escape(newsgroup), HttpUtil.Escape(newsgroupF));
        }

        // ------------------------------------------------------------
        // linkViewArticle
        // ------------------------------------------------------------
        public static string LinkViewArticle(long ID)
        {
            // The "u" prefix matches the form that FindArticlesByID parses. For example, 42 gives
            // "/view/u42".
            return LinkViewArticle("u" + ID);
        }

        // ------------------------------------------------------------
        // linkViewArticle
        // ------------------------------------------------------------
        public static string LinkViewArticle(string ID)
        {
            // An empty ID gives null rather than a bare "/view/" path.
            return StringUtil.IsNotEmpty(ID) ? ("/view/" + ID) : null;
        }

        // ------------------------------------------------------------
        // linkViewArticle
        // ------------------------------------------------------------
        public static string LinkViewArticle(Article article)
        {
            return (article != null) ? LinkViewArticle(article.ID) : null;
        }

        // ------------------------------------------------------------
        // linkAuthor
        // ------------------------------------------------------------
        public static string LinkAuthor(string author)
        {
            // Empty or invalid authors get no link at all.
            if (StringUtil.IsEmpty(author) || !NntpUtil.IsValidAuthor(author)) {
                return String.Empty;
            }
            // Links to a filegroup search built from the author's uploader query.
            return "/search?type=filegroup&q=" + HttpUtil.Escape(NntpUtil.GetUploaderQuery(author)) + "&search";
        }

        // ------------------------------------------------------------
        // findArticleByID
        // ------------------------------------------------------------
        public static Article FindArticleByID(string str)
        {
            if (StringUtil.IsEmpty(str)) {
                return null;
            }

            // Reuses the batch lookup for one ID. The result is null when the ID is malformed or
            // not found.
            List<String> strArr = new List<String>();
            strArr.Add(str);
            List<Article> al = FindArticlesByID(strArr);
            if (al.Count == 0) {
                return null;
            }
            return al[0];
        }

        // ------------------------------------------------------------
        // findArticlesByID
        // ------------------------------------------------------------
        public static List<Article> FindArticlesByID(List<String> list)
        {
            List<Article> al = new List<Article>();
            List<long> uncachedIDs = new List<long>();
            foreach (string str in list) {
                // Only IDs of the form "u" followed by a number are looked up. Other IDs are
                // silently skipped.
                if (!str.StartsWith("u")) {
                    continue;
                }
                long ID = StringUtil.ToLong(str.Substring("u".Length), -1);
                // -1 is the fallback passed to ToLong, so unparsable numbers are skipped, and so
                // is 0.
                if (ID == -1L || ID == 0L) {
                    continue;
                }
                Article article = FindArticleInCache(ID);
                if (article != null) {
                    // Cached articles are added in input order. A cached ID given twice is added
                    // twice.
                    al.Add(article);
                    continue;
                }
                // Uncached IDs are de-duplicated so each is fetched only once.
                if (!uncachedIDs.Contains(ID)) {
                    uncachedIDs.Add(ID);
                }
            }
            if (uncachedIDs.Count > 0) {
                List<Article> fetched;
                // All uncached IDs go to the server in one call. An RPC failure propagates to the
                // caller.
                using (RpcClient client = new RpcClient(RpcClient.ServerType.SearchAnonymous)) {
                    fetched = client.GetArticles(uncachedIDs.ToArray());
                }
                foreach (Article article in fetched) {
                    // Fetched articles are stored so later lookups are served by
                    // FindArticleInCache.
                    WebCache.Instance.SetArticle(article);
                }
                // Fetched articles come after all cached ones, so the result is not in input
                // order.
                al.AddRange(fetched);
            }
            return al;
        }

        // ------------------------------------------------------------
        // findArticleInCache
        // ------------------------------------------------------------
        private static Article FindArticleInCache(long ID)
        {
            // WebCache is tried first, then the article kept with a thumbnail of the same ID.
            Article article = WebCache.Instance.GetArticle(ID);
            if (article != null) {
                return article;
            }
            NntpApp.nntp.thumbnail.Thumbnail thumb = ThumbnailServlet.Instance.GetThumbnail(ID);
            if (thumb != null) {
                return thumb.GetArticle();
            }
            return null;
        }

        // ------------------------------------------------------------
        // getFileIcon
        // ------------------------------------------------------------
        public static string GetFileIcon(string filename)
        {
            // Lower-cased for the exact-match extension tests. A null filename would throw here.
            filename = filename.ToLower();

            // Incomplete
            if (TaskDownloadUtil.IsIncompleteFile(filename)) {
                // Incomplete files are tested first, so their icon wins over any type.
                return "incomplete3.png";
            }

            // Par
            if (VerifyUtil.IsVerifyFile(filename)) {
                return "type_par.png";
            }

            // Archive
            if (FileNameUtil.IsArchiveFile(filename)) {
                return "compress.gif";
            }

            // Other compressed
            if (IsAnyExtension(filename, NntpUtil.ExtensionOtherCompressed)) {
                return "compress.gif";
            }

            // Audio
            if (IsAnyExtension(filename, NntpUtil.ExtensionAudio)) {
                return "audio.gif";
            }

            // Image
            if (IsAnyExtension(filename, NntpUtil.ExtensionImage)) {
                return "picture.gif";
            }

            // Movie
            if (IsAnyExtension(filename, NntpUtil.ExtensionMovie)) {
                return "film.gif";
            }

            // NFO
            if (IsAnyExtension(filename, NntpUtil.ExtensionNFO)) {
                return "comment.gif";
            }

            // Misc
            if (IsAnyExtension(filename, NntpUtil.ExtensionDOC)) {
                // Here the document test comes before NZB, the reverse of the order in
                // GetArticleIcon.
                return "type_text.png";
            }

            // NZB
            if (IsAnyExtension(filename, NntpUtil.ExtensionNZB)) {
                return "type_nzb.png";
            }

            // Unknown
            return "type_unknown.png";
        }

        // ------------------------------------------------------------
        // isAnyExtension
        // ------------------------------------------------------------
        public static bool IsAnyExtension(string subject, string[] extensions)
        {
            // Every '.' followed by a letter is tried as a possible extension start, anywhere in
            // the text, not only at its end. A trailing '.' is never tried.
            for (int i = 0; i < subject.Length - 1; i++) {
                if (subject[i] != '.' || !Char.IsLetter(subject[i + 1])) {
                    continue;
                }
                foreach (string ext in extensions) {
                    // For example, "clip.avi.001" with extension "avi" matches at the first dot,
                    // because '.' after "avi" is not a letter.
                    if (IsExtension(subject, i + 1, ext)) {
                        return true;
                    }
                }
            }
            return false;
        }

        // ------------------------------------------------------------
        // isExtension
        // ------------------------------------------------------------
        private static bool IsExtension(string subject, int idx, string ext)
        {
            // Prevents reading past the end when the extension is longer than what remains.
            if (idx + ext.Length > subject.Length) {
                return false;
            }
            for (int i = 0; i < ext.Length; i++) {
                // The comparison is case-sensitive and character by character.
                if (subject[idx + i] != ext[i]) {
                    return false;
                }
            }
            idx += ext.Length;
            // The match must end the text or be followed by a non-letter. So "avi" does not match
            // ".avis", but it does match ".avi2".
            return (idx >= subject.Length || !Char.IsLetter(subject, idx));
        }
    }
}
