/*
 * Holds one expected file read from a verification file; the Is flags tell which of size, MD5,
 * MD5_16k and CRC were supplied.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.verify
{
    public class VerifyFileInfo
    {
        /// <summary>
        /// Comparer keyed on Filename.
        /// </summary>
        public class SortFilename : DelegateComparer<VerifyFileInfo>
        {
            public override IComparable Get(VerifyFileInfo inf)
            {
                return inf.Filename;
            }
        }

        /// <summary>
        /// Result of a check; the readers shown never set it.
        /// </summary>
        public VerifyStatus Status;

        // informations read from the par/sfv/... file
        public string Filename;
        public string Comment;
        public bool IsSize;
        public long Size;
        public bool IsMD5;
        public byte[] MD5;
        public bool IsMD5_16k;
        public byte[] MD5_16k;
        public bool IsCRC;
        public int CRC;
    };
}
