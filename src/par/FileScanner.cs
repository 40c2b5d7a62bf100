/*
 * Finds blocks of sliceSize bytes anywhere in a file whose CRC32 and MD5 match a known slice, and
 * returns their slice numbers and offsets. Search opens the file and runs ScanForSlices. That
 * method alternates between ReadFullSlice, which reads one whole block from the current position,
 * and ScanSliding, which moves the block forward one byte at a time with a rolling CRC. Each CRC
 * found in CRCHashSet is confirmed by CheckFoundSlice, which rereads the block for its MD5. It
 * then leaves the stream just after a match, or where it was before. The search state lives in
 * fields that each Search call resets.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.par
{
    public class FileScanner
    {
        /// <summary>
        /// Sliding search runs only for slice sizes from 1000 to 6000000 bytes; other sizes make
        /// Search return an empty list.
        /// </summary>
        private const long MinSliceSize = 1000;
        private const long MaxSliceSize = 6000000;

        public class Result
        {
            public int SliceNum;
            public long FileOffset;
        }

        #region Initial data (set in the constructor)

        private bool isInitialized;
        private bool useSlidingWindow;
        private uint[] crc32;
        private MD5Hash[] md5Hash;
        private int[] sliceNums;
        private int sliceSize;

        #endregion

        #region Initialized in Init()

        private Stream stream;

        private uint[] windowTable; /* new uint[256]; */
        /// <summary>
        /// Converts between the final CRC kept in crc and the form SlideChar works on.
        /// </summary>
        private uint windowMask;

        // CRC of last 'n' readed bytes
        private uint crc;

        // file read buffer
        private byte[] buffer;

        // ring-buffer of last 'n' readed bytes (in CRC)
        private byte[] history;
        /// <summary>
        /// Index of the oldest byte in history, the one that leaves the window next. It returns to
        /// the same index after each full-slice read.
        /// </summary>
        private int history_head;

        // position for the next slice
        private long position;

        // set to speed up crc search
        private CRCHashSet crcHashset;
        
        // buffer to find md5 hash
        private byte[] bufferMD5;
        
        #endregion

        #region Initial Part

        /// <summary>
        /// crc32, md5Hash and sliceNums are parallel arrays: index i describes one slice.
        /// </summary>
        public FileScanner(uint[] crc32, MD5Hash[] md5Hash, int[] sliceNums, int sliceSize)
        {
            this.crc32 = crc32;
            this.md5Hash = md5Hash;
            this.sliceSize = sliceSize;
            this.sliceNums = sliceNums;

            buffer = new byte[32768];

            useSlidingWindow = (sliceSize >= MinSliceSize && sliceSize <= MaxSliceSize);
        }

        /// <summary>
        /// Runs once, on the first Search. The window table costs 256 × sliceSize steps, about 98
        /// million for 384000-byte slices, and history and bufferMD5 each take sliceSize bytes.
        /// </summary>
        private void Init()
        {
            windowTable = CRC.GenerateWindowTable(sliceSize);
            windowMask = CRC.ComputeWindowMask(sliceSize);

            bufferMD5 = new byte[sliceSize];

            history = new byte[sliceSize];
            history_head = 0;

            crcHashset = new CRCHashSet(crc32);
        }

        #endregion

        #region Main Search Algorithm

        public List<Result> Search(string path)
        {
            if (!useSlidingWindow) return new List<Result>();
            
            if (!isInitialized)
            {
                isInitialized = true;
                Init();
            }

            // clear history for CRC
            history_head = 0;
            // Zeroes history so no bytes from a previous file enter the window.
            for (int i = 0; i < sliceSize; i++)
                history[i] = 0;

            // FoundSlice fills this list, through CheckFoundSlice.
            results = new List<Result>();
            try
            {
                stream = File.OpenRead(path);
                ScanForSlices();
            }
            finally
            {
                if (stream != null)
                {
                    try { stream.Close(); } catch (Exception) { }
                    stream = null;
                }
            }
            return results;
        }

        private bool ReadFullSlice()
        {
            // crc holds the pre-inverted value while bytes are added, and is inverted to final
            // form before any lookup.
            crc = CRC.InitialCRC;

            // current file position is the found slice position
            position = stream.Position;
            
            // read the possible slice (correct size)
            long fsize = sliceSize;
            while (fsize > 0)
            {
                // Reads at most the remaining slice bytes, in chunks of up to 32768 bytes.
                int count = stream.Read(buffer, 0, (int)Math.Min(fsize, buffer.Length));
                if (count <= 0) break;
                fsize -= count;

                // try to find a slice block in this block
                CRCUpdateBlock(buffer, 0, count);
            }

            // use sliding window, the file ends
            if (fsize > 0)
            {
                // At end of file the partial block is tested with 0, 1, and so on up to fsize zero
                // bytes appended, the last being the block padded to full size. For example, 2
                // missing bytes give 3 tests.
                for (; fsize >= 0; fsize--)
                {
                    crc = CRC.Invert(crc);
                    if (CheckFoundSlice()) break;
                    crc = CRC.Invert(crc);
                    crc = CRC.Update(crc, 0);
                }
              
                // file finished
                return false;
            }

            crc = CRC.Invert(crc);
            return true;
        }

        private void ScanForSlices()
        {
            // After a hit, the next block is read from where CheckFoundSlice left the stream,
            // right after the match. After a miss, ScanSliding continues past the block and
            // returns true on its next hit.
            while(ReadFullSlice())
                if (CheckFoundSlice()) { }
                else if (!ScanSliding()) return;
        }

        private bool ScanSliding()
        {
            if (!useSlidingWindow)
                return false;

            while (true)
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count <= 0) return false;
                // Each byte moves the window start forward by one, so position stays the offset of
                // the first byte the current CRC covers.
                for (int i = 0; i < count; i++)
                {
                    CRCSlideChar(buffer[i]);
                    position++;
                    // On a hit the rest of the buffer is dropped, since the stream already points
                    // past the found slice.
                    if (CheckFoundSlice()) return true;
                }
            }
            // not reached
        }

        #endregion

        #region Slice/MD5 functions

        private MD5Hash GetSliceMD5()
        {
            int fsize = sliceSize;

            int p = 0;
            while (fsize > 0)
            {
                // Loops because Read may return fewer bytes than asked for.
                int count = stream.Read(bufferMD5, p, fsize);
                if (count <= 0) break;
                fsize -= count;
                p += count;
            }

            // fill zero
            for (int i = 0; i < fsize; i++)
                bufferMD5[p++] = 0;

            // The MD5 covers sliceSize bytes, with zeros past the end of the file, matching the
            // padding tested in ReadFullSlice.
            return MD5Util.GetHashForStream(new MemoryStream(bufferMD5), -1);
        }

        private bool CheckFoundSlice()
        {
            // Cheap filter before any rereading.
            if (!crcHashset.Contains(crc)) return false;
            
            // check md5 too
            long posHistory = stream.Position;
            // Rereads from the window start; posHistory keeps where reading had stopped so a miss
            // can resume there.
            stream.Seek(position, SeekOrigin.Begin);
            MD5Hash md5 = GetSliceMD5();
            
            // compare the md5
            bool found = false;
            // The first index where both CRC and MD5 match wins, so a slice listed twice is
            // reported under its first slice number.
            for (int i = 0; i < crc32.Length; i++)
                if (crc32[i] == crc && md5Hash[i] == md5)
                {
                    found = true;
                    FoundSlice(i, position);
                    break;
                }

            // data processed
            if (found)
            {
                // Moves past the match. At or beyond the end, the stream goes to its end so the
                // next read returns nothing.
                position += sliceSize;
                if (position < stream.Length)
                    stream.Seek(position, SeekOrigin.Begin);
                else
                    stream.Seek(0, SeekOrigin.End);
            }
            // not found, restore position
            else
                stream.Seek(posHistory, SeekOrigin.Begin);
              
            return found;
        }


        List<Result> results;

        private void FoundSlice(int i, long offset)
        {
            Result result = new Result();
            result.SliceNum = sliceNums[i];
            result.FileOffset = offset;
            results.Add(result);
        }

        #endregion

        #region CRC-sliding-window part

        /// <summary>
        /// Use sliding-window to update the crc value and compare the result with the slice-crc32Values
        /// </summary>
        private void CRCSlideChar(byte ch)
        {
            // XORing windowMask in and out around SlideChar, with history[history_head] as the
            // leaving byte, moves the final CRC one byte forward.
            crc = windowMask ^ CRC.SlideChar(windowMask ^ crc, ch, history[history_head], windowTable);
            AddHistory(ch);
        }

        private void CRCUpdateBlock(byte[] buffer, int off, int len)
        {
            // History records each byte, so the ring holds the bytes that later slides remove.
            crc = CRC.UpdateBlock(crc, buffer, off, len);
            for (int i = 0; i < len; i++)
                AddHistory(buffer[off + i]);
        }

        private void CRCUpdateZero(long len)
        {
            crc = CRC.UpdateZero(crc, len);
            for (int i = 0; i < len; i++)
                AddHistory(0);
        }

        /// <summary>
        /// Update history for sliding-window.
        /// </summary>
        private void AddHistory(byte ch)
        {
            // Wraps at sliceSize, so history holds the last sliceSize bytes with the oldest at
            // history_head.
            history[history_head++] = ch;
            if (history_head >= sliceSize)
                history_head = 0;
        }

        #endregion
    }
}
