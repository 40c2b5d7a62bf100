/*
 * Converts between the app's Article model and NZB file entries, and turns a whole NZB into a
 * Filegroup that is then shown. ConvertToFilegroup converts each file entry with Convert and takes
 * the newsgroup and title from the first entries. A title derived from the NZB file name overrides
 * the subject, and GetTitleFromFilename and IsNewzbinFilename do that name cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.newzbin
{
    public static class NewzbinUtil
    {
        private static XResource resources = new XResource("NZB File");

        /// <summary>
        /// The subject gets a counter for part 1, zero-padded to the width of the part count: 12
        /// parts give " (01/12)" and 150 give " (001/150)". Parts for which GetPart returns null
        /// are skipped, so segment numbers keep their gaps.
        /// </summary>
        public static NewzbinFile.NFile Convert(Article article, string newsgroup)
        {
            NewzbinFile.NFile nfile = new NewzbinFile.NFile();
            nfile.Date = article.Date;
            nfile.Groups = new List<string>();
            nfile.Groups.Add(newsgroup);
            nfile.Poster = article.Author;
            nfile.Size = article.Size;
            nfile.Subject = article.Subject;

            int countParts = article.CountParts();
            String sCountParts = countParts.ToString();
            String sCurrentPart = "1";
            while (sCurrentPart.Length < sCountParts.Length) sCurrentPart = "0" + sCurrentPart;
            nfile.Subject = nfile.Subject + " (" + sCurrentPart + "/" + sCountParts + ")";

            nfile.Segments = new List<NewzbinFile.Segment>();
            for (int n = 1; n <= article.CountParts(); n++)
            {
                Article part = article.GetPart(n);
                if (part == null) continue;

                NewzbinFile.Segment seg = new NewzbinFile.Segment();
                seg.Bytes = part.Size;
                seg.MessageID = part.MessageID;
                seg.Number = n;
                nfile.Segments.Add(seg);
            }

            return nfile;
        }

        public static Article Convert(NewzbinFile.NFile file)
        {
            ArticleMultipart article = new ArticleMultipart();
            article.Size = 0;
            article.Subject = CleanupArticleSubject.Filter(file.Subject);
            article.TotalParts = file.Segments.Count;
            article.Author = file.Poster;
            article.Date = file.Date;
            // Only the first listed group is kept; with no groups the newsgroup is null.
            article.Newsgroup = file.Groups.Count < 1 ? null : file.Groups[0];

            foreach (NewzbinFile.Segment s in file.Segments)
            {
                Article part = new Article();
                part.Size = s.Bytes;
                part.Author = article.Author;
                part.Date = file.Date;
                part.Subject = file.Subject + " " + s.Number;
                // Segment IDs are held without angle brackets, so they are added here for the
                // Article.
                part.MessageID = "<" + s.MessageID + ">";
                article.Add(part, s.Number);
            }

            return article;
        }

        /// <summary>
        /// Returns null when the NZB has no files. groupName is the first group of the first file
        /// that lists any.
        /// </summary>
        public static Filegroup ConvertToFilegroup(NewzbinFile nzb, string filename, out string groupName)
        {
            List<Article> articles = new List<Article>();
            groupName = null;
            foreach (NewzbinFile.NFile f in nzb.Files)
            {
				if (f.Groups.Count > 0 && groupName == null) groupName = f.Groups[0];
                Article a = Convert(f);
                articles.Add(a);
            }

            if (articles.Count > 0)
            {
                Article first = articles[0];
                Filegroup group = new Filegroup();
                group.MessageID = first.MessageID;
                group.Title = first.Subject;

                // A usable title from the file name (see GetTitleFromFilename) replaces the first
                // article's subject; a null result keeps the subject.
                filename = GetTitleFromFilename(FileNameUtil.GetFilenameWithoutExtension(filename));
                if (filename != null) group.Title = filename;

                group.User = first.Author;
                group.CountFiles = articles.Count;
                group.Size = GetSizeOfArticles(articles);
                group.Articles = articles;
                group.Newsgroup = groupName;

                return group;
            }

            return null;
        }

		/// <summary>
		/// ConvertToFilegroup returns null for an NZB with no files, and nothing is shown
		/// then.
		/// </summary>
		public static void ImportNewzbinFiles(NewzbinFile file, string filename)
		{
			String groupName;
			Filegroup group = NewzbinUtil.ConvertToFilegroup(file, filename, out groupName);
			if (group == null) return;
			// groupName is null here when no file lists a group.
			AppCommands.Instance.ShowFilegroupFiles(groupName, group, group.Title, FilegroupView.Files);
		}
        private delegate void ShowArticlesDlg(String groupName, Filegroup thread, String title);

        private static long GetSizeOfArticles(List<Article> articles)
        {
            long size = 0;
            if (articles != null)
            {
                foreach (Article a in articles) size += a.Size;
            }
            return size;
        }

        /// <summary>
        /// For example "msgid_12345_My_Show" becomes "My Show": the ID prefix is cut and
        /// underscores turn into spaces. Empty results, results of 3 characters or fewer, "file"
        /// and "open" give null. The length check runs before trimming.
        /// </summary>
        public static string GetTitleFromFilename(String filename)
        {
            filename = FileNameUtil.GetFilenameWithoutFolder(filename);
            int num = IsNewzbinFilename(filename);
            if (num != -1) filename = filename.Substring(num);

            filename = filename.Replace("_", " ");
            filename = filename.Replace("%20", " ");

            if (filename == "file") filename = null;
            if (StringUtil.IsEmpty(filename) || filename.Length <= 3) filename = null;
            if (filename != null) filename = filename.Trim();

            if (filename == "open") filename = null;
            return filename;
        }

        /// <summary>
        /// Returns the index just after the underscore that ends "msgid_" plus at least one digit,
        /// or -1. For "msgid_12345_My_Show" the digits run from index 6 to 10, and the underscore
        /// at 11 gives 12. The loop stops before the last character, so a name ending in that
        /// underscore returns -1.
        /// </summary>
        private static int IsNewzbinFilename(string filename)
        {
            if (!filename.StartsWith("msgid_")) return -1;
            int startDigit = "msgid_".Length;
            for (int n = startDigit; n < filename.Length - 1; n++)
            {
                char ch = filename[n];
                if (ch == '_' && n > startDigit) return n + 1;
                if (!char.IsDigit(ch)) break;
            }
            return -1;
        }
    }
}
