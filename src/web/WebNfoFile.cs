/*
 * Turns raw NFO bytes into HTML text. ServerNfo preprocesses the bytes and long lines are wrapped.
 * Each line is then escaped, with links turned into anchors and spaces into non-breaking spaces.
 */
using System;
using System.Text;

using NntpApp.nntp.server;

using NntpApp.util;


namespace NntpApp.web
{
  class WebNfoFile
  {
    //--- Constructors ---
    public WebNfoFile()
    {
    }

    //--- Methods ---
    public static string Convert(byte[] data)
    {
      if (data == null || data.Length == 0) return string.Empty;

      string src = ServerNfo.PreprocessNfoFile(data);
      src = src.TrimEnd();
      return ProcessLines(src);
    }

    private static string ProcessLines(string str)
    {
      if (str == null) return string.Empty;

      StringBuilder buf = new StringBuilder();
      foreach (String cur in StringUtil.SplitLines(str))
      {
        string line = cur;

        // Lines of 140 or more characters are broken at the first space at or after index 120,
        // which is dropped. If no such space lies before index 140, the line is cut hard at 140. A
        // 200-character line with a space at 130 yields 130 characters, then the remaining 69.
        while (line.Length >= 140)
        {
          int i1 = line.IndexOf(' ', 120);
          int skip = 1;
          if (i1 == -1 || i1 >= 140)
          { 
            i1 = 140;
            skip = 0;
          }
          EncodeA(buf, line.Substring(0, i1));
          buf.Append("\r\n");

          int i2 = i1 + skip;
          // When nothing is left after the break, no empty trailing line is written.
          if (i2 >= line.Length)
          {
            line = null;
            break;
          }
          
          line = line.Substring(i2);
        }

        if (line != null)
        {
          EncodeA(buf, line);
          buf.Append("\r\n");
        }
      }
      return buf.ToString();
    }

    private static void EncodeA(StringBuilder buf, string txt)
    {
      while (txt.Length > 0)
      {
        int i, len;
        // Text before and inside each found link is escaped separately, and the loop goes on after
        // the link.
        var link = FindLinkUtil.FindLink(txt, out i, out len);
        if (link == null) { EncodeB(buf, txt); break; }

        string display = txt.Substring(i, len);
        EncodeB(buf, txt.Substring(0, i));
        buf.Append("<a href=\"" + HttpUtil.Escape(link) + "\">");
        EncodeB(buf, display);
        buf.Append("</a>");
        txt = txt.Substring(i + len);
      }
    }

    private static void EncodeB(StringBuilder buf, string txt)
    {
      // Spaces become &nbsp; after escaping, so its ampersand isn't escaped and NFO alignment
      // survives HTML's collapsing of spaces.
      if (txt.Length > 0) buf.Append(HttpUtil.Escape(txt).Replace(" ", "&nbsp;"));
    }
  }
}
