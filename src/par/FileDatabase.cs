/*
 * Caches MD5 hashes of files, shared through Instance. GetInfo finds or creates the entry for a
 * path, keyed by the lowercased path. It replaces the entry when the file's length or write time
 * has changed. The hash getters fill the entry's hash on first request and reuse it after that.
 */
using System;
using NntpApp.util;

namespace NntpApp.par
{
    /// <summary>
    /// Class caches properties of files
    /// </summary>
    public class FileDatabase
    {
        class Info
        {
            public MD5Hash hash16k;
            public MD5Hash hash;
            public long size;
            public DateTime lastModified;
        }

        private Map<string, Info> items = new Map<string, Info>();
        public static FileDatabase Instance = new FileDatabase();

        public FileDatabase()
        {
        }

        private Info GetInfo(string path)
        {
            string key = path.ToLower();
            // Length and write time are read before the lock is taken; FileInfo.Length throws if
            // the file does not exist.
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
            long size = fileInfo.Length;
            DateTime lastModified = fileInfo.LastWriteTime;

            lock (this)
            {
                Info info = items[key];
                if (info != null)
                {
                    if (info.size != size || info.lastModified != lastModified)
                    {
                        items.Remove(key);
                        info = null;
                    }
                }
                if (info == null)
                {
                    // Before each new entry is added, the whole map is emptied once it holds more
                    // than 25000 entries.
                    CheckCleanup();

                    info = new Info();
                    info.size = size;
                    info.lastModified = lastModified;
                    items[key] = info;
                }

                return info;
            }
        }

        public MD5Hash GetMD5Hash(string path, ProgressStatus progress)
        {
            Info info = GetInfo(path);
            if (info.hash == null)
            {
                // Sets the progress title from the "status_testing_file" resource, with {0}
                // replaced by the bare file name, and clears it after hashing.
                if (progress != null)
                    progress.Title = Resources.Instance.GetString("status_testing_file").Replace("{0}", FileNameUtil.GetFilenameWithoutFolder(path));
                // The hash is computed outside the lock and stored on the cached entry.
                info.hash = MD5Util.GetHashForFile(path, progress);
                if (progress != null)
                    progress.Title = String.Empty;
            }
            return info.hash;
        }
        
        public MD5Hash GetMD5Hash16k(string path)
        {
            Info info = GetInfo(path);
            if (info.hash16k == null)
                info.hash16k = MD5Util.GetHash16kForFile(path);
            return info.hash16k;
        }
        
        private void CheckCleanup()
        {
            lock (this)
            {
                if (items.Count > 25000)
                    items.Clear();
            }
        }
    }
}
