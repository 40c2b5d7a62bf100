/*
 * Reads a comma-separated checksum list line by line into entries holding file name, size, CRC and
 * an optional comment, dropping lines that cannot be decoded.
 */
using System;
using System.Collections.Generic;

using NntpApp.util;

namespace NntpApp.nntp.verify
{
    public class VerifierCsv : Verifier
    {
        public VerifierCsv()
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
        /// Needs at least three fields, and each is trimmed and loses one leading and one trailing
        /// backslash. Example: "a.rar, 1024, 1A2B3C4D" gives name a.rar, size 1024 and CRC
        /// 0x1A2B3C4D. A size that cannot be parsed becomes 0, and a fourth field, if present,
        /// becomes the comment.
        /// </summary>
        public VerifyFileInfo DecodeLine(string line)
        {
            if (StringUtil.IsEmpty(line))
                return null;
            string[] vals = line.Split(",".ToCharArray());
            if (vals.Length < 3)
                return null;
            for (int i = 0; i < vals.Length; i++)
            {
                string v = vals[i];
                v = v.Trim();
                if (v.StartsWith("\\"))
                    v = v.Substring(1, v.Length - 1);
                if (v.EndsWith("\\"))
                    v = v.Substring(0, v.Length - 1);
                vals[i] = v;
            }

            VerifyFileInfo vfi = new VerifyFileInfo();
            vfi.Filename = vals[0];
            vfi.Size = StringUtil.ToLong(vals[1], 0);
            vfi.IsCRC = true;
            // A CRC field that is not valid hex makes the line undecodable.
            try
            {
                vfi.CRC = Convert.ToInt32(vals[2], 16);
            }
            catch (Exception)
            {
                return null;
            }
            if (vals.Length >= 4)
                vfi.Comment = vals[3];
            return vfi;
        }
    }
}
