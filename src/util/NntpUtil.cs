/*
 * Classifies Usenet articles, newsgroups and file names by size, subject text and extension, and
 * builds display values for them: sort orders, size, date and author text, colours, and icons with
 * status flags. It also downloads one article to disk. Classification is built in layers.
 * IsEroticNewsgroup caches the result of _IsEroticNewsgroup in a dictionary guarded by a lock,
 * IsImageNewsgroup builds on it, and IsMaybeImageMessage and GetArticleIconBase combine
 * IsImageNewsgroup with IsAnyExtension over the shared extension arrays. Each icon method first
 * works out a base image, then ORs in at most one status flag. DownloadFile decodes an article
 * twice: once without a target to learn its file name, then again to write the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.codec;
using NntpApp.nntp.server;
using NntpApp.nntp.upload;
using NntpApp.nntp.verify;
using NntpApp.task;

namespace NntpApp.util
{
    /// <summary>
    /// Only static state is held here: the shared resource lookup and the newsgroup classification
    /// cache, both used by every caller.
    /// </summary>
    public static class NntpUtil
    {
        // ================================================================
        // constant
        // ================================================================
        private const long SizeFactor = 1024;

        // ****************************************************************
        // attribute
        // ================================================================
        private static readonly XResource resources = new XResource();
        /// <summary>
        /// Extensions are lowercase and have no dot. IsAnyExtension compares them case-sensitively,
        /// so every caller lowercases the subject or file name first.
        /// </summary>
        public static readonly string[] ExtensionAudio = new string[] { "mp3", "ogg", "wma","ape", "aac", "flac", "wav", "shn", "wv" };
        public static readonly string[] ExtensionImage = new string[] { "jpg", "gif", "jpeg", "jpe", "png", "bmp" };
        public static readonly string[] ExtensionMovie = new string[] { "avi", "mpeg", "mpg2", "mpe", "mpg", "wmv", "mov", "vob" };
        /// <summary>
        /// "txt" is in both this list and ExtensionDOC, so the order of checks decides the icon.
        /// GetArticleIconBase tests NFO first and gives Info. _GetFileIcon tests DOC first and
        /// gives TypeText.
        /// </summary>
        public static readonly string[] ExtensionNFO = new string[] { "nfo", "txt" };
        public static readonly string[] ExtensionDOC = new string[] { "txt", "pdf", "rtf", "lit", "pdb", "htm", "html" };
        public static readonly string[] ExtensionNZB = new string[] { "nzb" };
        public static readonly string[] ExtensionOtherCompressed = new string[] { "zip", "arj", "tar", "gzip", "7z" };

        // ================================================================
        // Article functions
        // ================================================================
        public static bool IsMaybeTextMessage(Article article)
        {
            // 15360 bytes is 15 KB. A multipart article never qualifies, whatever its size.
            return !article.IsMultipart() && article.Size < 15360;
        }
        /// <summary>
        /// Looser than IsMaybeImageMessage. A 10 KB–5 MB article with no image extension and
        /// outside image groups still passes if no non-image marker appears and it is over 15 KB.
        /// Example: a 20,000-byte subject "holiday shots" returns true, but at 12,000 bytes it
        /// returns false.
        /// </summary>
        public static bool IsMaybeImageMessageRelaxed(Article article)
        {
            // These bounds are inclusive, while the strict check uses exclusive ones. An article
            // of exactly 10240 bytes gets past here, fails the strict test and is then rejected by
            // the final > 15360 test.
            if (article.Size < 10240 || article.Size > 5242880)
            {
                return false;
            }

            // The strict test runs first, so an image extension or an image newsgroup is accepted
            // before the exclusion list below is checked.
            if (IsMaybeImageMessage(article))
            {
                return true;
            }

            string subject = article.Subject.ToLower();
            // These are plain substring tests anywhere in the lowercased subject, so ".par" also
            // catches ".par2" and a marker in the middle of a name counts.
            if (subject.IndexOf(".par") != -1 || subject.IndexOf(".csv") != -1
                    || subject.IndexOf(".mp3") != -1 || subject.IndexOf(".rar") != -1
                    || subject.IndexOf(".avi") != -1 || subject.IndexOf(".zip") != -1
                    || subject.IndexOf(".mpeg") != -1 || subject.IndexOf(".shn") != -1
                    || subject.IndexOf(".wv") != -1)
            {
                return false;
            }
            // The subject has no recognised file marker, so size alone decides: it must be above
            // 15 KB.
            return article.Size > 15360;
        }
        public static bool IsMaybeMp3(Article article)
        {
            // 76800 bytes is 75 KB. The ".mp3" test is a substring match on the lowercased
            // subject.
            return article.Size > 76800
                    && article.Subject.ToLower().IndexOf(".mp3") != -1;
        }
        /// <summary>
        /// Strict image test, with both bounds exclusive. An explicit image extension in the
        /// subject is enough. Otherwise the article must be in an image newsgroup and not look like
        /// another kind of file.
        /// </summary>
        public static bool IsMaybeImageMessage(Article article)
        {
            if (article.Size > 10240 && article.Size < 5242880)
            {
                string subject = article.Subject.ToLower();
                if (subject.IndexOf(".jpg") != -1 || subject.IndexOf(".jpeg") != -1
                        || subject.IndexOf(".gif") != -1 || subject.IndexOf(".bmp") != -1
                        || subject.IndexOf(".png") != -1)
                {
                    return true;
                }

                // IsImageNewsgroup returns true for erotic-classified groups and for names
                // containing ".pictures".
                if (StringUtil.IsNotEmpty(article.Newsgroup) && IsImageNewsgroup(article.Newsgroup))
                {
                    // In an image group, anything recognisable as par, archive, audio, movie, info
                    // or nzb is excluded. Every other subject counts as an image, including one
                    // with no extension at all.
                    if (VerifyUtil.IsVerifyArticle(article))
                    {
                        return false;
                    }
                    if (FileNameUtil.IsArchiveArticle(article))
                    {
                        return false;
                    }
                    // The subject was lowercased above, which IsAnyExtension needs because its
                    // comparison is case-sensitive.
                    if (IsAnyExtension(subject, ExtensionAudio))
                    {
                        return false;
                    }
                    if (IsAnyExtension(subject, ExtensionMovie))
                    {
                        return false;
                    }
                    if (IsAnyExtension(subject, ExtensionNFO))
                    {
                        return false;
                    }
                    if (IsAnyExtension(subject, ExtensionNZB))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }
        public static bool CanDownload(Article article)
        {
            // Only Requested and Download block a new download. Every other state, including
            // Error, allows one.
            ViewState state = article.GetState();

            if (state == ViewState.Requested || state == ViewState.Download)
            {
                return false;
            }
            return true;
        }
        public static string GetFilenameFromSubject(string subject)
        {
            // Heuristics are tried in a fixed order: quoted text, then a known archive or split
            // extension, then text after a bracket or dash. If none matches, the whole subject is
            // returned. Example: for `[01/10] - "file.part01.rar" yEnc` the quoted step already
            // returns file.part01.rar.
            string filename = FindQuoted(subject);
            if (filename != null) return filename;

            filename = FindKnownExtension(subject);
            if (filename != null) return filename;

            filename = FindDashed(subject);
            if (filename != null) return filename;

            return subject;
        }

        /// <summary>
        /// Unlike GetFilenameFromSubject, this returns null when no quoted name is found.
        /// </summary>
        public static string GetFilenameFromSubject_QuotedOnly(string subject)
        {
            return FindQuoted(subject);
        }

        private static string FindQuoted(string subject)
        {
            // Scans pairs of neighbouring quote characters from right to left. idx2 is the closing
            // quote and idx1 the quote before it. The condition idx2 > 1 keeps idx2 - 1 a valid
            // start index for the backward search.
            int idx2 = subject.LastIndexOf('\"');
            while (idx2 > 1)
            {
                int idx1 = subject.LastIndexOf('\"', idx2 - 1);
                if (idx1 == -1)
                {
                    break;
                }

                // Example: in `"abc.rar" [x] "ok"` the last pair gives "ok", which has no dot. The
                // next pair gives "[x]", the text between the two quoted strings. The third pair
                // yields abc.rar.
                string filename = subject.Substring(idx1 + 1, idx2 - idx1 - 1).Trim();
                // Requiring three or more characters and a dot rejects short or plain quoted
                // words. The quote at idx1 then becomes the closing quote for the next pair.
                if (filename.Length >= 3 && filename.IndexOf('.') != -1) // less false positives when including "."
                {
                    return filename;
                }
                // Moving idx2 to idx1 means a rejected pair's opening quote is reused as the next
                // closing quote.
                idx2 = idx1;
            }
            return null;
        }

        private static string FindDashed(string subject)
        {
            int idx;
            // A "]" anywhere takes priority over a later "--" or " - ". Example: "[1/3] movie -
            // part.avi" cuts after "]" and gives "movie - part.avi".
            if ((idx = subject.LastIndexOf("]")) != -1)
                idx++;
            else if ((idx = subject.LastIndexOf("--")) != -1)
                idx += 2;
            else if ((idx = subject.LastIndexOf(" - ")) != -1)
                idx += 3;
            else
                return null;

            subject = subject.Substring(idx, subject.Length - idx).Trim();
            // Only one leading dash is removed and the text is not trimmed again, so "] - x.rar"
            // yields " x.rar" with its space.
            if (subject.StartsWith("-"))
                subject = subject.Substring(1);

            // Fewer than three characters left counts as no match, so the caller moves on to its
            // next heuristic.
            if (subject.Length < 3)
                return null;

            return subject;
        }

        private static string FindKnownExtension(string subject)
        {
            // Uses the last dot in the subject. The "extension" is everything after that dot,
            // lowercased, so trailing text such as " (1/5)" is part of it. FindIsKnownExtension
            // only looks at its first characters.
            int idx = subject.LastIndexOf('.');
            if (idx == -1)
            {
                return null;
            }
            string ext = subject.Substring(idx + 1, subject.Length - idx - 1).ToLower();
            if (!FindIsKnownExtension(ext))
            {
                return null;
            }

            // Searches backward from the dot for the previous space. If one is found, the returned
            // text starts with that space.
            int start = subject.LastIndexOf(' ', idx);
            if (start == -1)
            {
                start = 0;
            }
            // Every accepted extension is at least three characters long, so cutting at the dot
            // plus three characters stays inside the string. Example: "post file.r01 (1/5)" gives
            // " file.r01".
            int max = idx + 3 + 1;
            return subject.Substring(start, max - start);
        }

        private static bool FindIsKnownExtension(string ext)
        {
            // Three accepted forms. Anything starting "rar". Exactly three leading digits, such as
            // "001" but not "0001". Or 'r' followed by two digits, such as "r00".
            if (ext.StartsWith("rar")) return true;
            if (ext.Length >= 3 && Char.IsDigit(ext, 0) && Char.IsDigit(ext, 1) && Char.IsDigit(ext, 2))
            {
                if (ext.Length >= 4 && Char.IsDigit(ext, 3))
                    return false;
                return true;
            }
            if (ext.Length >= 3 && ext[0] == 'r' && Char.IsDigit(ext, 1) && Char.IsDigit(ext, 2))
                return true;
            return false;
        }

        public static bool IsAnyExtension(string subject, string[] extensions)
        {
            // Looks at every dot followed by a letter and tests each candidate extension at that
            // position. Example: "song.mp3 (1/3)" matches "mp3". At ".jpeg", the candidate "jpe"
            // fails because a letter follows it, and "jpeg" then matches.
            for (int i = 0; i < subject.Length - 1; i++)
                if (subject[i] == '.' && Char.IsLetter(subject[i + 1]))
                    foreach (string ext in extensions)
                        if (IsExtension(subject, i + 1, ext))
                            return true;
            return false;
        }

        private static bool IsExtension(string subject, int idx, string ext)
        {
            // A candidate longer than the rest of the string cannot match.
            if (idx + ext.Length > subject.Length)
            {
                return false;
            }
            for (int i = 0; i < ext.Length; i++)
            {
                if (subject[idx + i] != ext[i])
                {
                    return false;
                }
            }
            idx += ext.Length;

            // The match must end at the end of the string or before a character that is not a
            // letter. So "mpg" matches in ".mpg2" but "mp3" does not match in ".mp3x".
            return idx >= subject.Length || !Char.IsLetter(subject, idx);
        }
        /// <summary>
        /// Each comparer sorts one way, and a final Reverse produces the other direction when down
        /// is false. A null column leaves the list untouched.
        /// </summary>
        public static void SortArticles(List<Article> list, string column, bool down)
        {
            if (column == null) return;

            if (column == "author")
                list.Sort(new Article.SortAuthor());
            else if (column == "size")
                list.Sort(new Article.SortSize());
            else if (column == "parts")
                list.Sort(new Article.SortParts());
            else if (column == "date")
            {
                list.Sort(new Article.SortDate());
                // Date sorting flips the direction flag, so "down" gives the opposite order for
                // dates compared with the other columns.
                down = !down;
            }
            else if (column == "subject")
                Article.SortBySubject(list);
            else if (column == "status")
                list.Sort(new Article.SortState(down));
            // Runs for any non-null column, including an unrecognised one, so an unknown column
            // with down false just reverses the current order.
            if (!down)
                list.Reverse();
        }

        public static void SortFilegroups(List<Filegroup> list, string sort, bool down)
        {
            if (sort == null) return;

            // resort starts as the opposite of down. Date, size and count flip it back. Example:
            // "size" with down true sets resort to true, so the list is reversed.
            bool resort = !down;

            if (sort == "date")
            {
                list.Sort(new Filegroup.SortLastDate());
                resort = !resort;
            }
            else if (sort == "size")
            {
                list.Sort(new Filegroup.SortSize());
                resort = !resort;
            }
            else if (sort == "count")
            {
                list.Sort(new Filegroup.SortCount());
                resort = !resort;
            }
            else if (sort == "rating")
                list.Sort(new Filegroup.SortRating());
            else if (sort == "renamed")
                list.Sort(new Filegroup.SortRenamed());
            else if (sort == "info")
                list.Sort(new Filegroup.SortNFO());
            else if (sort == "title")
                list.Sort(new Filegroup.SortTitle());
            else if (sort == "newsgroup")
                list.Sort(new Filegroup.SortNewsgroup());
            else if (sort == "status")
                list.Sort(new Filegroup.SortType());

            if (resort)
                list.Reverse();
        }
        // ================================================================
        // toggle erotic
        // ================================================================
        private static Dictionary<string, bool> isEroticNewsgroupCache =
                new Dictionary<string, bool>();
        /// <summary>
        /// Subtracted in GetNewsgroupSize so that an activity of exactly 400 maps to size 0.
        /// </summary>
        private static readonly double newsgroupSizeLogDelta = Math.Log(400);

        public static bool IsEroticNewsgroup(string newsgroup)
        {
            if (StringUtil.IsEmpty(newsgroup))
            {
                return false;
            }

            // Locking the dictionary itself makes the check-then-add atomic when several threads
            // classify groups at the same time.
            lock (isEroticNewsgroupCache)
            {
                bool b;
                if (!isEroticNewsgroupCache.TryGetValue(newsgroup, out b))
                {
                    b = _IsEroticNewsgroup(newsgroup);
                    isEroticNewsgroupCache[newsgroup] = b;
                }
                return b;
            }
        }

        /// <summary>
        /// Returns a new list and leaves the input unchanged. Null input gives null.
        /// </summary>
        public static List<Newsgroup> RemoveEroticNewsgroups(List<Newsgroup> list)
        {
            if (list == null)
            {
                return null;
            }
            List<Newsgroup> lst = new List<Newsgroup>(list.Count);
            foreach (Newsgroup group in list)
            {
                if (!IsEroticNewsgroup(group.Name))
                {
                    lst.Add(group);
                }
            }
            return lst;
        }
        /// <summary>
        /// Needs a strict majority and at least one erotic group. Example: 2 erotic and 2 other
        /// gives false, 3 and 2 gives true. A null or empty category gives false.
        /// </summary>
        public static bool ContainsMainlyEroticNewsgroups(NewsgroupList.Category category)
        {
            if (category == null || category.Newsgroups == null
                    || category.Newsgroups.Count == 0)
            {
                return false; // cannot decide
            }

            int numEro = 0, numNonEro = 0;
            foreach (string ng in category.Newsgroups)
            {
                if (IsEroticNewsgroup(ng))
                {
                    numEro++;
                }
                else
                {
                    numNonEro++;
                }
            }

            return numEro > 0 && (numEro > numNonEro);
        }

        /// <summary>
        /// Keeps each path unless it contains a directory part starting at "alt." that classifies
        /// as erotic. The test is case-sensitive and only the first "alt." occurrence is checked.
        /// </summary>
        public static List<string> RemoveEroticFiles(List<string> files)
        {
            if (files == null)
            {
                return null;
            }
            List<string> result = new List<string>(files.Count);
            foreach (string file in files)
            {
                bool remove = false;
                int idx = file.IndexOf("alt.");
                if (idx != -1)
                {
                    // At each separator after "alt.", the text from "alt." up to that separator is
                    // tested. Example: a path containing "alt.binaries.x" followed by a separator
                    // tests "alt.binaries.x". A later separator would test a longer string that
                    // includes the earlier separators.
                    for (int i = idx + "alt.".Length; i < file.Length; i++)
                    {
                        if (file[i] == Path.DirectorySeparatorChar
                                || file[i] == Path.AltDirectorySeparatorChar)
                        {
                            if (IsEroticNewsgroup(file.Substring(idx, i - idx)))
                            {
                                remove = true;
                                break;
                            }
                        }
                    }
                }
                if (!remove)
                {
                    result.Add(file);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the group's category IDs in the full group list first, then falls back to
        /// substring tests on the lowercased name.
        /// </summary>
        private static bool _IsEroticNewsgroup(string newsgroup)
        {
            Newsgroup ng = NewsgroupList.AllGroups.Find(newsgroup);
            if (ng != null && ng.CategoryIDs != null)
            {
                foreach (int id in ng.CategoryIDs)
                {
                    if (id == PresetGroupCategory.BinaryEroticImage.ID)
                    {
                        return true;
                    }
                    if (id == PresetGroupCategory.BinaryEroticVideo.ID)
                    {
                        return true;
                    }
                }
            }

            // ".pictures" matches here too, so such groups count as erotic for every caller of
            // IsEroticNewsgroup.
            newsgroup = newsgroup.ToLower();
            if (newsgroup.IndexOf("erotic") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".nude") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".female") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".pictures") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".sex") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf("sexual") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".xxx") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".nospam") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf("porn") != -1)
            {
                return true;
            }
            if (newsgroup.IndexOf(".fuck") != -1)
            {
                return true;
            }
            // On the lowercased name, this catches a top-level hierarchy beginning with "sex".
            if (newsgroup.StartsWith("sex"))
            {
                return true;
            }
            return false;
        }
        // ================================================================
        // image functions
        // ================================================================
        public static bool IsImageNewsgroup(string newsgroup)
        {
            if (StringUtil.IsEmpty(newsgroup))
            {
                return false;
            }

            // Every group classified as erotic also counts as an image group.
            if (IsEroticNewsgroup(newsgroup))
            {
                return true;
            }

            newsgroup = newsgroup.ToLower();
            if (newsgroup.IndexOf(".pictures") != -1)
            {
                return true;
            }

            return false;
        }
        // ================================================================
        // status
        // ================================================================
        public static void MarkFilegroupAsSeen(Filegroup filegroup)
        {
            try
            {
                // Does nothing unless the setting for showing visited file groups is on and the
                // group has a message ID.
                if (filegroup != null && StringUtil.IsNotEmpty(filegroup.MessageID)
                        && AppConfig.Instance.GetShowVisitedFilegroups())
                {
                    ArticleStatusStore.Status status =
                            ArticleStatusStore.Instance.Get(filegroup.MessageID,
                            true);
                    // Writes back to the store only when the state actually changes.
                    if (status != null
                            && status.ThreadState != ViewState.Seen)
                    {
                        status.ThreadState = ViewState.Seen;
                        ArticleStatusStore.Instance.Set(filegroup.MessageID, status);
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.Log(e);
            }
        }
        /// <summary>
        /// Always false when the freezone setting is off. Otherwise a null or empty list returns
        /// true, and any article that is not an upload returns false.
        /// </summary>
        public static bool OnlyUploadArticles(List<Article> articles)
        {
            if (!Settings.FreezoneEnabled)
            {
                return false;
            }
            if (articles != null)
            {
                foreach (Article article in articles)
                {
                    if (!article.IsUploadFile)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Same rule as OnlyUploadArticles, using the file group's upload flag.
        /// </summary>
        public static bool OnlyUploadFilegroups(List<Filegroup> filegroups)
        {
            if (!Settings.FreezoneEnabled)
            {
                return false;
            }
            if (filegroups != null)
            {
                foreach (Filegroup filegroup in filegroups)
                {
                    if (!filegroup.FlagUpload)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        // ================================================================
        // newsgroup columns
        // ================================================================
        public static int GetNewsgroupSize(Newsgroup group)
        {
            if (group == null)
            {
                return 0;
            }

            // The scale is 10 × (ln activity − ln 400), clamped to 0–100. Examples: 400 gives 0,
            // 4000 gives 23, and about 8.8 million or more gives 100. An activity of 0 gives
            // negative infinity, which clamps to 0.
            return (int)Math.Min(100, Math.Max(0, (Math.Log(group.Activity)
                    - newsgroupSizeLogDelta) * 10));
        }
        /// <summary>
        /// Looks in subscribed groups first, then all groups. Otherwise it creates a new Newsgroup
        /// that is not added to either list, so the result is null only for an empty name.
        /// </summary>
        public static Newsgroup GetNewsgroup(string groupName)
        {
            if (StringUtil.IsEmpty(groupName))
            {
                return null;
            }

            Newsgroup group = NewsgroupList.Subscribed.Find(groupName);
            if (group == null)
            {
                group = NewsgroupList.AllGroups.Find(groupName);
            }
            if (group == null)
            {
                group = new Newsgroup(groupName);
            }
            return group;
        }
        public static string GetShortenedGroupName(string groupName)
        {
            if (groupName != null)
            {
                // Replaces every occurrence. The match is case-sensitive.
                groupName = groupName.Replace("alt.binaries.", "a.b.");
            }
            return groupName;
        }
        // ================================================================
        // uploader
        // ================================================================
        public static string GetUploaderQuery(string uploader)
        {
            // Quotes the name if it contains whitespace or one of ( ) !, so the query parser keeps
            // it as one term. Quote characters inside the name are left as they are.
            bool quote = false;
            foreach (char c in uploader)
            {
                if (Char.IsWhiteSpace(c) || "()!".IndexOf(c) != -1)
                {
                    quote = true;
                    break;
                }
            }
            return "uploader:" + (quote ? "\"" : String.Empty) + uploader
                    + (quote ? "\"" : String.Empty);
        }
        // ================================================================
        // article helper functions
        // ================================================================

        /// <summary>empty-line-based header removal</summary>
        public static string[] RemoveArticleHeader(string[] lines)
        {
            // The first empty line ends the header. Example: ["Subject: x", "", "body"] returns
            // ["body"]. With no empty line, start stays 0 and all lines are returned.
            if (lines == null)
            {
                return null;
            }

            int start = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                {
                    start = i + 1;
                    break;
                }
            }
            int len = lines.Length - start;
            // An empty line in last position leaves nothing after it, so an empty array is
            // returned.
            if (len <= 0)
            {
                return new string[0];
            }

            string[] result = new string[len];
            Array.Copy(lines, start, result, 0, len);
            return result;
        }

        public static int GetArticleSize(string[] lines)
        {
            int size = 0;
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    // Adds 2 per line for the CRLF line ending. Example: ["ab", "c"] gives 4 + 3 =
                    // 7. It counts characters, not encoded bytes.
                    size += line.Length + 2;
                }
            }
            return size;
        }

        public static bool IsValidAuthor(string author)
        {
            if (StringUtil.IsEmpty(author))
            {
                return false;
            }

            // Lowercasing makes both posting-tool markers match in any case.
            author = author.ToLower();
            if (author.Contains("yenc-pp"))
            {
                return false;
            }
            if (author.Contains("powerpost"))
            {
                return false;
            }
            return true;
        }
        // ================================================================
        // format
        // ================================================================
        public static string FormatTime(DateTime date)
        {
            return _FormatDateTime(date, "formatTime");
        }

        public static string FormatDate(DateTime date)
        {
            // Uses the absolute difference, so dates up to 182.5 days in the future also get the
            // shorter format without a year.
            if (Math.Abs((DateTime.Now - date).TotalDays) < 182.5) // half year
            {
                return _FormatDateTime(date, "formatDateTime");
            }
            return _FormatDateTime(date, "formatDateYear");
        }

        public static string FormatDateYear(DateTime date)
        {
            return _FormatDateTime(date, "formatDateYear");
        }

        public static string FormatDateSeconds(DateTime date)
        {
            return _FormatDateTime(date, "formatDateTimeLong");
        }

        public static string FormatDateShort(DateTime date)
        {
            if (Math.Abs((DateTime.Now - date).TotalDays) < 182.5) // half year
            {
                return _FormatDateTime(date, "formatDate");
            }
            return _FormatDateTime(date, "formatDateYear");
        }

        private static string _FormatDateTime(DateTime date, string formatEntry)
        {
            // MinValue and MaxValue are treated as "no date" and return null, not text.
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
            {
                return null;
            }
            // If the resource entry is missing, the date is printed with the default ToString in
            // the current culture.
            string format = resources.GetStringNull(formatEntry);
            if (format == null)
            {
                return date.ToString();
            }

            return date.ToString(format);
        }

        // ================================================================
        // download helper functions
        // ================================================================
        public static string GetDownloadPath(Article article,
                string groupName, string filename, string threadName)
        {
            // Cleans the file name, asks the configuration for the target folder, and creates it.
            // The returned path ends in ".tmp".
            filename = FileNameUtil.FixDownloadFilename(filename);
            string downloadFolder =
                    AppConfig.Instance.GetDownloadFolder(article, groupName, threadName);
            FileUtil.CreateFolder(downloadFolder);
            return Path.Combine(downloadFolder, filename + ".tmp");
        }

        public static string DownloadFile(Article article,
                Filegroup filegroup, NntpClient.Priority prio)
        {
            return DownloadFile(article, filegroup, prio, null);
        }

        public static string DownloadFile(Article article,
                Filegroup filegroup, NntpClient.Priority prio, string downloadFolder)
        {
            try
            {
                if (article == null || filegroup == null)
                {
                    return null;
                }
                // If the article already records a download file that exists, that path is
                // returned and nothing is decoded.
                if (FileUtil.ExistsFile(article.DownloadFile))
                {
                    // already downloaded
                    return article.DownloadFile;
                }

                ArticleDecoder art = new ArticleDecoder();
                string groupName = article.GetNewsgroup(filegroup.Newsgroup);
                if (StringUtil.IsEmpty(groupName))
                {
                    return null;
                }

                // find file info without writing
                art.Decode(groupName, article, prio, null);
                if (!art.IsFile)
                {
                    return null;
                }

                // do the actual download, write to disk
                string download;
                if (downloadFolder != null)
                {
                    // With an explicit folder, the path has no ".tmp" suffix and the folder is not
                    // created here.
                    download = Path.Combine(downloadFolder,
                            FileNameUtil.FixDownloadFilename(art.FileName));
                }
                else
                {
                    download = NntpUtil.GetDownloadPath(
                            article, groupName, art.FileName, filegroup.NiceTitle);
                }

                art.Decode(groupName, article, prio, download);
                // The path reported by the decoder is the one returned, not the one passed in. It
                // must exist on disk, or null is returned.
                download = art.GetDownloadPath();
                if (StringUtil.IsEmpty(download) || !FileUtil.ExistsFile(download))
                {
                    return null;
                }
                return download;
            }
            catch
            {
                // return null
            }
            return null;
        }
        // ================================================================
        // column helper functions
        // ================================================================
        public static string FormatSize(long size)
        {
            return FormatSizeStyle(size).Text;
        }

        public static XTextStyle FormatSizeStyle(long size)
        {
            XTextStyle style = new XTextStyle();
            style.Align = 1;

            // Integer division truncates. Sizes between 1 and 1023 bytes are raised to 1 KB, while
            // 0 shows "0 KB" in dim gray.
            long kSize = size / SizeFactor;
            if (kSize == 0 && size > 0)
            {
                kSize = 1; // avoid display of 0 KB
            }

            if (kSize < SizeFactor) // KB less than uses KB
            {
                style.Text = kSize + " KB";
                style.Color = kSize >= 10 ? XColor.Black : XColor.DimGray;
            }
            else if (kSize < 10240) // MB less than uses MB with decimal digit
            {
                // One decimal, truncated. Example: 5,000,000 bytes gives kSize 4882, then 48820 /
                // 1024 = 47, shown as 4.7 MB. Values below 10 KB show in dim gray.
                style.Text = (kSize * 10 / SizeFactor / 10.0) + " MB";
                style.Color = XColor.DarkSlateBlue;
            }
            else if (kSize < 1024000) // MB uses MB (here without decimal digit)
            {
                style.Text = (kSize / SizeFactor) + " MB";
                style.Color = XColor.DarkSlateBlue;
            }
            else // GB
            {
                // One truncated decimal of GB. Example: 2,147,483,648 bytes gives kSize 2,097,152,
                // then 20 / 10.0 = 2, shown as "2 GB". The smallest value in this band, 1,024,000
                // KB, shows as 0.9 GB.
                style.Text = (kSize * 10 / SizeFactor / SizeFactor / 10.0) + " GB";
                style.Color = XColor.GreenGB;
            }
            return style;
        }

        public static string FormatAuthor(string author)
        {
            if (StringUtil.IsEmpty(author))
            {
                return String.Empty;
            }

            // Uses the display name if there is one. Otherwise it uses the part of the address
            // before '@', or the whole address when '@' is missing or comes first. The result then
            // has its spaces condensed and header charset encoding decoded.
            MailAddress addr = MailAddress.Parse(author);

            string result;
            if (StringUtil.IsNotEmpty(addr.Username))
            {
                result = addr.Username;
            }
            else
            {
                // fallback to username in email address
                result = addr.EMail;
                int idx = result.IndexOf('@');
                if (idx != -1 && idx != 0)
                {
                    result = addr.EMail.Substring(0, idx);
                }
            }
            // unify spaces
            result = StringUtil.CondenseSpaces(result);

            result = MailHeaderCharset.Decode(result);

            return result;
        }

        public static XTextStyle FormatSubject(Article article)
        {
            XTextStyle subject = new XTextStyle(article.Subject);
            ViewState state = article.GetState();
            // Downloaded or requested articles show in dark blue, which takes priority over the
            // dim gray used for verify (par) articles.
            if (state == ViewState.Download || state == ViewState.Requested)
            {
                subject.Color = XColor.DarkBlue;
            }
            else if (VerifyUtil.IsVerifyArticle(article))
            {
                subject.Color = XColor.DimGray;
            }
            return subject;
        }

        public static string FormatNewsgroupSize(long size)
        {
            // Zero and negative sizes both show as "0".
            return size > 0 ? "" + size : "0";
        }

        public static XTextStyle FormatNewsgroupThumbnails(bool thumbnails)
        {
            XTextStyle style = new XTextStyle(
                    thumbnails ? resources["yes"] : resources["no"]);

            if (thumbnails)
            {
                style.Color = XColor.DarkBlue;
            }
            return style;
        }

        // ================================================================
        // icons
        // ================================================================
        public static XImage GetArticleIcon(Article article,
                bool useArticleStatus, Filegroup filegroup)
        {
            if (AdminDeleteFileStatus.Instance.IsFileDeleted(article))
            {
                return XImage.AdminDelete;
            }
            if (useArticleStatus)
            {
                ViewState state = article.GetState();
                if (state == ViewState.Download)
                {
                    return GetArticleIcon(article, false, filegroup)
                            | XImage.FlagDownloaded;
                }
                if (state == ViewState.Requested)
                {
                    return GetArticleIcon(article, false, filegroup)
                            | XImage.FlagRequested;
                }
                // An incomplete article or an Error state gets FlagWorking while the article may
                // still be arriving. Otherwise it gets FlagIncomplete.
                if (!article.IsComplete() || state == ViewState.Error)
                {
                    if (IsArticleNewIncomplete(article, filegroup))
                    {
                        return GetArticleIcon(article, false, filegroup)
                                | XImage.FlagWorking;
                    }
                    return GetArticleIcon(article, false, filegroup) 
                            | XImage.FlagIncomplete;
                }
            }
            if (Settings.FreezoneEnabled && article.IsUploadFile)
            {
                return GetArticleIconBase(article) | XImage.FlagUpload;
            }
            return GetArticleIconBase(article);
        }

        private static XImage GetArticleIconBase(Article article)
        {
            // Replies under 3000 bytes skip type detection and fall through to the size rules
            // below. Example: a 2000-byte "re: pics.jpg" gives TypeText, while a 50,000-byte
            // ".jpg" gives Image.
            string subject = article.Subject.ToLower();

            // larger than 3K for replies
            if (article.Size >= 3000 || !IsReplySubject(subject))
            {
                if (VerifyUtil.IsVerifyArticle(article))
                {
                    return XImage.PAR;
                }
                // Archive, audio, image and movie icons need at least 10000 bytes. Smaller matches
                // fall through to later checks.
                if (FileNameUtil.IsArchiveArticle(article) && article.Size >= 10000)
                {
                    return XImage.Compressed;
                }
                if (IsAnyExtension(subject, ExtensionAudio) && article.Size >= 10000)
                {
                    return XImage.Audio;
                }
                if (IsAnyExtension(subject, ExtensionImage) && article.Size >= 10000)
                {
                    return XImage.Image;
                }
                if (IsAnyExtension(subject, ExtensionMovie) && article.Size >= 10000)
                {
                    return XImage.Movie;
                }
                if (IsAnyExtension(subject, ExtensionNFO))
                {
                    // Info-type extensions get InfoNoText at 10000 bytes or more, and Info below
                    // that.
                    return article.Size >= 10000 ? XImage.InfoNoText : XImage.Info;
                }
                if (IsAnyExtension(subject, ExtensionDOC))
                {
                    return XImage.TypeText;
                }
                if (IsAnyExtension(subject, ExtensionNZB))
                {
                    return XImage.NZB;
                }
            }
            // Anything under 10000 bytes that was not typed above is shown as text.
            if (article.Size < 10000)
            {
                return XImage.TypeText;
            }
            // An untyped article of 10000 bytes to 5,000,000 bytes in an image group is shown as
            // an image.
            if (StringUtil.IsNotEmpty(article.Newsgroup) && IsImageNewsgroup(article.Newsgroup)
                    && article.Size >= 10000 && article.Size <= 5000000)
            {
                return XImage.Image;
            }
            return XImage.TypeUnknown;
        }

        private static bool IsReplySubject(string subject)
        {
            // Matches "re:" anywhere in the lowercased subject, not only at its start.
            return subject.IndexOf("re:") != -1;
        }

        private static bool IsArticleNewIncomplete(Article article, Filegroup filegroup)
        {
            // "Still arriving" means the file group is updating or the article is less than 1.5
            // days old in either direction.
            return !article.IsComplete()
                    && ((filegroup != null && filegroup.FlagUpdating)
                         || Math.Abs((DateTime.Now - article.Date).TotalDays) < 1.5);
        }

        /// <summary>
        /// An admin-deleted group gets the delete image. Otherwise the checks run in a fixed order:
        /// download finished, download active, deleting, updating, upload. The first that applies
        /// adds its single flag to the base icon.
        /// </summary>
        public static XImage GetThreadIcon(Filegroup thread,
                bool useRequestStatus, bool useCompleteStatus)
        {
            if (thread == null)
                return XImage.None;
            if (AdminDeleteFileStatus.Instance.IsFilegroupDeleted(thread))
            {
                return XImage.AdminDelete;
            }

            if (useRequestStatus && thread.MessageID != null)
            {
                DownloadProgress.ProgressEntry entry =
                        DownloadProgress.GetEntry(thread.MessageID);
                if (entry != null && entry.IsFinished)
                {
                    return _GetThreadIcon(thread) | XImage.FlagDownloaded;
                }
                if (entry != null && entry.IsActive)
                {
                    return _GetThreadIcon(thread) | XImage.FlagRequested;
                }
            }
            if (useCompleteStatus)
            {
                if (thread.FlagDeleting)
                {
                    return _GetThreadIcon(thread) | XImage.FlagIncomplete;
                }
                if (thread.FlagUpdating)
                {
                    return _GetThreadIcon(thread) | XImage.FlagWorking;
                }
            }
            if (Settings.FreezoneEnabled && thread.FlagUpload)
            {
                return _GetThreadIcon(thread) | XImage.FlagUpload;
            }
            return _GetThreadIcon(thread);
        }

        private static XImage _GetThreadIcon(Filegroup thread)
        {
            if (thread == null)
                return XImage.None;
            if (thread.ThreadType != 0)
            {
                // Bit 1024 marks PPV and the low ten bits (mask 1023) hold the kind. Example: 1026
                // has PPV with kind 2, so it returns PPVVideoSample.
                int threadIcon = thread.ThreadType;
                bool hasPPV = (threadIcon & 1024) != 0;
                threadIcon = threadIcon & 1023;
                switch (threadIcon)
                {
                    case 1:
                        return XImage.Image;
                    case 2:
                        return hasPPV ? XImage.PPVVideoSample : XImage.VideoSample;
                    case 3:
                        return XImage.Movie;
                    case 4:
                        return hasPPV ? XImage.PPVVideo : XImage.Video;
                    default:
                        // An unknown kind with PPV set returns PAR. Without PPV it falls through
                        // to the thumbnail and NZB rules.
                        if (hasPPV)
                            return XImage.PAR;
                        break;
                }
            }
            if (thread.FlagContainsThumbnails)
            {
                return XImage.Image;
            }
            return XImage.NZB;
        }

        public static XImage GetNewsgroupIcon(string groupName)
        {
            // GetNewsgroup returns null only for an empty name, so only that case gives None.
            Newsgroup group = GetNewsgroup(groupName);
            return group == null ? XImage.None : GetNewsgroupIcon(group);
        }

        public static XImage GetNewsgroupIcon(Newsgroup ng)
        {
            if (ng is CategoryNewsgroup)
            {
                return XImage.Newsgroup;
            }
            // A server-supplied type code takes priority over the name filters. The literal "IMG"
            // is handled like the erotic code.
            string ngType = ng.NewsgroupType;
            if (StringUtil.IsNotEmpty(ngType))
            {
                if (ngType == ServerCategory.MOVIE.Code)
                {
                    return IsEroticNewsgroup(ng.Name) ? XImage.MovieErotic : XImage.Movie;
                }
                if (ngType == ServerCategory.GAME.Code)
                {
                    return XImage.Game;
                }
                if (ngType == ServerCategory.APP.Code)
                {
                    return XImage.TypeApplication;
                }
                if (ngType == ServerCategory.BOOK.Code)
                {
                    return XImage.TypeBook;
                }
                if (ngType == ServerCategory.MUSIC.Code)
                {
                    return XImage.Audio;
                }
                if (ngType == ServerCategory.EROTIC.Code || ngType == "IMG")
                {
                    if (ng.CategoryIDs != null)
                    {
                        foreach (int id in ng.CategoryIDs)
                        {
                            if (id == PresetGroupCategory.BinaryEroticVideo.ID)
                            {
                                return XImage.MovieErotic;
                            }
                        }
                    }
                    return XImage.Image;
                }
            }
            // Name-based filters are tried in this order. The first match wins, and a group
            // matching none gets Folder.
            if (NewsgroupFilter.Text.Filter(ng, false))
            {
                return XImage.Text;
            }
            if (NewsgroupFilter.Movies.Filter(ng, false))
            {
                return XImage.Movie;
            }
            if (NewsgroupFilter.Pictures.Filter(ng, false))
            {
                return XImage.Image;
            }
            if (NewsgroupFilter.Music.Filter(ng, false))
            {
                return XImage.Audio;
            }
            if (NewsgroupFilter.Games.Filter(ng, false))
            {
                return XImage.Game;
            }
            if (NewsgroupFilter.Applications.Filter(ng, false))
            {
                return XImage.Compressed;
            }
            return XImage.Folder;
        }

        public static XImage GetFileIcon(string filename)
        {
            // Lowercased once, so both the incomplete-file test and the case-sensitive extension
            // checks see the same text.
            filename = filename.ToLower();
            if (TaskDownloadUtil.IsIncompleteFile(filename))
            {
                return _GetFileIcon(filename) | XImage.FlagIncomplete;
            }
            return _GetFileIcon(filename);
        }

        /// <summary>
        /// Order matters. Par files and archive files come first, and ExtensionDOC is tested before
        /// ExtensionNFO, so ".txt" gives TypeText.
        /// </summary>
        private static XImage _GetFileIcon(string filename)
        {
            if (VerifyUtil.IsVerifyFile(filename))
            {
                return XImage.PAR;
            }
            if (FileNameUtil.IsArchiveFile(filename))
            {
                return XImage.Compressed;
            }
            if (IsAnyExtension(filename, ExtensionOtherCompressed))
            {
                return XImage.Compressed;
            }
            if (IsAnyExtension(filename, ExtensionAudio))
            {
                return XImage.Audio;
            }
            if (IsAnyExtension(filename, ExtensionImage))
            {
                return XImage.Image;
            }
            if (IsAnyExtension(filename, ExtensionMovie))
            {
                return XImage.Movie;
            }
            if (IsAnyExtension(filename, ExtensionDOC))
            {
                return XImage.TypeText;
            }
            if (IsAnyExtension(filename, ExtensionNFO))
            {
                return XImage.Info;
            }
            if (IsAnyExtension(filename, ExtensionNZB))
            {
                return XImage.NZB;
            }
            return XImage.TypeUnknown;
        }

        public static XImage GetThreadRatingStars(Filegroup filegroup)
        {
            if (filegroup == null)
                return XImage.None;

            return GetThreadRatingStars(filegroup.NumComments, filegroup.AvgRating);
        }

        public static XImage GetUploadRatingStars(Upload upload)
        {
            if (upload == null)
                return XImage.None;

            return GetThreadRatingStars(upload.NumComments, upload.AvgRating);
        }

        /// <summary>
        /// Negative means unrated. Ratings 45–54 are treated like unrated: None with no comments,
        /// NoRating otherwise. Below 45 gives RatingX. From 55, star bands are nine wide: 55–63,
        /// 64–72, 73–81, 82–90, 91+. Example: 70 gives Rating2.
        /// </summary>
        public static XImage GetThreadRatingStars(int numComments, int avgRating)
        {
            if (avgRating < 0)
                return numComments <= 0 ? XImage.None : XImage.NoRating;

            if (avgRating < 45)
                return XImage.RatingX;
            
            if (avgRating < 55)
                return numComments <= 0 ? XImage.None : XImage.NoRating;

            //  avgRating >= 55
            if (avgRating < 64)
                return XImage.Rating1;
            if (avgRating < 73)
                return XImage.Rating2;
            if (avgRating < 82)
                return XImage.Rating3;
            if (avgRating < 91)
                return XImage.Rating4;
            return XImage.Rating5;
        }

        /// <summary>
        /// Same bands as GetThreadRatingStars, returning the small image variants.
        /// </summary>
        public static XImage GetThreadRatingStarsSmall(int numComments, int avgRating)
        {
            if (avgRating < 0)
                return numComments <= 0 ? XImage.None : XImage.NoRating_S;

            if (avgRating < 45)
                return XImage.RatingX_S;

            if (avgRating < 55)
                return numComments <= 0 ? XImage.None : XImage.NoRating_S;

            //  avgRating >= 55
            if (avgRating < 64)
                return XImage.Rating1_S;
            if (avgRating < 73)
                return XImage.Rating2_S;
            if (avgRating < 82)
                return XImage.Rating3_S;
            if (avgRating < 91)
                return XImage.Rating4_S;

            return XImage.Rating5_S;
        }

        /// <summary>
        /// Returns the star count for the same bands. Any rating below 55, including negatives and
        /// the RatingX range, gives 0.
        /// </summary>
        public static int GetThreadRatingInt(int avgRating)
        {
            if (avgRating < 55)
                return 0;
            //  avgRating >= 55
            if (avgRating < 64)
                return 1;
            if (avgRating < 73)
                return 2;
            if (avgRating < 82)
                return 3;
            if (avgRating < 91)
                return 4;
            return 5;
        }

        /// <summary>
        /// Negative gives None. Otherwise 0–24 is bad, 25–74 neutral and 75 or more good.
        /// </summary>
        public static XImage GetRatingIcon(int rating)
        {
            if (rating < 0)
                return XImage.None;

            if (rating < 25)
                return XImage.RatingBad;
            if (rating < 75)
                return XImage.RatingNeutral;

            return XImage.RatingGood;
        }

        public static XTextStyle GetThreadTitle(Filegroup thread)
        {
            if (thread == null)
                return null;
            
            XTextStyle title = new XTextStyle(thread.Title);

            // Titles of groups already marked seen in the status store show in dark blue. Groups
            // with no message ID keep the default colour.
            if (StringUtil.IsNotEmpty(thread.MessageID))
            {
                ArticleStatusStore.Status s =
                        ArticleStatusStore.Instance.Get(thread.MessageID, false);
                if (s != null && s.ThreadState == ViewState.Seen)
                {
                    title.Color = XColor.DarkBlue;
                }
            }
            return title;
        }

        public static XTextStyle FormatNewsgroup(string newsgroup)
        {
            XTextStyle ngStyle = new XTextStyle(newsgroup);
            // Display is shortened with the newsgroup-specific algorithm, not by general
            // truncation.
            ngStyle.Shorten = TextShortenAlgorithm.Newsgroup;
            return ngStyle;
        }
    }
}
