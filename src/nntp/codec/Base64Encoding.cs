/*
 * Decodes standard Base64 text in groups of four characters, either into a string of byte-valued
 * chars or straight into a stream. Both DecodeLine overloads stop when fewer than four characters
 * remain, so a trailing partial group is ignored. A '=' in the third or fourth slot of a group
 * suppresses the matching output byte.
 */
using System.IO;

namespace NntpApp.nntp.codec {
  public class Base64Encoding {

    static string TABLE = 
      "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    static int[] LOOKUP = initLookup();

    public static string DecodeLine(string line) {
      if (line == null)
        return null;
      // Four input characters yield at most three outputs, and the extra slot is slack. Example: 8
      // characters give capacity 7, of which at most 6 are used.
      char[] res = new char[line.Length * 3 / 4 + 1];
      int idx = 0; // Result

      int pos = 0;
      while (true) {
        int remain = line.Length - pos;
        switch (remain) {

          // Example: "TWFu" gives the values 19, 22, 5, 46. v1 = 76|1 = 77 'M', v2 = (352|1)&0xFF
          // = 97 'a', v3 = (320|46)&0xFF = 110 'n'.
          default:
            /*
             * A A + + + +
             * B B C C + +
             * C D D E E E EF FF
             * D G G H H H H
             */
            int v1 = Decode(line[pos++]) << 2; // AA
            int v2 = Decode(line[pos++]);
            v1 |= (v2 >> 4) & 3; // BB
            v2 <<= 4;
            int v3 = Decode(line[pos++]);
            v2 |= (v3 >> 2) & 15; // CC
            v3 <<= 6;
            v3 |= Decode(line[pos++]) & 63; // DDEEEEEE
            res[idx++] = (char)v1;
            // Padding is checked on the raw input characters, not on the decoded values.
            if (line[pos - 2] != '=')
              res[idx++] = (char)(v2 & 0xFF);
            if (line[pos - 1] != '=')
              res[idx++] = (char)(v3 & 0xFF);
            break;

          case 3:
          case 2:
          case 1:
          case 0:
            return new string(res, 0, idx);
        }
      }
    }

    /// <summary>
    /// Same group decoding as the string overload, but each value is written as a byte.
    /// </summary>
    public static void DecodeLine(string line, Stream stream) {
      int pos = 0;
      while (true) {
        int remain = line.Length - pos;
        switch (remain) {
          
          default:
            int v1 = Decode(line[pos++]) << 2; // AA
            int v2 = Decode(line[pos++]);
            v1 |= (v2 >> 4) & 3; // BB
            v2 <<= 4;
            int v3 = Decode(line[pos++]);
            v2 |= (v3 >> 2) & 15; // CC
            v3 <<= 6;
            v3 |= Decode(line[pos++]) & 63; // DDEEEEEE
            stream.WriteByte((byte)v1);
            if (line[pos - 2] != '=')
              stream.WriteByte((byte)v2);
            if (line[pos - 1] != '=')
              stream.WriteByte((byte)v3);
            break;

          case 3:
          case 2:
          case 1:
          case 0:
            return;
        }
      }
    }

    /// <summary>
    /// Characters above 254 give 0; characters outside the alphabet give the -1 stored in LOOKUP.
    /// </summary>
    static int Decode(char ch) {
      if (ch >= 0 && ch < 255)
        return LOOKUP[ch];
      return 0;
    }

    /// <summary>
    /// Every entry starts at -1, and each alphabet character maps to its index, which is its 6-bit
    /// value.
    /// </summary>
    static int[] initLookup() {
      int[] lookup = new int[256];
      for (int idx = 0; idx < lookup.Length; idx++)
        lookup[idx] = -1;
      for (int idx = 0; idx < TABLE.Length; idx++)
        lookup[TABLE[idx]] = idx;
      return lookup;
    }

  }

}
