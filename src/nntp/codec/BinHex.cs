/*
 * Recognises BinHex 4.0 text in an article and passes it to the output as text with CRLF line ends
 * instead of decoding it. Decode writes the marker comment line (part 1 only) and then each
 * non-empty line until one ends with ':'. Only the file name is decoded: FindFilename runs up to
 * 20 data lines through DecodeStream, reads the length-prefixed name and appends ".hqx". When the
 * marker is absent, a later part is recognised by its first 64-character line.
 */
using System;
using System.IO;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.codec {

	public class BinHex : Decoder {
		/// <summary>
		/// The 64 characters stand for 6-bit values by position; bytes not in this string map to -1
		/// and are skipped when reading.
		/// </summary>
		const string Lookup = "!\"#$%&'()*+,-012345689@ABCDEFGHIJKLMNPQRSTUVXYZ[`abcdefhijklmpqr";
    const string Comment = "(This file must be converted with BinHex 4.0)";

    string[] lines;
    int index;

    public override void Init(string[] lines, int index) {
      this.lines = lines;
      this.index = index;
    }

    /// <summary>
    /// Only the first 100 lines from the start index are searched. Finding the marker sets
    /// LineBegin and moves the index past it.
    /// </summary>
    public override bool FindStart(DecoderFileInfo info) {
      int first = this.index;
      int end = Math.Min(this.index + 100, this.lines.Length);
      while (this.index < end) {
        string line = lines[this.index];
        if (line.StartsWith(Comment)) {
          info.LineBegin = this.index;
          this.index++;
          return FindFilename(info);
        }
        this.index++;
      }

      // Wenn Comment nicht gefunden wird, gehe von Teil 2 aus
      if (info.PartIndex > 1) {
        this.index = first;
        while (this.index < end) {
          string line = lines[this.index];
          if (line.Length == 64) {
            return FindFilename(info);
          }
          this.index++;
        }
      }

      return false;
    }

    /// <summary>
    /// Continuation parts carry no name header, so they are accepted without reading one.
    /// </summary>
    bool FindFilename(DecoderFileInfo info) {
      if (info.PartIndex > 1)
        return true;
      // 0 .. 1 Len
      // 1 .. 64 Filename
      // 65 .. 69 ]
      MemoryStream txt = new MemoryStream();
			byte[] data = LinesToByteArray(lines, this.index, 20);
			DecodeStream(new MemoryStream(data), txt);
      byte[] buf = txt.GetBuffer();
      // The first decoded byte is the name length and the name starts at byte 1; a NUL byte ends
      // it early.
      string filename = ReadString(buf, 1, buf[0]);
      string ext = ReadString(buf, 64, 4);
      if (StringUtil.IsEmpty(filename))
        return false;
      filename += ".hqx";
      info.FileName = filename;
      return true;
    }

    static string ReadString(byte[] data, int offset, int maxLen) {
      StringBuilder buf = new StringBuilder();
      int maxIdx = Math.Min(offset + maxLen, data.Length);
      for (int idx = offset; idx < maxIdx; idx++) {
        char v = (char)data[idx];
        if (v == '\0')
          break;
        buf.Append(v);
      }
      return buf.ToString();
    }

    /// <summary>
    /// Characters are copied as bytes until maxLines lines are taken (-1 means no limit) or a line
    /// ending in ':' has been copied.
    /// </summary>
    byte[] LinesToByteArray(string[] lines, int index, int maxLines) {
      MemoryStream buf = new MemoryStream();

      int count = lines.Length;
			if (maxLines != -1)
				count = Math.Min(count, index + maxLines);
      for (int idx = index; idx < count; idx++) {
        string line = lines[idx];
        foreach (char ch in line) {
          buf.WriteByte((byte)ch);
        }
        if (line.EndsWith(":"))
          break;
      }

      return buf.ToArray();
    }

    public override void Decode(DecoderFileInfo info, Stream streamOut) {
      if (info.PartIndex == 1) {
        // write comment
        foreach (char ch in Comment)
          streamOut.WriteByte((byte)ch);
        streamOut.WriteByte(13);
        streamOut.WriteByte(10);
      }
      while (this.index < lines.Length) {
        string line = lines[this.index];
        if (StringUtil.IsEmpty(line)) {
          this.index++;
          continue;
        }
        // Keine CRC
        foreach (char ch in line)
          streamOut.WriteByte((byte)ch);
        streamOut.WriteByte(13);
        streamOut.WriteByte(10);
        this.index++;
        if (line.EndsWith(":"))
          break;
      }
    }

    /// <summary>
    /// Each group of four 6-bit values becomes three bytes. The loop ends as soon as the first,
    /// second or third value of a group is missing.
    /// </summary>
    bool DecodeStream(Stream streamIn, Stream streamOut) {
      while (true) {
        int tmp1 = Decode(streamIn); if (tmp1 == -1) break;
        int tmp2 = Decode(streamIn); if (tmp2 == -1) break;
        int a1 = (tmp1 << 2);
        int a2 = ((tmp2 >> 4) & 3);
        int b1 = (tmp2 << 4);
        int tmp3 = Decode(streamIn); if (tmp3 == -1) break;
        int b2 = ((tmp3 >> 2) & 15);
        int c1 = (tmp3 << 6);
        int c2 = (Decode(streamIn) & 63);
        streamOut.WriteByte((byte)(a1 | a2));
        streamOut.WriteByte((byte)(b1 | b2));
        streamOut.WriteByte((byte)(c1 | c2));
      }
      return true;
    }

    /// <summary>
    /// Skips ':' and any byte outside the alphabet, returning the next valid value or -1 at end of
    /// stream.
    /// </summary>
    static int Decode(Stream streamIn) {
      while (true) {
        int ch = streamIn.ReadByte();
        if (ch == -1)
          break;
        if (ch == ':')
          continue;
        int pos = LookupTable[ch];
        if (pos != -1)
          return pos;
      }
      return -1;
    }

    static int[] LookupTable = InitLookupTable(Lookup);

    static int[] InitLookupTable(string strLookup) {
      int[] lookup = new int[256];
      for (int idx = 0; idx < lookup.Length; idx++)
        lookup[idx] = -1;
      for (int idx = 0; idx < strLookup.Length; idx++)
        lookup[strLookup[idx]] = idx;
      return lookup;
    }

    public override string GetName() {
      return "binhex";
    }

	}

}
