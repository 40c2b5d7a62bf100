/*
 * Describes one file of a PAR set and records where its data has been found. The file owns
 * NumSlices slice numbers starting at SliceStartNumber. FoundFiles lists files holding its data,
 * and FoundSlices maps each slice number to the places a copy was seen. AddFoundFile,
 * AddFoundSlice, RemoveFile and RenameFile compare file names case-insensitively.
 */
using System;
using NntpApp.util;
using System.Collections.Generic;

namespace NntpApp.par
{
    public class FileDescription
    {
        /// <summary>
        /// One found copy of a slice: the file holding it and the offset within that file.
        /// </summary>
        public class Slice
        {
            public int SliceNum;
            public string File;
            public long FileOffset;
            public long FileLength;
        };

        public class SortFilename : DelegateComparer<FileDescription>
        {
            public override IComparable Get(FileDescription desc)
            {
                return desc.FileName;
            }
        }

        /// <summary>
        /// Keys on FileLength, with FileName returned from Get2.
        /// </summary>
        public class SortFilesize : DelegateComparer<FileDescription>
        {
            public override IComparable Get(FileDescription desc)
            {
                return desc.FileLength;
            }

            public override IComparable Get2(FileDescription desc)
            {
                return desc.FileName;
            }
        }

        /// <summary>
        /// Keys on the numeric Status value, with FileName returned from Get2.
        /// </summary>
        public class SortStatus : DelegateComparer<FileDescription>
        {
            public override IComparable Get(FileDescription desc)
            {
                return (int) desc.Status;
            }

            public override IComparable Get2(FileDescription desc)
            {
                return desc.FileName;
            }
        }


        public MD5Hash FileID;
        public string FileName;
        public string FileNameOriginal;
        public MD5Hash FileHash;
        public MD5Hash FileHash16K;
        public long FileLength;

        // maybe not set (data from CRC-extended par2 file)
        public string FilePath;

        public bool IsRecoverable;
        public int SliceStartNumber;
        public int NumSlices;
        public int NumFoundSlices;

        public FileStatus Status;

        // all found files
        public List<string> FoundFiles = new List<string>();

        // Map<SliceNum, List<Slice>>
        public Map<int, List<Slice>> FoundSlices = new Map<int, List<Slice>>();

        public bool ContainsSliceNum(int sliceNum)
        {
            // Half-open range: a start of 10 with 5 slices accepts 10 to 14.
            return sliceNum >= SliceStartNumber && sliceNum < SliceStartNumber + NumSlices;
        }

        #region FoundFiles, FoundSlices

        public void AddFoundFile(string file)
        {
            foreach (string s in FoundFiles)
                if (String.Compare(s, file, true) == 0)
                    return;
            
            FoundFiles.Add(file);
        }

        public void AddFoundSlice(int sliceNum, string file, long offset, long fileLength)
        {
            List<Slice> list = FoundSlices[sliceNum];
            // Creates the list on first use for a slice number.
            if (list == null) FoundSlices[sliceNum] = list = new List<Slice>();
            // A copy counts as a duplicate only when both offset and file match; the same file at
            // another offset is kept.
            foreach (Slice slice in list)
                if (slice.FileOffset == offset && String.Compare(slice.File, file, true) == 0)
                    return;

            Slice slc = new Slice();
            slc.File = file;
            slc.FileOffset = offset;
            slc.SliceNum = sliceNum;
            slc.FileLength = fileLength;
            list.Add(slc);
        }

        public bool RemoveFile(string file)
        {
            bool found = false;
            
            foreach (string s in FoundFiles)
                if (String.Compare(s, file, true) == 0)
                {
                    // Breaks right after removing, since changing FoundFiles inside the foreach
                    // would make it throw; only the first match is removed.
                    FoundFiles.Remove(s);
                    found = true; break;
                }

            if (FoundSlices.Count > 0)
            {
                // Loops over copies of the keys and of each list so entries can be removed while
                // looping.
                foreach (int sliceNum in new List<int>(FoundSlices.Keys))
                {
                    List<Slice> list = FoundSlices[sliceNum];
                    foreach (Slice slice in new List<Slice>(list))
                        if (String.Compare(slice.File, file, true) == 0)
                        {
                            list.Remove(slice);
                            found = true;
                        }

                    // Empty lists are dropped, so every key left in FoundSlices has at least one
                    // copy.
                    if (list.Count == 0)
                        FoundSlices.Remove(sliceNum);
                }
            }

            // True if the file was in either collection.
            return found;
        }

        public void RenameFile(string srcFile, string dstFile)
        {
            foreach (string s in FoundFiles)
                if (String.Compare(s, srcFile, true) == 0)
                {
                    // Replaces the first match in place, keeping its position; the break stops the
                    // foreach from enumerating a changed list.
                    FoundFiles[FoundFiles.IndexOf(s)] = dstFile;
                    break;
                }

            foreach (int sliceNum in FoundSlices.Keys)
            {
                List<Slice> list = FoundSlices[sliceNum];
                // Only Slice.File changes here: every copy from srcFile now names dstFile, with
                // its offset unchanged.
                foreach (Slice slice in new List<Slice>(list))
                    if (String.Compare(slice.File, srcFile, true) == 0)
                        slice.File = dstFile;
            }
            
        }

        #endregion
    }
}
