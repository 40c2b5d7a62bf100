/*
 * Reads an MD5 checksum list into entries holding a file name and the 16-byte hash, dropping lines
 * that do not fit the layout of hash first, then name.
 */
using System;
using System.Collections.Generic;

using NntpApp.util;

namespace NntpApp.nntp.verify
{
    public class VerifierMd5 : Verifier
    {
        public VerifierMd5()
        {
        }

        public override List<VerifyFileInfo> GetFileInfos(string verifyFile)
        {
            List<VerifyFileInfo> list = new List<VerifyFileInfo>();
            string[] lines = StringUtil.SplitLines(FileUtil.GetFileAsString(verifyFile));
            foreach (string line in lines)
            {
                VerifyFileInfo vfi = DecodeLine(line);
                if (vfi != null)
                    list.Add(vfi);
            }
            return list;
        }

        /// <summary>
        /// The hash is the text before the first space and must be 32 characters long. The name
        /// begins after the first '*' when there is one, otherwise after the first space. Example:
        /// 32 hex digits, a space, then *disk1.iso gives the name disk1.iso.
        /// </summary>
        public VerifyFileInfo DecodeLine(string line)
        {
            if (StringUtil.IsEmpty(line))
                return null;
            int i = line.IndexOf(' ');
            int j = line.IndexOf('*');
            if (j == -1)
                j = i;
            if (i == -1 || j == -1)
                return null;
            string md5hash = line.Substring(0, i).Trim(); 
            string filename = line.Substring(j + 1).Trim();
            if (md5hash.Length != 32 || filename.Length == 0)
                return null;
            VerifyFileInfo vfi = new VerifyFileInfo();
            vfi.Filename = filename;
            vfi.IsMD5 = true;
            vfi.MD5 = new byte[16];
            // Each pair of hex digits forms one byte, high digit first: '4' and 'f' give 4<<4 | 15
            // = 79.
            for (int i2 = 0; i2 < 16; i2++)
                vfi.MD5[i2] = (byte) ((GetHexVal(md5hash[i2*2]) << 4) | GetHexVal(md5hash[i2*2+1]));

            return vfi;
        }

        /// <summary>
        /// Hex digit value in either letter case; any other character counts as 0.
        /// </summary>
        private static int GetHexVal(char ch)
        {
            if (ch >= '0' && ch <= '9')
                return ch - '0';
            if (ch >= 'a' && ch <= 'f')
                return ch - 'a' + 10;
            if (ch >= 'A' && ch <= 'F')
                return ch - 'A' + 10;
            return 0;
        }
    }
}
