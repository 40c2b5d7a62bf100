/*
 * Turns raw NFO or DIZ file bytes into display text. Each run of bytes above 32 is decoded either
 * as code page 437 or as Latin-1, depending on whether most of its bytes are symbols or high
 * bytes. Line endings become CRLF, and trailing whitespace is trimmed from every line.
 */
using System;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public static class ServerNfo
    {
        private static XResource resources = new XResource("Nfo");

        public static string PreprocessNfoFile(byte[] data)
        {
            string str = ConvertNfoToString(data);
            str = RightTrim(str);

            return str;
        }

        public static bool IsNfoFile(string path)
        {
            // A case-insensitive check against the three extensions; a null path throws.
            path = path.ToLower();
            return path.EndsWith(".nfo") || path.EndsWith(".nfo.txt") || path.EndsWith(".diz");
        }

        private static string ConvertNfoToString(byte[] data)
        {
            StringBuilder builder = new StringBuilder();
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");

            for (int i = 0; i < data.Length; i++)
            {
                char c = (char)data[i];

                // LF becomes CRLF and CR bytes are dropped, so both CRLF and LF input end up as
                // CRLF.
                if (c == '\n')
                {
                    builder.Append("\r\n");
                    continue;
                }

                if (c == '\r') continue;
                // Space and control bytes pass through as single characters and separate the runs.
                if (c <= 32) { builder.Append(c); continue; }

                int end;

                // Finds the end of the current run of bytes above 32.
                for (end = i; end < data.Length; end++)
                {
                    if (data[end] <= 32) break;
                }

                // Decoding is chosen per run. Hello has 5 letters and no other bytes, so it is
                // read as Latin-1; three bytes at 128 or above count 3 other and 0 text, so they
                // are read as code page 437.
                if (IsUpperAscii(data, i, end)) builder.Append(CodePage437.Instance.GetString(data, i, end - i));
                else builder.Append(latin1.GetString(data, i, end - i));
                // Set to the run's last byte because the loop's i++ then moves on to the byte that
                // ended the run.
                i = end - 1;
            }

            return builder.ToString();
        }

        private static bool IsUpperAscii(byte[] data, int start, int end)
        {
            int countText = 0;
            int countOther = 0;

            for (int i = start; i < end; i++)
            {
                char c = (char)data[i];

                // Bytes of 128 and above and ASCII punctuation count as other. A tie goes to
                // Latin-1.
                if (c >= 128 || !char.IsLetterOrDigit(c)) countOther++;
                else countText++;
            }

            return countOther > countText;
        }

        private static string RightTrim(string str)
        {
            StringBuilder builder = new StringBuilder();
            char[] ws = new char[] { ' ', '\t', '\r', '\n' };

            foreach (string line in StringUtil.SplitLines(str))
            {
                // Each line is trimmed and re-ended with CRLF, the last one included.
                builder.Append(line.TrimEnd(ws));
                builder.Append("\r\n");
            }

            return builder.ToString();
        }
    }
}
