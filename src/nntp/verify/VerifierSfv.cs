/*
 * Parses an SFV text file into entries that pair a filename with a CRC32. Blank lines and lines
 * starting with ';' are skipped. On each other line the last space splits the name from the CRC
 * token, and a line failing any check is dropped.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.verify
{
    public class VerifierSfv : Verifier
    {
        public VerifierSfv()
        {
        }

        public override List<VerifyFileInfo> GetFileInfos(string verifyFile)
        {
            List<VerifyFileInfo> list = new List<VerifyFileInfo>();
            string[] lines = StringUtil.SplitLines(FileUtil.GetFileAsString(verifyFile));

            foreach (string line in lines)
            {
                if (StringUtil.IsEmpty(line) || line.StartsWith(";"))
                    continue;
                
                string test = line.Trim();

                // Searching back from the end keeps names that contain spaces whole; a line
                // without a space is skipped.
                int index = test.LastIndexOf(' ', test.Length - 1);
                if (index == -1)
                    continue;

                string crcStr = test.Substring(index + 1, test.Length - index - 1);
                // Trimming the name allows several spaces before the CRC token.
                string filename = test.Substring(0, index).Trim();
                // Tokens shorter than 8 characters are skipped, and so are lines whose token is
                // not hex.
                if (crcStr.Length < 8 || StringUtil.IsEmpty(filename))
                    continue;

                VerifyFileInfo info = new VerifyFileInfo();
                info.Filename = filename;
                info.IsCRC = true;
                try
                {
                    // More than 8 hex digits overflow Int32 and land in the catch; 8 digits such
                    // as "FFFFFFFF" wrap to negative values.
                    info.CRC = Convert.ToInt32(crcStr, 16);
                }
                catch (Exception)
                {
                    continue;
                }
                list.Add(info);
            }
            return list;
        }
    }
}
