/*
 * Keeps an on-disk cache of newsgroup data: one folder per group under a cache folder beside the
 * configuration, holding a summary file and one file per thread named by a hash of the thread ID.
 * One shared instance serves all callers. Group summaries can be held in memory so later loads
 * return the same object until RemoveGroupSummary drops it. A thread's articles live either inline
 * on the Filegroup or in a separate thread file once they grow large, and GetThreadArticles and
 * SetThreadArticles decide which.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
    public class SpoolFile
    {
        /// <summary>
        /// Created when the class is first used; the constructor creates the cache folder before
        /// any path is handed out.
        /// </summary>
        public static readonly SpoolFile Instance = new SpoolFile(Path.Combine(Program.CfgPath, "cache"));

        private string folder;
        /// <summary>
        /// Summaries held in memory by group name, filled only when LoadGroupSummary is called with
        /// keepOpen; LoadGroupSummary treats a null lookup as a miss.
        /// </summary>
        private Map<string, GroupSummary> currentGroupSummary = new Map<string, GroupSummary>();
        
        private SpoolFile(string folder)
        {
            this.folder = folder;
            CreateFolder();
        }

        private void CreateFolder()
        {
            FileUtil.CreateFolder(folder);
        }

        public string GetSummaryFile(string groupName)
        {
            return Path.Combine(GetGroupFolder(groupName), "index.dat");
        }

        public string GetThreadFile(string groupname, string threadID)
        {
            // Hashing turns any thread ID into a fixed 32-character lowercase hex file name,
            // whatever characters the ID contains.
            return Path.Combine(GetGroupFolder(groupname), CalcHash(threadID) + ".dat");
        }

        public string GetGroupFolder(string groupname)
        {
            return Path.Combine(folder, groupname);
        }

        /// <summary>
        /// MD5 over the ASCII bytes of the ID, written as two lowercase hex digits per byte, so 16
        /// bytes give 32 characters.
        /// </summary>
        private static string CalcHash(string threadID)
        {
            MD5 md5 = MD5.Create();
            byte[] data = Encoding.ASCII.GetBytes(threadID);
            byte[] hash = md5.ComputeHash(data);

            StringBuilder sb = new StringBuilder();
            foreach (byte x in hash)
                sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the held summary if there is one, otherwise reads the summary file. A missing
        /// file still yields a summary with SizeOf 0 and the requested group name.
        /// </summary>
        public GroupSummary LoadGroupSummary(string groupName, bool keepOpen)
        {
            // The lock makes the cache check and the insert one step.
            lock (this)
            {
                GroupSummary summary = currentGroupSummary[groupName];
                if (summary != null)
                    return summary;

                summary = new GroupSummary();
                string file = GetSummaryFile(groupName);
                SerializeUtil.Load(summary, file, false);
                summary.SizeOf = (int)(File.Exists(file) ? new FileInfo(file).Length : 0);
                // A file with no stored name leaves GroupName null, so the requested name is
                // filled in; SaveGroupSummary uses GroupName to pick the file.
                if (summary.GroupName == null)
                    summary.GroupName = groupName;

                // Without keepOpen nothing is cached, so each call returns a new instance.
                if (keepOpen)
                    currentGroupSummary[groupName] = summary;

                return summary;
            }
        }

        public void RemoveGroupSummary(string groupName)
        {
            lock (this)
            {
                if (groupName != null)
                    currentGroupSummary.Remove(groupName);
            }
        }

        /// <summary>
        /// Writes to the file chosen by summary.GroupName; any summary held in memory is left as it
        /// is.
        /// </summary>
        public void SaveGroupSummary(GroupSummary summary)
        {
            CreateFolder();
            string file = GetSummaryFile(summary.GroupName);
            SerializeUtil.Save(summary, file, true);
        }

        /// <summary>
        /// Inline articles are returned directly. A thread with a positive FilegroupID and no
        /// inline articles gets an empty list. Only otherwise is the thread file read. Articles
        /// with an empty newsgroup get groupName.
        /// </summary>
        public List<Article> GetThreadArticles(string groupName, Filegroup thread)
        {
            if (thread.Articles != null && thread.Articles.Count > 0)
                return InitArticlesNewsgroup(thread.Articles, groupName);
                
            if (thread.FilegroupID > 0)
                return new List<Article>();

            ThreadDetail info = GetThreadDetail(groupName, thread.MessageID);
            return InitArticlesNewsgroup(info.Articles, groupName);
        }

        /// <summary>
        /// Fills the newsgroup only where it is empty, changes the articles in place and returns
        /// the same list, which may be null.
        /// </summary>
        private static List<Article> InitArticlesNewsgroup(List<Article> articles, string newsgroup)
        {
            if (articles != null && StringUtil.IsNotEmpty(newsgroup))
            {
                foreach (Article art in articles)
                {
                    if (StringUtil.IsEmpty(art.Newsgroup))
                        art.Newsgroup = newsgroup;
                }
            }
            return articles;
        }

        /// <summary>
        /// An empty list clears the inline list and deletes the thread file. A list with more than
        /// 30 parts in total goes to a thread file and clears the inline list. A smaller list is
        /// kept inline.
        /// </summary>
        public void SetThreadArticles(string groupname, Filegroup thread, List<Article> articles)
        {
            if (articles.Count == 0)
            {
                thread.Articles = null;
                RemoveThread(groupname, thread.MessageID);
                return;
            }

            if (!SaveSeperateFile(articles))
            {
                // A thread without inline articles may have a thread file from an earlier save; it
                // is deleted so no stale copy stays on disk, and a failed delete is ignored.
                if (thread.Articles == null || thread.Articles.Count == 0)
                {
                    string threadFile = GetThreadFile(groupname, thread.MessageID);
                    if (File.Exists(threadFile))
                    {
                        try
                        {
                            File.Delete(threadFile);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                thread.Articles = articles;
            }
            else
            {
                ThreadDetail info = new ThreadDetail();
                info.Articles = articles;
                info.GroupName = groupname;
                info.ThreadID = thread.MessageID;
                SaveThreadDetail(info);

                thread.Articles = null;
            }
        }

        /// <summary>
        /// Sums parts and stops once the total passes 30. Four articles of 10 parts give 10, 20,
        /// 30, then 40, so the fourth returns true; a total of exactly 30 stays inline.
        /// </summary>
        private bool SaveSeperateFile(List<Article> articles)
        {
            int parts = 0;
            foreach (Article art in articles)
            {
                parts += art.CountParts();
                if (parts > 30)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Never returns null. A missing file gives an empty ThreadDetail with SizeOf 0, and the
        /// group name and thread ID are always set from the arguments, overriding what the file
        /// held.
        /// </summary>
        public ThreadDetail GetThreadDetail(string groupName, string threadID)
        {
            ThreadDetail info = new ThreadDetail();
            
            string file = GetThreadFile(groupName, threadID);
            SerializeUtil.Load(info, file, false);
            info.SizeOf = !File.Exists(file) ? 0 : new FileInfo(file).Length;
            info.GroupName = groupName;
            info.ThreadID = threadID;
            return info;
        }

        /// <summary>
        /// Creates both the root folder and the group folder before writing, so a thread file can
        /// be saved for a group with no folder yet.
        /// </summary>
        public void SaveThreadDetail(ThreadDetail thread)
        {
            CreateFolder();
            string groupFolder = GetGroupFolder(thread.GroupName);
            FileUtil.CreateFolder(groupFolder);
            string file = GetThreadFile(thread.GroupName, thread.ThreadID);
            SerializeUtil.Save(thread, file, false);
        }

        public void RemoveThread(string groupName, string threadID)
        {
            string file = GetThreadFile(groupName, threadID);
            FileUtil.Delete(file);
        }
    }
}
