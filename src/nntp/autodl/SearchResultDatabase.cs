/*
 * Collects search-result articles for one download task and decides which article to fetch next.
 * ProcessArticle files each new article either as a par recovery entry or under the first task
 * file whose name and size it matches. Articles are grouped by a signature built from author, day
 * of year, newsgroup, thread and the subject with its digits removed. Each signature has a
 * RatingEntry that ArticleDownloaded updates from how many downloaded bytes were actually used.
 * GetNextArticleToDownload combines those ratings, file priorities and the caller's ignore set to
 * pick one article, prefetching message IDs along the way, and the percent methods estimate how
 * much of the task is done or reachable.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

using NntpApp.par;
using NntpApp.util;
using NntpApp.nntp.rar;
using NntpApp.nntp.audio;
using NntpApp.nntp.server;
using NntpApp.nntp.video;
using NntpApp.task;

namespace NntpApp.nntp.autodl {

public class SearchResultDatabase {
    /// <summary>
    /// Supplies the file list, par file name, base name and repair status; CheckInfoOrPreview
    /// writes its NfoFile and PreviewFile.
    /// </summary>
    private DownloadTask task;

    /// <summary>
    /// Par articles accepted by ProcessArticle; ArticleDownloaded removes each one once it is
    /// fetched.
    /// </summary>
    private List<ParEntry> parFiles = new List<ParEntry>();
    /// <summary>
    /// Only read here: a par article whose signature is in this set is not added to parFiles.
    /// </summary>
    private Set<string> invalidParSets = new Set<string>();

    /// <summary>
    /// Keyed by FileDescription.FileName; GetFileEntry is the only place that creates and stores
    /// entries.
    /// </summary>
    private Map<string, FileEntry> nameToEntry = new Map<string, FileEntry>();
    /// <summary>
    /// One RatingEntry per signature, starting at rating 100, so every article sharing a signature
    /// is scored by what earlier downloads with that signature yielded.
    /// </summary>
    private Map<string, RatingEntry> signatureToRating = new Map<string, RatingEntry>();

    /// <summary>
    /// Holds the task's own thread ID (when positive) plus the thread of every accepted server
    /// article.
    /// </summary>
    private Set<long> knownThreadIDs = new Set<long>();
    /// <summary>
    /// Dedupe keys produced by AddSeenArticle; an article whose key is already here is ignored by
    /// ProcessArticle.
    /// </summary>
    private Set<long> seenArticles = new Set<long>();

    /// <summary>
    /// Message IDs already passed to a prefetch, so they no longer count as new in
    /// CheckPrefetchMessageIDs.
    /// </summary>
    private Set<string> prefetchedArticles = new Set<string>();
    private List<Article> articles;
    private List<Article> todoArticles;

    public SearchResultDatabase(DownloadTask task, List<Article> articles) {
        this.task = task;
        if (articles != null) {
            this.articles = new List<Article>(articles);
            todoArticles = new List<Article>(articles);
        }
        if (task.KnownThreadID > 0)
            knownThreadIDs.Add(task.KnownThreadID);
    }

    /// <summary>
    /// Returns the higher of two estimates: one based on the given article list, and the per-file
    /// estimate from _GetDownloadAvailablePercent; any exception is logged and only the second is
    /// used.
    /// </summary>
    public int GetDownloadAvailablePercent() {
        if (articles != null) {
            try {
                long totalSize = 0;
                long avSize = 0;
                foreach (Article article in articles) {
                    string @file = article.DownloadFile;
                    // An article counts as available unless its download file exists, is an
                    // archive and is still marked incomplete; articles not yet downloaded count in
                    // full.
                    if (@file == null || !FileUtil.ExistsFile(@file) || !TaskDownloadUtil.IsIncompleteFile(@file) || !FileNameUtil.IsArchiveFile(@file))
                        avSize += article.Size;
                    totalSize += article.Size;
                }

                // Example: sizes 300 and 700 where the 700 one is an incomplete archive on disk
                // gives 30; Math.Max(1, ...) turns an empty list into 0 rather than a division by
                // zero.
                int perc = (int)(avSize * 100 / Math.Max(1, totalSize));
                return Math.Max(_GetDownloadAvailablePercent(), perc);
            } catch(Exception e) {
 				AppLog.Log(e);
           }
        }
        return _GetDownloadAvailablePercent();
    }
 
    /// <summary>
    /// Sums, per task file, what is on disk plus what the located articles could still deliver,
    /// then adds par articles and recovery bytes found by repair, as a percent of total file
    /// length.
    /// </summary>
    private int _GetDownloadAvailablePercent() {
        long totalLength = 0;
        long availableLength = 0;
        foreach (FileDescription desc in task.GetFiles()) {
            totalLength += desc.FileLength;

            long localSize = 0;
            // Example: an incomplete file of 2,000,000 bytes with 5 of 10 slices found counts
            // 1,000,000 local bytes.
            if (desc.Status == FileStatus.Complete || desc.Status == FileStatus.Renamed)
                localSize = desc.FileLength;
            else if (desc.Status == FileStatus.Incomplete && desc.NumSlices > 0)
                localSize = (int)(desc.NumFoundSlices / (double)desc.NumSlices * desc.FileLength);

            long available = GetAvailableDownloadBytes(desc, false);
            // Capped per file, so extra article bytes for one file cannot make up for another
            // file.
            availableLength += Math.Min(desc.FileLength, available + localSize);
        }

        Set<int> alreadyUsedSplitFiles = new Set<int>();
        // Each par Number is counted once and only if it has a nonzero rating, at 97% of the
        // article size.
        foreach (ParEntry par in parFiles) {
            if (GetParRating(par) == 0)
                continue;
            if (!alreadyUsedSplitFiles.Add(par.Number))
                continue;

            availableLength += (long)(par.Article.Size * 0.97);
        }

        if (task.ParRepairStatus != null)
            availableLength += task.ParRepairStatus.FoundRecoveryBytes;

        if (totalLength == 0)
            return 0;

        // Par and recovery bytes can push this past 100 even though the data files are incomplete.
        int res = (int)(availableLength * 100 / totalLength);
        if (res >= 100 && availableLength < totalLength)
            res = 99;
        return res;
    }

    /// <summary>
    /// Reports progress of data actually present; the out values receive the byte sums unless the
    /// method returns early.
    /// </summary>
    public int GetDownloadCompletePercent(out long availableBytes, out long totalBytes) {
        totalBytes = 0;
        availableBytes = 0;

        if (task.ParRepairStatus != null) {
            // These repair states mean the data can be completed already, so 100 is returned at
            // once with both out values still 0.
            switch (task.ParRepairStatus.Status) {
            case RepairStatus.CanRejoin:
            case RepairStatus.CanRename:
            case RepairStatus.CanRepair:
            case RepairStatus.NoRepairNeeded:
                return 100;
            }
        }

        foreach (FileDescription desc in task.GetFiles()) {
            totalBytes += desc.FileLength;
            if (desc.Status == FileStatus.Complete || desc.Status == FileStatus.Renamed)
                availableBytes += desc.FileLength;
            else if (desc.Status == FileStatus.Incomplete)
                if (desc.NumSlices > 0)
                    availableBytes += (int)(desc.NumFoundSlices / (double)desc.NumSlices * desc.FileLength * 1);
        }
        if (task.ParRepairStatus != null)
            availableBytes += task.ParRepairStatus.FoundRecoveryBytes;

        if (totalBytes == 0)
            return 0;

        // Recovery bytes may push the ratio beyond 100, so the result is clamped to 0..100.
        int res = (int)(availableBytes * 100 / totalBytes);
        if (res < 0)
            res = 0;
        if (res > 100)
            res = 100;
        return res;
    }
 
    /// <summary>
    /// Estimates how many bytes of one task file the located articles could supply, as the larger
    /// of two ways: one whole-file post, or the sum of split parts.
    /// </summary>
    private long GetAvailableDownloadBytes(FileDescription desc, bool includeDownloadedArticles) {
        FileEntry file = GetFileEntry(desc);
        if (file == null)
            return 0;

        long byPlain = 0;
        foreach (ArticleEntry ae in file.ArticleEntries) {
            if (GetArticleRating(ae) == 0)
                continue;

            if (!includeDownloadedArticles && FileUtil.ExistsFile(ae.Article.DownloadFile))
                continue;

            // A complete post at least as large as the file covers it entirely, so the search
            // stops; otherwise the best partial post counts, at 90% if it is incomplete.
            if (ae.Article.Size >= desc.FileLength && ae.Article.IsComplete()) {
                byPlain = desc.FileLength;
                break;
            } else {
                long size = (int)Math.Min(ae.Article.Size, desc.FileLength);
                if (!ae.Article.IsComplete())
                    size = (long)(size * .9);
                byPlain = Math.Max(byPlain, size);
            }
        }

        long bySplit = 0;
        Map<int, long> splitArticleFiles = new Map<int, long>();
        // For split posts, keeps the largest candidate per split number (95% if incomplete) and
        // sums them. Example: three complete 400,000-byte parts for a 1,000,000-byte file sum to
        // 1,200,000, then get capped at 1,000,000.
        foreach (ArticleEntry ae in file.ArticleEntries) {
            if (!includeDownloadedArticles && FileUtil.ExistsFile(ae.Article.DownloadFile))
                continue;

            if (ae.SplitFile) {
                if (GetArticleRating(ae) == 0)
                    continue;

                long postSize = ae.Article.Size;
                if (!ae.Article.IsComplete())
                    postSize = (long)(postSize * .95);

                if (!splitArticleFiles.ContainsKey(ae.SplitFileNum))
                    splitArticleFiles[ae.SplitFileNum] = postSize;
                else
                    splitArticleFiles[ae.SplitFileNum] = Math.Max(splitArticleFiles[ae.SplitFileNum], postSize);
            }
        }

        foreach (long size in splitArticleFiles.Values)
            bySplit += size;

        long result = Math.Max(byPlain, bySplit);
        result = Math.Min(result, desc.FileLength);
        return result;
    }
 
    public Article GetNextArticleToDownload(long neededBytes, Set<Article> ignoreArticles) {
        if (todoArticles != null) {
            foreach (Article todoArticle in todoArticles) {
                if (ignoreArticles != null && ignoreArticles.Contains(todoArticle))
                    continue;

                CheckPrefetchMessageIDs(todoArticles);

                return todoArticle;
            }
        }

        CheckPrefetchMessageIDs(ignoreArticles);

        bool first = true;
        Article bestArticle = null;
        bool bestArticleContainsIgnore = false;

        int bestRating = 0;
        foreach (FileDescription desc in task.GetFiles()) {
            if (desc.Status == FileStatus.Complete || desc.Status == FileStatus.Renamed)
                continue;

            FileEntry fe = GetFileEntry(desc);
            int rating;
            bool containsIgnore;
            // FindBestArticleToDownload also reports whether the file has ignored articles, which
            // lowers its rating and blocks the bonuses below.
            ArticleEntry ae = FindBestArticleToDownload(fe.ArticleEntries, ignoreArticles, out rating, out containsIgnore);
            if (ae != null) {
                // The +15 bonus goes only to the first file in task order whose candidate is rated
                // above 20 with no ignored articles; all such files also get their PriorityRating
                // (20 for info files, 17 for a large first rar part).
                if (first && rating > 20 && !containsIgnore) {
                    rating += 15;
                    first = false;
                }
                if (rating > 20 && !containsIgnore)
                    rating += fe.PriorityRating;
                // Strictly greater, so a file needs a positive rating to win and ties keep the
                // earlier file.
                if (rating > bestRating) {
                    bestRating = rating;
                    bestArticle = ae.Article;
                    bestArticleContainsIgnore = containsIgnore;
                }
            }
        }
        // With three or fewer task files, ignored articles do not divert the choice to a par file.
        if (bestArticleContainsIgnore && task.GetFiles().Count <= 3)
            bestArticleContainsIgnore = false;

        ParEntry bestParEntry = FindBestParFile(ignoreArticles);

        // The best article is returned here only if 80% of its size is below neededBytes. Example:
        // with neededBytes 1,000,000, a 1,200,000-byte article (960,000) qualifies but a
        // 1,300,000-byte one (1,040,000) falls through to the par choice.
        if (!bestArticleContainsIgnore || bestParEntry == null)
            if (bestArticle != null && (int)(bestArticle.Size * .8) < neededBytes)
                return bestArticle;
        if (bestParEntry != null)
            return bestParEntry.Article;
        // May be null when neither a data article nor a par article is available.
        return bestArticle;
    }

    /// <summary>
    /// Gathers the best candidate of each file not yet Complete, Incomplete or Renamed, then hands
    /// them to the list overload.
    /// </summary>
    private void CheckPrefetchMessageIDs(Set<Article> ignoreArticles) {
        List<Article> nextArticles = new List<Article>();

        foreach (FileDescription desc in task.GetFiles()) {
            if (desc.Status == FileStatus.Complete
                || desc.Status == FileStatus.Incomplete || desc.Status == FileStatus.Renamed)
                continue;

            FileEntry fe = GetFileEntry(desc);
            int rating;
            bool containsIgnore;
            ArticleEntry ae = FindBestArticleToDownload(fe.ArticleEntries, ignoreArticles, out rating, out containsIgnore);
            if (ae != null)
                nextArticles.Add(ae.Article);
        }

        CheckPrefetchMessageIDs(nextArticles);
    }

    /// <summary>
    /// Only the first 40 articles are considered; a prefetch is issued when at least 10 of them are
    /// new, or at least 3 are new and there are no more than 10. Example: 8 articles with 3 new
    /// triggers it.
    /// </summary>
    private void CheckPrefetchMessageIDs(List<Article> nextArticles) {
        if (nextArticles.Count == 0)
            return;

        nextArticles = new List<Article>(ListUtil.First(40, nextArticles));

        int numNotSeen = 0;
        foreach (Article a in nextArticles)
            if (!prefetchedArticles.Contains(a.MessageID))
                numNotSeen++;

        if (numNotSeen >= 10 || (numNotSeen >= 3 && nextArticles.Count <= 10)) {
            try {
                // A prefetch failure is swallowed and the IDs are still marked as prefetched, so
                // they are not retried here.
                Article.PrefetchMessageIDs(nextArticles);
            } catch (Exception) {}
 
            foreach (Article a in nextArticles)
                prefetchedArticles.Add(a.MessageID);
        }
    }

    /// <summary>
    /// Sets the task's NfoFile or PreviewFile only if still unset; any exception, such as reading
    /// the length of a missing file, is swallowed.
    /// </summary>
    public void CheckInfoOrPreview(string file) { try {
        if (file != null) {
            if (task.NfoFile == null && IsNfoFile(file, new System.IO.FileInfo(file).Length))
                task.NfoFile = file;
            if (task.PreviewFile == null && CanPreviewFile(file))
                task.PreviewFile = file;
        }
    } catch (Exception) {}}

    private Set<Article> downloadedArticles = new Set<Article>();
    public void ArticleDownloaded(Article article, long bytesUsed) {
        downloadedArticles.Add(article);

        CheckInfoOrPreview(article.DownloadFile);

        if (todoArticles != null && todoArticles.Contains(article))
            todoArticles.Remove(article);

        foreach (FileDescription desc in task.GetFiles()) {
            FileEntry file = GetFileEntry(desc);
            foreach (ArticleEntry ae in file.ArticleEntries) {
                if (ae.Article == article) {
                    // Update's parameters are (downloaded, used), so the article size fills the
                    // downloaded slot and bytesUsed fills the used slot.
                    GetRating(ae.Signature).Update(article.Size, bytesUsed);
                    // Removing inside the foreach is followed at once by return, so enumeration
                    // never resumes over the changed list.
                    file.ArticleEntries.Remove(ae);
                    return;
                }
            }
        }

        foreach (ParEntry pe in parFiles) {
            if (pe.Article == article) {
                GetRating(pe.Signature).Update(article.Size, bytesUsed);
                parFiles.Remove(pe);
                return;
            }
        }
    }

    /// <summary>
    /// Chooses the best complete and best incomplete entry among those not ignored, not downloaded
    /// and not on disk; resultRating is 0 whenever null is returned.
    /// </summary>
    private ArticleEntry FindBestArticleToDownload(List<ArticleEntry> articleEntries, Set<Article> ignoreArticles, out int resultRating, out bool containsIgnore) {
        containsIgnore = false;

        // Every entry sharing a split number with an ignored article is skipped; non-split entries
        // all share -1, so one ignored non-split article excludes all of them.
        Set<int> ignoredSplitNumbers = new Set<int>();
        foreach (ArticleEntry ae in articleEntries)
            if (ignoreArticles.Contains(ae.Article))
                ignoredSplitNumbers.Add(ae.SplitFileNum);
        foreach (ArticleEntry ae in articleEntries)
            if (ignoreArticles.Contains(ae.Article))
                containsIgnore = true;

        resultRating = 0;
        if (articleEntries.Count == 0)
            return null;

        ArticleEntry bestComplete = null;
        int bestCompleteRating = 0;
        ArticleEntry bestIncomplete = null;
        int bestIncompleteRating = 0;
        foreach (ArticleEntry ae in articleEntries) {
            if (ignoredSplitNumbers.Contains(ae.SplitFileNum))
                continue;
            if (downloadedArticles.Contains(ae.Article))
                continue;

            // A file already on disk is remembered in downloadedArticles so later calls skip it
            // without touching the file system.
            if (FileUtil.ExistsFile(ae.Article.DownloadFile)) {
                downloadedArticles.Add(ae.Article);
                continue;
            }

            int rating = GetArticleRating(ae);
            // Any ignored article in the file costs each remaining candidate 30 points.
            if (containsIgnore)
                rating -= 30;
            if (ae.Article.IsComplete()) {
                if (rating > bestCompleteRating) {
                    bestCompleteRating = rating;
                    bestComplete = ae;
                }
            } else if (rating > bestIncompleteRating) {
                bestIncompleteRating = rating;
                bestIncomplete = ae;
            }
        }

        if (bestComplete == null && bestIncomplete == null)
            return null;
        // An incomplete post wins only with a lead of at least 20. Example: complete 60 against
        // incomplete 80 picks the incomplete one, against 79 the complete one. With only
        // incomplete candidates rated below 20, null is returned.
        if (bestIncompleteRating >= bestCompleteRating + 20) {
            resultRating = bestIncompleteRating;
            return bestIncomplete;
        }
        resultRating = bestCompleteRating;
        return bestComplete;
    }

    /// <summary>
    /// Returns null when every par entry rates 0; otherwise the smallest par article that is not
    /// ignored and passes the rating check.
    /// </summary>
    private ParEntry FindBestParFile(Set<Article> ignoreArticles) {
        int maxRating = 0;
        foreach (ParEntry pe in parFiles)
            maxRating = Math.Max(maxRating, GetParRating(pe));
        if (maxRating == 0)
            return null;

        ParEntry best = null;
        long bestSize = 0;
        foreach (ParEntry pe in parFiles) {
            if (ignoreArticles.Contains(pe.Article))
                continue;

            int rating = GetParRating(pe);
            // Ratings are clamped at 0, so this skips only zero-rated entries, and only when the
            // best rating is above 20.
            if (rating <= 0 && rating < maxRating - 20)
                continue;

            if (best == null || pe.Article.Size < bestSize) {
                best = pe;
                bestSize = pe.Article.Size;
            }
        }
        return best;
    }

    private int GetArticleRating(ArticleEntry ae) {
        return GetRating(ae.Article, ae.Signature);
    }

    private int GetParRating(ParEntry par) {
        return GetRating(par.Article, par.Signature);
    }

    /// <summary>
    /// Signature rating minus 25 when the article is already fetched or on disk, clamped at 0; for
    /// example 40 becomes 15 and 20 becomes 0.
    /// </summary>
    private int GetRating(Article article, string signature) {
        RatingEntry entry = GetRating(signature);
        int rating = entry.Rating;
        if (downloadedArticles.Contains(article) || FileUtil.ExistsFile(article.DownloadFile))
            rating -= 25;
        rating = Math.Max(0, rating);
        return rating;
    }

    private class ParEntry {
        public int Number;
        public Article Article;
        public string Signature;
    }

    private class FileEntry {
        public FileDescription File;
        public List<ArticleEntry> ArticleEntries;
        public int PriorityRating;
    }
    
    private class ArticleEntry {
        public FileEntry FileEntry;
        public Article Article;
        public string Signature;
        public bool SplitFile;
        public int SplitFileNum;
    }

    /// <summary>
    /// Tracks the share of downloaded bytes that turned out useful for one signature, both over its
    /// whole life and over its last three updates.
    /// </summary>
    private class RatingEntry {
        private const int MaxRecent = 3;

        private long SumBytesDownloaded = 0;
        private long SumBytesUsed = 0;
        private long[] RecentDownloaded = new long[MaxRecent];
        private long[] RecentUsed = new long[MaxRecent];

        public int Rating = 100;

        public void Update(long bytesDownloaded, long bytesUsed) {
            // Used bytes are capped at downloaded bytes, so each ratio stays within 0..100.
            bytesUsed = Math.Min(bytesUsed, bytesDownloaded);

            SumBytesDownloaded += bytesDownloaded;
            SumBytesUsed += bytesUsed;
            int i;
            // Shifts the three-slot window left and puts the newest sample last; slots start at
            // zero, so early updates average fewer samples.
            for (i = 0; i < MaxRecent - 1; i++) {
                RecentDownloaded[i] = RecentDownloaded[i + 1];
                RecentUsed[i] = RecentUsed[i + 1];
            }
            RecentDownloaded[MaxRecent - 1] = bytesDownloaded;
            RecentUsed[MaxRecent - 1] = bytesUsed;

            long latelyUsed = 0;
            long latelyDownloaded = 0;
            for (i = 0; i < MaxRecent; i++) {
                latelyDownloaded += RecentDownloaded[i];
                latelyUsed += RecentUsed[i];
            }

            // Equal-weight mean of the lifetime and recent ratios. Example: a first update with 10
            // MB downloaded and 5 MB used gives 50 and 50, so Rating 50.
            Rating = (GetSubRating(SumBytesUsed, SumBytesDownloaded) * 50
                      + GetSubRating(latelyUsed, latelyDownloaded) * 50) / 100;
            // A low rating becomes 0 only after more than 55 MiB of unused bytes in total;
            // otherwise it is held at 20.
            if (Rating < 20) {
                if (SumBytesDownloaded - SumBytesUsed > 55L * 1024 * 1024)
                    Rating = 0;
                else
                    Rating = 20;
            }
        }

        private int GetSubRating(long used, long downloaded) {
            // A signature with nothing downloaded yet counts as fully useful.
            if (downloaded == 0)
                return 100;
            return (int)(100 * used / downloaded);
        }
    }

    /// <summary>
    /// Creates and stores a fresh entry at rating 100 when the signature has none.
    /// </summary>
    private RatingEntry GetRating(string signature) {
        RatingEntry entry = signatureToRating[signature];
        if (entry == null)
            signatureToRating[signature] = entry = new RatingEntry();
        return entry;
    }
    /// <summary>
    /// Server articles are keyed by FileID, others by the hash of their message ID; returns false
    /// if the key was already seen.
    /// </summary>
    private bool AddSeenArticle(Article article) {
        long key;
        if (article is ServerArticle)
            key = ((ServerArticle)article).FileID;
        else
            key = article.MessageID.GetHashCode();
        return seenArticles.Add(key);
    }
    /// <summary>
    /// Returns a snapshot array, so later additions do not show up in it.
    /// </summary>
    public long[] GetKnownThreadIDs() {
        List<long> result = new List<long>(knownThreadIDs.GetEntries());
        return result.ToArray();
    }

    /// <summary>
    /// Creates the entry on first request, with its PriorityRating computed once from the name and
    /// length at that moment.
    /// </summary>
    private FileEntry GetFileEntry(FileDescription desc) {
        FileEntry res = nameToEntry[desc.FileName];
        if (res == null) {
            res = new FileEntry();
            res.File = desc;
            res.ArticleEntries = new List<ArticleEntry>();
            res.PriorityRating = GetPriorityRating(desc);
            nameToEntry[desc.FileName] = res;
        }
        return res;
    }

    /// <summary>
    /// Calling this creates an empty entry for an unseen file as a side effect; true only once at
    /// least one article was matched to it.
    /// </summary>
    public bool IsFileLocated(FileDescription desc) {
        if (desc == null)
            return false;
        FileEntry fileEntry = GetFileEntry(desc);
        return fileEntry != null && fileEntry.ArticleEntries.Count >= 1;
    }


    /// <summary>
    /// Returns true when the article is stored, either as a par entry or under the first matching
    /// task file; false for an already-seen or unmatched article.
    /// </summary>
    public bool ProcessArticle(Article article) {
        AppLog.Trace("searchresultdatabase", "ProcessArticle " + article.MessageID);
        AppLog.Trace("searchresultdatabase", "ProcessArticle subject is " + StringUtil.Dump(article.Subject));
 
        if (!AddSeenArticle(article))
            return false;
        
        ParEntry pe = GetParFileEntry(article);
        // Par detection runs first, so an accepted par article is never also filed under a data
        // file; one with a signature in invalidParSets falls through to file matching.
        if (pe != null && !invalidParSets.Contains(pe.Signature)) {
            parFiles.Add(pe);
            AddArticleThread(article);
            return true;
        }

        foreach (FileDescription desc in task.GetFiles()) {
            if (!MatchesFile(article, desc))
                continue;
                
            FileEntry file = GetFileEntry(desc);

            ArticleEntry ae = new ArticleEntry();
            ae.Article = article;
            ae.FileEntry = file;
            ae.Signature = GetArticleSignature(article);
            ae.SplitFileNum = GetSplitNumber(article);
            ae.SplitFile = ae.SplitFileNum != -1;
            file.ArticleEntries.Add(ae);
            AddArticleThread(article);
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// The normalized subject must contain the normalized original file name; size checks follow.
    /// Example: for a 10 MB file, a complete 7 MB article without a .NNN part number is rejected,
    /// an 8 MB one accepted.
    /// </summary>
    private bool MatchesFile(Article article, FileDescription desc) {
        if (Normalize(article.Subject).IndexOf(Normalize(desc.FileNameOriginal)) == -1)
            return false;
        // Below 300 KiB combined, sizes are not compared at all.
        if (article.Size + desc.FileLength < 300 * 1024)
            return true;
        if (article.Size > desc.FileLength * 1.5)
            return false;
        if (article.IsComplete() && article.Size < desc.FileLength * .75 && GetSplitNumber(article) == -1)
            return false;
        return true;
    }

    /// <summary>
    /// Lower-cases and drops every character at or below space, so spacing and control characters
    /// do not affect matching.
    /// </summary>
    private string Normalize(string name) {
        name = name.ToLower();
        StringBuilder res = new StringBuilder();
        foreach (char c in name) {
            if (c <= ' ')
                continue;
            res.Append(c);
        }
        return res.ToString();
    }

    private void AddArticleThread(Article article) {
        if (!(article is ServerArticle))
            return;
        long key = ((ServerArticle)article).ThreadID;
        knownThreadIDs.Add(key);
    }

    /// <summary>
    /// Only runs when the task has a par file; the normalized subject must contain the task's base
    /// name and yield a par number.
    /// </summary>
    private ParEntry GetParFileEntry(Article article) {
        if (task.ParFile == null)
            return null;
            
        AppLog.Trace("searchresultdatabase", "GetParFileEntry: article.subject=" + StringUtil.Dump(article.Subject));
        string subject = Normalize(article.Subject);
        AppLog.Trace("searchresultdatabase", "task.parfile=" + StringUtil.Dump(task.ParFile));
        AppLog.Trace("searchresultdatabase", "task.BaseName=" + StringUtil.Dump(task.BaseName));
        if (subject.IndexOf(Normalize(task.BaseName)) == -1)
            return null;
   
        int num;
        // The par number is parsed in par2 or par1 style depending on the task's par file; -1
        // means not a par article, 0 is the main par file.
        if (Par2Util.IsPar2File(task.ParFile))
            num = GetPar2Number(article);
        else
            num = GetPar1Number(article);
        if (num == -1)
            return null;

        ParEntry res = new ParEntry();
        res.Number = num;
        res.Signature = GetParSignature(article);
        res.Article = article;
        return res;
    }

    /// <summary>
    /// Built like GetArticleSignature but prefixed with "par", so par ratings stay apart from data
    /// ratings.
    /// </summary>
    public string GetParSignature(Article article) {
        StringBuilder res = new StringBuilder();
        res.Append("par");
        res.Append("|");
        res.Append(article.Author);
        res.Append("|");
        res.Append(article.Date.DayOfYear);
        res.Append("|");
        string ng = article.Newsgroup;
        if (ng != null)
            res.Append(ng);
        if (article is ServerArticle) {
            res.Append("|");
            res.Append(((ServerArticle)article).ThreadID);
        }

        res.Append("|");

        string str = article.Subject.ToLower();
        // Replacement order matters: "vol" and "par" go before single "p". Example:
        // "show.vol03+04.par2" becomes "show.0304.2" and then "show.." once digits are dropped.
        str = str.Replace("vol", string.Empty);
        str = str.Replace("+", string.Empty);
        str = str.Replace("par", string.Empty);
        str = str.Replace("p", string.Empty);
        foreach (char c in str) {
            if (!char.IsDigit(c))
                res.Append(c);
        }
        return res.ToString();
    }

    public string GetArticleSignature(Article article) {
        StringBuilder res = new StringBuilder();
        res.Append(article.Author);
        res.Append("|");
        res.Append(article.Date.DayOfYear);
        res.Append("|");
        string ng = article.Newsgroup;
        if (ng != null)
            res.Append(ng);
        if (article is ServerArticle) {
            res.Append("|");
            res.Append(((ServerArticle)article).ThreadID);
        }

        res.Append("|");

        // Example: "show.part01.rar" becomes "show.part01.", then "show.pat01.", then "show.pat."
        // after dropping digits, so every part of that posting shares one rating.
        string str = article.Subject.ToLower();
        str = str.Replace("rar", string.Empty);
        str = str.Replace("r", string.Empty);
        foreach (char c in str) {
            if (char.IsDigit(c))
                continue;
            res.Append(c);
        }
        return res.ToString();
    }

    /// <summary>
    /// Reads the number after "vol" before ".par2" and adds 1, keeping 0 for the main file.
    /// Examples: "show.vol07+08.par2" gives 8, "show.par2" gives 0, a value over 1000 gives -1.
    /// </summary>
    private static int GetPar2Number(Article article) {
        string str = article.Subject.ToLower();

        //".par2" not in str
        int idx = str.LastIndexOf(".par2");
        if (idx == -1 || idx == 0)
            return -1;

        //".", "vol" not in str
        int idx2 = str.LastIndexOf('.', idx - 1);
        if (idx2 == -1)
            return 0;

        string num = str.Substring(idx2 + 1, idx - idx2 - 1);
        if (!num.StartsWith("vol"))
            return 0;
        num = num.Substring("vol".Length);
        int val = GetNumber(num);
        if (val == -1)
            return 0;
        if (val > 1000)
            return -1;

        return val + 1;
    }

    /// <summary>
    /// A subject ending in ".par" (or followed by a non-alphanumeric) is the main file 0; ".par2"
    /// and similar give -1. Otherwise two characters after ".p" are read and at least one more
    /// character must follow: "show.p03 x" gives 3.
    /// </summary>
    private static int GetPar1Number(Article article) {
        string str = article.Subject.ToLower();

        int idx = str.LastIndexOf(".par");
        if (idx != -1) {
            idx += ".par".Length;
            if (idx >= str.Length || !(char.IsLetterOrDigit(str, idx)))
                return 0;
            return -1;
        }

        idx = str.LastIndexOf(".p");
        if (idx != -1) {
            idx += ".p".Length;
            if (idx + 2 >= str.Length)
                return -1;
            return GetNumber(str.Substring(idx, 2));
        }

        return -1;
    }

    /// <summary>
    /// Scans from the end, so the last match wins. Example: "movie.avi.003 (1/5)" gives 3; ".2005"
    /// is rejected because a fourth digit follows.
    /// </summary>
    private static int GetSplitNumber(Article article) {
        string str = article.Subject.ToLower();
        for (int i = str.Length - 3; i >= 0; i--) {
            int res = GetSplitNumber(str, i);
            if (res != -1)
                return res;
        }
        return -1;
    }
    /// <summary>
    /// Needs a dot, exactly three digits and no fourth digit after them.
    /// </summary>
    private static int GetSplitNumber(string str, int idx) {
        if (idx + 3 >= str.Length)
            return -1;
        if (str[idx] != '.')
            return -1;
        int res = 0;
        for (int i = 1; i <= 3; i++) {
            char c = str[idx + i];
            if (c >= '0' && c <= '9') {
                res = res * 10 + c - '0';
            } else
                return -1;
        }
        if (idx + 4 < str.Length && char.IsDigit(str, idx + 4))
            return -1;

        return res;
    }

    /// <summary>
    /// Parses leading digits only. Example: "07+08" gives 7; "" or "+1" gives -1.
    /// </summary>
    private static int GetNumber(string str) {
        if (str.Length == 0)
            return -1;

        int res = 0;
        for (int i = 0; i < str.Length; i++) {
            char c = str[i];
            if (c >= '0' && c <= '9') {
                res = res * 10 + c - '0';
            } else
                return i == 0 ? -1 : res;
        }
        return res;
    }
 
    /// <summary>
    /// Info files rank above the first rar part and both above all other files in
    /// GetNextArticleToDownload.
    /// </summary>
    private int GetPriorityRating(FileDescription desc) {
        if (IsNfoFile(desc.FileName, desc.FileLength))
            return 20;
        if (IsFirstRarFile(desc.FileName, desc.FileLength))
            return 17;
        return 0;
    }

    public static bool IsNfoFile(string file, long fileSize) {
        file = file.ToLower();
        // The 32 KiB limit keeps large .txt or .nfo files from counting as info files.
        return (file.EndsWith(".nfo") || file.EndsWith(".txt")) && fileSize < 32 * 1024;
    }

    private bool IsFirstRarFile(string file, long fileSize) {
        UnRarUtil.RarPart part = UnRarUtil.GetPartInfo(file);
        // Part 0 must also exceed 2 MiB to count.
        return part != null && part.Part == 0 && fileSize > 2 * 1048576;
    }

    /// <summary>
    /// A rar file must be a large first part containing playable files; other files must be
    /// playable directly. Any exception means no preview.
    /// </summary>
    private bool CanPreviewFile(string file) {
        try {
            if (UnRarUtil.IsRarFile(file)) {
                if (!IsFirstRarFile(file, new System.IO.FileInfo(file).Length))
                    return false;
                if (!RarExtracter.ContainsPlayableFiles(file))
                    return false;
            } else {
                if (!Player.CanPlayFile(file))
                    return false;
            }
        } catch(Exception) {
            return false;
        }
        return true;
    }
}

} // Namespace
