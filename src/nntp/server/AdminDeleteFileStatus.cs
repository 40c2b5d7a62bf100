/*
 * Keeps an in-memory record of files, filegroups and uploaders that an admin has marked deleted,
 * so other code can ask whether to hide them. Marks for files and filegroups carry a timestamp and
 * count only for five hours, while uploader marks last for the life of the process. Every query
 * returns false unless Program.IsAdmin is set, and each collection is locked on itself when read
 * or written.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server {

public class AdminDeleteFileStatus {

     private Dictionary<long,DeleteEntry> deletedFiles = new Dictionary<long,DeleteEntry>();
     private Dictionary<long,DeleteEntry> deletedFilegroups = new Dictionary<long,DeleteEntry>();
     private Set<string> deletedUploaders = new Set<string>();
 
     public static readonly AdminDeleteFileStatus Instance = new AdminDeleteFileStatus();

     /// <summary>
     /// Window in which a file or filegroup mark counts; old entries are never removed, only
     /// ignored by IsDeleted once they are older than this.
     /// </summary>
     private TimeSpan DeleteTimeout = TimeSpan.FromHours(5);
 
     public AdminDeleteFileStatus() {
     }
 
     public bool IsFileDeleted(Article article) {
          if (!Program.IsAdmin)
                return false;
          if (!(article is ServerArticle))
                return false;
          // A marked author hides the article even when its own file ID was never marked; articles
          // that are not ServerArticle are never reported deleted.
          return IsDeletedUploader(article.Author) || IsDeleted(deletedFiles, ((ServerArticle)article).FileID);
     }

     public bool IsFilegroupDeleted(Filegroup filegroup) {
          if (!Program.IsAdmin)
                return false;
          if (filegroup == null)
                return false;
          // IDs of zero or below are never stored by SetFilegroupDeleted, so they are rejected
          // here without a lookup.
          if (filegroup.FilegroupID <= 0)
                return false;
          return IsDeleted(deletedFilegroups, filegroup.FilegroupID);
     }

     public void SetFileDeleted(Article article) {
          if (article is ServerArticle)
                SetFileDeleted(((ServerArticle)article).FileID);
     }

     public void SetFileDeleted(long fileID) {
          lock (deletedFiles)
                deletedFiles[fileID] = new DeleteEntry();
     }

     public void SetFilegroupDeleted(Filegroup filegroup) {
          if ((filegroup != null) && (filegroup.FilegroupID > 0))
                lock (deletedFilegroups)
                      deletedFilegroups[filegroup.FilegroupID] = new DeleteEntry();
     }

     public void SetUploaderDeleted(string uploader) {
          lock (deletedUploaders)
                deletedUploaders.Add(uploader);
     }

     private bool IsDeleted(Dictionary<long,DeleteEntry> idToEntry, long ID) {
          lock (idToEntry) {
                DeleteEntry entry;
                if (!idToEntry.TryGetValue(ID, out entry))
                      return false;
                // The comparison is strict: a mark made 4h59m ago still counts, one made exactly
                // 5h ago does not.
                return (DateTime.Now-entry.DeleteTime) < DeleteTimeout;
         }
     }

     private bool IsDeletedUploader(string author) {
          lock (deletedUploaders)
                return deletedUploaders.Contains(author);
     }

     private class DeleteEntry {
          /// <summary>
          /// Stamped when the entry is created, so creation time is the deletion time.
          /// </summary>
          public DateTime DeleteTime = DateTime.Now;
     }
}

}
