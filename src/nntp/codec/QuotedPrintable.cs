/*
 * Decodes one quoted-printable line: each "=XX" hex pair becomes one char, an '=' at the very end
 * marks a soft line break, and any other '=' is kept as is.
 */
using System;
using System.Text;

namespace NntpApp.nntp.codec {

  public class QuotedPrintable {

    public static string Decode(string line, out bool softLineBreak) {
      softLineBreak = false;
      // A line without '=' is returned unchanged.
      int idx = line.IndexOf('=');
      if (idx == -1)
        return line;
      StringBuilder buf = new StringBuilder(line.Length);
      for (int i = 0; i < line.Length; i++) {
        char ch = line[i];
        if (ch != '=') {
          buf.Append(ch);
        } else if (i < line.Length - 2) {
          int v1 = getHex(line[i + 1]);
          int v2 = getHex(line[i + 2]);
          if (v1 == -1 || v2 == -1)
            buf.Append('=');
          else {
            buf.Append((char)((v1 << 4) | v2));
            i += 2;
          }
        } else if (i == line.Length - 1) {
          softLineBreak = true;
        } else {
          buf.Append('=');
        }
      }
      return buf.ToString();
    }

    /// <summary>
    /// Upper- and lower-case hex digits are accepted; anything else returns -1.
    /// </summary>
    static int getHex(char ch) {
      if (ch >= '0' && ch <= '9')
        return ch - '0';
      if (ch >= 'A' && ch <= 'F')
        return ch - 'A' + 10;
      if (ch >= 'a' && ch <= 'f')
        return ch - 'a' + 10;
      return -1;
    }

  }
}
