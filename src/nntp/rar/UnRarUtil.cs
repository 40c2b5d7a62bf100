using System;
using System.IO;
using System.Text.RegularExpressions;

namespace NntpApp.nntp.rar {
    /// <summary>
    /// Names of archive volumes: "x.rar, x.r00, x.r01 ..." (StyleRar), "x.part1.rar, x.part2.rar
    /// ..." (StylePart) and "x.001, x.002 ..." (Style001). Parts are counted from 0, the volume
    /// that is opened first.
    /// </summary>
    public static class UnRarUtil {

        public enum NameStyle
        {
            StyleRar,
            StylePart,
            Style001
        }

        /// <summary>
        /// One volume: the name without folder and volume extension, and its 0-based part number.
        /// </summary>
        public class RarPart
        {
            public string BaseName;
            public int Part;
            public NameStyle NameStyle;

            public string BaseNameLowerCase
            {
                get { return BaseName.ToLower(); }
            }

            /// <summary>
            /// True for another volume of the same archive: same base name and name style, any
            /// part.
            /// </summary>
            public bool Matches(RarPart other, bool ignoreCase)
            {
                return other != null && NameStyle == other.NameStyle
                    && string.Compare(BaseName, other.BaseName, ignoreCase) == 0;
            }
        }

        private static readonly Regex partStyle = new Regex(@"^(.+)\.part(\d+)\.rar$", RegexOptions.IgnoreCase);
        private static readonly Regex rarStyle = new Regex(@"^(.+)\.(rar|[r-y]\d\d)$", RegexOptions.IgnoreCase);
        private static readonly Regex style001 = new Regex(@"^(.+)\.(\d\d\d)$");

        private static readonly byte[] rarSignature = { 0x52, 0x61, 0x72, 0x21, 0x1a, 0x07 }; // "Rar!" 1A 07

        /// <summary>
        /// Reads the volume name of a file name or path; null when the name is no volume name.
        /// Examples: "a.rar" 0, "a.r00" 1, "a.s00" 101, "a.part01.rar" 0, "a.avi.001" 0 with base
        /// name "a.avi".
        /// </summary>
        public static RarPart GetPartInfo(string filename)
        {
            if (filename == null)
                return null;
            string name = filename.Substring(filename.LastIndexOfAny(new char[] { '/', '\\' }) + 1);

            Match m = partStyle.Match(name);
            if (m.Success)
            {
                int num = int.Parse(m.Groups[2].Value);
                if (num < 1)
                    return null;
                return CreatePart(m.Groups[1].Value, num - 1, NameStyle.StylePart);
            }

            m = rarStyle.Match(name);
            if (m.Success)
            {
                string ext = m.Groups[2].Value.ToLower();
                if (ext == "rar")
                    return CreatePart(m.Groups[1].Value, 0, NameStyle.StyleRar);
                // x.r00 follows x.rar; after x.r99 comes x.s00.
                int part = 1 + (ext[0] - 'r') * 100 + int.Parse(ext.Substring(1));
                return CreatePart(m.Groups[1].Value, part, NameStyle.StyleRar);
            }

            m = style001.Match(name);
            if (m.Success)
            {
                int num = int.Parse(m.Groups[2].Value);
                if (num < 1)
                    return null;
                return CreatePart(m.Groups[1].Value, num - 1, NameStyle.Style001);
            }
            return null;
        }

        private static RarPart CreatePart(string baseName, int part, NameStyle style)
        {
            RarPart p = new RarPart();
            p.BaseName = baseName;
            p.Part = part;
            p.NameStyle = style;
            return p;
        }

        /// <summary>
        /// The file name of volume part of an archive; GetPartInfo of the result gives baseName,
        /// part and style back. StylePart numbers have at least two digits ("x.part01.rar").
        /// </summary>
        public static string CreateRarName(string baseName, int part, NameStyle style)
        {
            switch (style)
            {
                case NameStyle.StylePart:
                    return baseName + ".part" + (part + 1).ToString("00") + ".rar";
                case NameStyle.Style001:
                    return baseName + "." + (part + 1).ToString("000");
                default:
                    if (part == 0)
                        return baseName + ".rar";
                    return baseName + "." + (char)('r' + (part - 1) / 100) + ((part - 1) % 100).ToString("00");
            }
        }

        /// <summary>
        /// A file with a volume name whose content starts with the rar signature.
        /// </summary>
        public static bool IsRarFile(string path)
        {
            return GetPartInfo(path) != null && FileHasRarHeader(path);
        }

        /// <summary>
        /// True when the file starts with the rar signature (all versions and every volume).
        /// </summary>
        public static bool FileHasRarHeader(string path)
        {
            byte[] buf = new byte[rarSignature.Length];
            using (Stream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int len = 0;
                while (len < buf.Length)
                {
                    int r = stream.Read(buf, len, buf.Length - len);
                    if (r <= 0)
                        return false;
                    len += r;
                }
            }
            for (int i = 0; i < buf.Length; i++)
                if (buf[i] != rarSignature[i])
                    return false;
            return true;
        }
    }
}
