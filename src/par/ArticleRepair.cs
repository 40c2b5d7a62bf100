/*
 * Reports the repair state of a set of articles without repairing anything. Every scan entry point
 * runs QuickScan, which builds one file description per article and raises StatusChanged once with
 * the results. Repair always answers that no repair is needed, Stop does nothing, and no files are
 * reported as in use.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.util;

namespace NntpApp.par
{
	public class ArticleRepair : ParRepair
	{
        public delegate void StatusChangedDlg(RepairStatus status, long neededRepairBytes, List<FileDescription> fileDescriptions, long foundRecoveryBytes);
        public event StatusChangedDlg StatusChanged;

        List<Article> articles = new List<Article>();

        public ArticleRepair(List<Article> articles)
        {
            // The list is copied so that later changes to the caller's list do not affect scans;
            // null becomes an empty list.
            this.articles = articles == null ? new List<Article>() : new List<Article>(articles);
        }

        public override void InitialScan()
        {
            QuickScan();
        }

        public override void ScanNewFiles(List<string> files, bool alwaysCheckPar)
        {
            QuickScan();
        }

        public override void ScanFolder()
        {
            QuickScan();            
        }

        public override RepairStatus Repair()
        {
            return RepairStatus.NoRepairNeeded;
        }

        public override void Stop()
        {            
        }

        public override List<string> GetUsedFiles()
        {
            return new List<string>();
        }

        public override void QuickScan()
        {
            List<FileDescription> results = new List<FileDescription>();

            long neededRecoveryBytes = 0;

            foreach (Article art in articles)
            {
                try
                {
                    string path = art.DownloadFile;
                    if (path != null && FileUtil.ExistsFile(path))
                    {
                        string filename = FileNameUtil.GetFilenameWithoutFolder(path);

                        bool completed = true;
                        // Files with the incomplete-download marker are reported as incomplete,
                        // and their name comes from RemoveIncompleteExtension.
                        if (task.TaskDownloadUtil.IsIncompleteFile(path))
                        {
                            completed = false;
                            filename = task.TaskDownloadUtil.RemoveIncompleteExtension(path);
                        }

                        FileDescription fd = new FileDescription();
                        fd.FileName = filename;
                        fd.FileNameOriginal = filename;
                        fd.FilePath = path;
                        fd.Status = completed ? FileStatus.CompletedFile : FileStatus.IncompleteFile;
                        fd.FileLength = art.Size;
                        fd.FoundFiles.Add(path);
                        results.Add(fd);

                        // Only incomplete archive files add to the needed bytes; other incomplete
                        // files are listed but not counted.
                        if (!completed && FileNameUtil.IsArchiveFile(path)) neededRecoveryBytes += art.Size;
                    }
                    else
                    {
                        // Articles with no file on disk are listed as Found under a name taken
                        // from the subject, or the subject itself, and their full size counts as
                        // needed.
                        string filename = NntpUtil.GetFilenameFromSubject(art.Subject);
                        if(StringUtil.IsEmpty(filename)) filename = art.Subject;

                        FileDescription fd = new FileDescription();
                        fd.FileName = filename;
                        fd.FileNameOriginal = filename;
                        fd.Status = FileStatus.Found;
                        fd.FileLength = art.Size;
                        results.Add(fd);

                        neededRecoveryBytes += art.Size;
                    }
                }
                catch (Exception x)
                {
                    // A failing article is logged and left out of the results, and the scan goes
                    // on.
                    AppLog.Log(x);
                }
            }

            if (StatusChanged != null)
            {
                // Repair is possible only when nothing is needed. For example, two complete files
                // give 0 and RepairPossible, while one missing 500-byte article gives 500 and
                // RepairNotPossible.
                StatusChanged(
                    neededRecoveryBytes <= 0 ? RepairStatus.RepairPossible : RepairStatus.RepairNotPossible, 
                    neededRecoveryBytes, results, 0);
            }            
        }
	}
}
