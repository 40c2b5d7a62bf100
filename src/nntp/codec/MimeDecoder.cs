/*
 * Finds a base64 MIME part that names a file and decodes its body to a stream. FindStart looks for
 * a Content-Type or Content-Transfer-Encoding line among the first lines, walks back to the
 * nearest boundary line starting with "--", parses the header below it and accepts only a base64
 * part with a file name. Decode then passes each body line to Base64Encoding until the next
 * boundary.
 */
using System;
using System.IO;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.codec {

  public class MimeDecoder : Decoder {
    string[] lines;
    int index;

    public override void Init(string[] lines, int index) {
      this.lines = lines;
      this.index = index;
    }

    public override bool FindStart(DecoderFileInfo info) {
      int end = Math.Min(this.lines.Length, this.index + 100);
      for (int i = 0; i < end; i++) {
        string line = lines[i].ToLower();
        if (line.StartsWith("content-type:") || line.StartsWith("content-transfer-encoding:")) {
          int startHeader = FindHeaderStart(lines, i);
          if (startHeader == -1)
            continue;
          MailHeader header = new MailHeader();
          // Parse returns the line where the body starts; -1 means no complete header follows the
          // boundary.
          int startOfText = header.Parse(lines, startHeader + 1);
          if (startOfText == -1)
            continue;
          string contenttype = header.Get("content-type");
          if (contenttype == null)
            continue;
          string cte = header.Get("content-transfer-encoding");
          if (cte == null)
            continue;
          // Only base64 parts are accepted, compared case-insensitively.
          if (!cte.ToLower().Equals("base64"))
            continue;
          string fileName = FindFileName(header);
          if (fileName == null)
            continue;
          info.FileName = fileName;
          info.LineBegin = startHeader;
          // The part is assumed to run to the last line, and Decode stops earlier at a boundary.
          info.LineEnd = this.lines.Length - 1;
          this.index = startOfText;
          return true;
        }
      }
      return false;
    }

    int FindHeaderStart(string[] lines, int idx) {
      for (int i = idx; i >= 0; i--)
        if (lines[i].StartsWith("--"))
          return i;
      return -1;
    }

    /// <summary>
    /// Content-Type "name=" is tried before Content-Disposition "filename=".
    /// </summary>
    string FindFileName(MailHeader header) {
      string name = ExtractAttribute(header, "Content-Type", "name=");
      if (name != null)
        return name;
      name = ExtractAttribute(header, "Content-Disposition", "filename=");
      if (name != null)
        return name;
      return null;
    }

    /// <summary>
    /// A value opened by a quote runs to the closing quote; an unquoted value stops at a space, a
    /// control character or ';'. Examples: filename="a b.zip" gives "a b.zip", and name=x.bin;
    /// size=3 gives "x.bin". An empty value gives null.
    /// </summary>
    string ExtractAttribute(MailHeader header, string field, string attr) {
      string v = header.Get(field);
      if (v == null)
        return null;
      int idx = v.IndexOf(attr);
      if (idx == -1)
        return null;
      idx += attr.Length;
      StringBuilder res = new StringBuilder();
      bool qt = false;
      for (int i = idx; i < v.Length; i++) {
        char ch = v[i];
        if (ch == '"') {
          if (qt)
            break;
          else if (i == idx) {
            qt = true;
            continue;
          }
        }
        if (!qt && (ch <= ' ' || ch == ';'))
          break;
        res.Append(ch);
      }
      if (res.Length == 0)
        return null;
      return res.ToString();
    }

    /// <summary>
    /// Empty lines are skipped. The index is left on the closing boundary line.
    /// </summary>
    public override void Decode(DecoderFileInfo info, Stream streamOut) {
      for (; this.index < this.lines.Length; this.index++) {
        string line = this.lines[this.index];
        if (line.StartsWith(@"--"))
          break;
        if (StringUtil.IsEmpty(line))
          continue;
        Base64Encoding.DecodeLine(line, streamOut);
      }
    }

    public override string GetName() {
      return "mime";
    }

  }
}
