using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace NntpApp.nntp.newzbin
{
    /// <summary>
    /// The contents of an NZB file: one NFile per posted file, each with its groups and the
    /// message IDs of its parts (segments).
    /// </summary>
    public class NewzbinFile
    {
        public List<NFile> Files = new List<NFile>();

        public class NFile
        {
            public DateTime Date;
            public List<string> Groups = new List<string>();
            public string Poster;
            public long Size;
            public string Subject;
            public List<Segment> Segments = new List<Segment>();
        }

        public class Segment
        {
            public int Bytes;
            public int Number;
            public string MessageID;
        }

        /// <summary>
        /// Reads the file elements of an NZB document (any namespace). The date attribute is in
        /// seconds since 1970 (UTC), Size is the sum of the segment bytes and message IDs are
        /// kept without angle brackets. The DTD the document names is not fetched.
        /// </summary>
        public void Load(string path)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(path, settings))
                doc.Load(reader);

            Files = new List<NFile>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.LocalName != "file")
                    continue;
                XmlElement fileElem = (XmlElement)node;
                NFile file = new NFile();
                file.Poster = fileElem.GetAttribute("poster");
                file.Subject = fileElem.GetAttribute("subject");
                long seconds;
                if (long.TryParse(fileElem.GetAttribute("date"), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                    file.Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();

                foreach (XmlNode child in fileElem.ChildNodes)
                {
                    if (child.LocalName == "groups")
                    {
                        foreach (XmlNode group in child.ChildNodes)
                            if (group.LocalName == "group")
                                file.Groups.Add(group.InnerText.Trim());
                    }
                    else if (child.LocalName == "segments")
                    {
                        foreach (XmlNode segNode in child.ChildNodes)
                        {
                            if (segNode.LocalName != "segment")
                                continue;
                            XmlElement segElem = (XmlElement)segNode;
                            Segment seg = new Segment();
                            int.TryParse(segElem.GetAttribute("bytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out seg.Bytes);
                            int.TryParse(segElem.GetAttribute("number"), NumberStyles.Integer, CultureInfo.InvariantCulture, out seg.Number);
                            seg.MessageID = segElem.InnerText.Trim().TrimStart('<').TrimEnd('>');
                            file.Segments.Add(seg);
                            file.Size += seg.Bytes;
                        }
                    }
                }
                Files.Add(file);
            }
        }
    }
}
