/*
 * Reads a playlist file and treats each line that is not a comment, directive or URL as the name
 * of a file to expect, with no size or checksum.
 */
using System;
using System.Collections.Generic;

using NntpApp.util;

namespace NntpApp.nntp.verify
{
    public class VerifierM3U : Verifier
    {
        public VerifierM3U()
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
        /// Blank lines, lines starting with # and lines starting with http: give null; any other
        /// line fills only the file name, after trimming.
        /// </summary>
        public VerifyFileInfo DecodeLine(string line)
        {
            if (StringUtil.IsEmpty(line))
                return null;
            if (line.StartsWith("#"))
                return null; // Format directive or comment
            if (line.StartsWith("http:"))
                return null; // URL
            VerifyFileInfo vfi = new VerifyFileInfo();
            vfi.Filename = line.Trim();
            return vfi;
        }
    }
}
