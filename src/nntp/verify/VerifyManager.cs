/*
 * Picks a reader by file extension, lists the expected files, and checks files on disk against
 * them. ListFiles passes the path to _ListFiles, which returns null when no reader matches or a
 * reader throws. It then keeps one entry per filename. Verify checks existence, then size, then
 * MD5 or CRC. MD5 values come from the shared FileDatabase cache. CRC values come from a static
 * cache here, locked on each access and ignored once the file's length or write time changes.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;
using System.IO;
using NntpApp.par;
using NntpApp.nntp.verify;

namespace NntpApp.nntp.verify
{
    public class VerifyManager
    {
        /// <summary>
        /// A cached value, together with the file length and write time it was computed for.
        /// </summary>
        class CacheEntry
        {
            public long fileSize;
            public DateTime fileModified;
            public object value;
        }

        /// <summary>
        /// Keys have the form path + "/" + type, for example "a.rar/crc".
        /// </summary>
        static Map<string, CacheEntry> cache = new Map<string, CacheEntry>();


        public static List<VerifyFileInfo> ListFiles(string verifyFile)
        {
            List<VerifyFileInfo> list = _ListFiles(verifyFile);
            if (list == null) return null;
            return RemoveDuplicates(list);
        }

        /// <summary>
        /// Set.Add gates each entry, so only the first entry for each filename is kept, in the
        /// original order.
        /// </summary>
        private static List<VerifyFileInfo> RemoveDuplicates(List<VerifyFileInfo> fileInfos)
        {
            List<VerifyFileInfo> list = new List<VerifyFileInfo>();
            Set<string> set = new Set<string>();
            foreach (VerifyFileInfo vinf in fileInfos)
                if (set.Add(vinf.Filename))
                    list.Add(vinf);
            return list;
        }

        private static List<VerifyFileInfo> _ListFiles(string verifyFile)
        {
            try
            {
                if (FileNameUtil.IsExtension(verifyFile, ".par"))
                    return new VerifierPar().GetFileInfos(verifyFile);

                if (FileNameUtil.IsExtension(verifyFile, ".par2"))
                    return new VerifierPar2().GetFileInfos(verifyFile);

                if (FileNameUtil.IsExtension(verifyFile, ".sfv"))
                    return new VerifierSfv().GetFileInfos(verifyFile);

                if (FileNameUtil.IsExtension(verifyFile, ".csv"))
                    return new VerifierCsv().GetFileInfos(verifyFile);

                if (FileNameUtil.IsExtension(verifyFile, ".md5"))
                    return new VerifierMd5().GetFileInfos(verifyFile);

                if (FileNameUtil.IsExtension(verifyFile, ".m3u"))
                    return new VerifierM3U().GetFileInfos(verifyFile);

                // Four-character extensions such as ".p01" or ".P99" go to the same reader as
                // ".par".
                string ext = FileNameUtil.GetExtension(verifyFile);
                if (ext.ToLower().StartsWith(".p") && ext.Length == 4 
                    && Char.IsDigit(ext[2]) && Char.IsDigit(ext[3]))
                    return new VerifierPar().GetFileInfos(verifyFile);
            }
            catch (Exception e)
            {
                // Exceptions from any reader, such as a bad header, are reported here and turn
                // into a null result.
                AppEvents.Error(e);
            }
            // Also the result for extensions with no reader.
            return null;
        }

        /// <summary>
        /// A wrong size returns Damaged before any hashing. A file with neither MD5 nor CRC only
        /// reaches Found.
        /// </summary>
        public static VerifyStatus Verify(VerifyFileInfo fileInfo, string testFile)
        {
            if (!FileUtil.ExistsFile(testFile))
                return VerifyStatus.NotFound;

            // check file size
            if (fileInfo.IsSize && new FileInfo(testFile).Length != fileInfo.Size)
                return VerifyStatus.Damaged;

            // check md5
            if (fileInfo.IsMD5)
            {
                // When an MD5 is present it decides the result, and the CRC is not checked.
                byte[] crcFile = GetFileMD5(testFile);
                for (int i = 0; i < crcFile.Length; i++)
                    if (fileInfo.MD5[i] != crcFile[i])
                        return VerifyStatus.Damaged;
                return VerifyStatus.Correct;
            }

            // check crc
            if (fileInfo.IsCRC)
            {
                // Used only without an MD5; the value comes from the cache while it is still
                // valid.
                int crcFile = GetFileCRC(testFile);
                if (fileInfo.CRC != crcFile)
                    return VerifyStatus.Damaged;
                return VerifyStatus.Correct;
            }

            // found
            return VerifyStatus.Found;
        }

        private static byte[] GetFileMD5(string file)
        {
            // FileDatabase keys the hash by lowercased path and discards it when size or write
            // time change; no progress is reported here.
            return FileDatabase.Instance.GetMD5Hash(file, null).Data;
        }

        private static int GetFileCRC(string file)
        {
            // The cached value is a boxed int, stored by SetCached.
            object cached = GetCached(file, "crc");
            if (cached != null) return (int)cached;
            int crc = CRC32.GetFileCRC(file);
            SetCached(file, "crc", crc);
            return crc;
        }


        private static object GetCached(string file, string type)
        {
            string key = file + "/" + type;
            lock (cache)
            {
                CacheEntry entry = cache[key];
                if (entry == null) return null;
                FileInfo fileInfo = new FileInfo(file);
                // A stale entry is not removed, only ignored; the next SetCached replaces it.
                if (entry.fileSize != fileInfo.Length || entry.fileModified != fileInfo.LastWriteTime)
                    return null;
                return entry.value;
            }
        }

        private static void SetCached(string file, string type, object value)
        {
            string key = file + "/" + type;
            lock (cache)
            {
                CacheEntry entry = new CacheEntry();
                FileInfo fileInfo = new FileInfo(file);
                // Write time and length are read when the value is stored, after the CRC was
                // computed.
                entry.fileModified = fileInfo.LastWriteTime;
                entry.fileSize = fileInfo.Length;
                entry.value = value;
                cache.Remove(key);
                cache[key] = entry;
            }
        }
    }
}
