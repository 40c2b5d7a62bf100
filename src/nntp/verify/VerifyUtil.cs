/*
 * Classifies articles and file names as verification files, and builds a fingerprint of a
 * verification file's contents. IsVerifyArticle uses the download file name when known and
 * otherwise searches the lowercased subject. GetFileHash hashes the sorted names of the listed
 * large files. Two verification files naming the same large files therefore give the same string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NntpApp.nntp;
using NntpApp.util;
using NntpApp.nntp.verify;

namespace NntpApp.nntp.verify
{
    public class VerifyUtil
    {
        private VerifyUtil()
        {
        }

        public static bool IsVerifyArticle(Article article)
        {
            string file = article.DownloadFile;
            if (file == null)
            {
                // Subject checks are substring tests, so the extension may appear anywhere, for
                // example inside a quoted file name.
                string subject = article.Subject.ToLower();

                if (subject.IndexOf(".par2") != -1) return true;
                if (subject.IndexOf(".sfv") != -1) return true;
                if (subject.IndexOf(".csv") != -1) return true;
                if (subject.IndexOf(".md5") != -1) return true;

                if (IsParOrPar2Article(subject)) return true;

                return false;
            }
            return IsVerifyFile(file);
        }

        public static bool IsParOrPar2Article(string lowSubject)
        {
            // .par
            int pos = lowSubject.LastIndexOf(".par");
            // Only the last ".par" counts. It matches when followed by the end of the text or a
            // non-letter, so "a.par2" matches while "a.part1.rar" does not.
            if (pos != -1)
            {
                pos += ".par".Length;
                if (pos >= lowSubject.Length || !Char.IsLetter(lowSubject[pos]))
                    return true;
            }

            // .p01
            pos = lowSubject.LastIndexOf(".p");
            // Only the last ".p" counts, and two digits must follow it: "x.p07" matches while
            // "x.png" does not.
            if (pos != -1 && pos + 3 < lowSubject.Length && 
                Char.IsDigit(lowSubject, pos + 2) && Char.IsDigit(lowSubject, pos + 3))
                    return true;

            return false;
        }

        public static bool IsPar2Article(string lowSubject)
        {
            return lowSubject.Contains(".par2");
        }

        public static bool IsParOrPar2Article(Article article)
        {
            return article != null && IsParOrPar2Article(article.Subject.ToLower());
        }

        public static bool IsPar2Article(Article article)
        {
            return article != null && IsPar2Article(article.Subject.ToLower());
        }

        public static bool IsVerifyFile(string filename)
        {
            // Compared in lowercase, so ".PAR2" matches.
            string ext = FileNameUtil.GetExtension(filename).ToLower();
            if (ext == ".par2") return true;
            if (ext == ".par") return true;
            if (ext == ".csv") return true;
            if (ext == ".sfv") return true;
            if (ext == ".md5") return true;
            if (ext == ".m3u") return true;
            // Accepts ".p00" to ".p99", the same extensions VerifyManager sends to the PAR reader.
            if (ext.Length == 4 && ext.StartsWith(".p") && Char.IsDigit(ext[2]) && Char.IsDigit(ext[3])) return true;
            return false;
        }

        public static string GetFileHash(string verifyFile)
        {
            try
            {
                // ListFiles already turns reader errors into null, which hashes like an empty name
                // list.
                return GetFileHash(VerifyManager.ListFiles(verifyFile));
            }
            catch (Exception e)
            {
                AppLog.Log(e);
                // Falls back to the path itself as the hash string.
                return verifyFile;
            }
        }

        public static string GetFileHash(List<VerifyFileInfo> list)
        {
            List<string> names = new List<string>();
            if (list != null)
                foreach (VerifyFileInfo info in list)
                    if (info.Size > 10000 && info.Filename != null)
                        names.Add(info.Filename.ToLower());
            
            // Sorting makes the result independent of entry order: "b.rar" and "a.rar" give the
            // MD5 of "a.rar|b.rar|".
            names.Sort();
            StringBuilder sb = new StringBuilder();
            foreach (string name in names)
            {
                sb.Append(name);
                sb.Append("|");
            }
            return MD5Util.GetMD5String(sb.ToString());
        }
    }
}
