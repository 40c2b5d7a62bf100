using System;
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp.codec {

  /*
   * 
   * <<BPST Type=N File=filename Size=xxxx LPN=N LTL=nnn>>
   * encoded data
   * <<EPST!>>
   * 
   * In the header line:
   * Type   =N      : N = text document, newly encoded with this version 
   * File   =foo    : name of source file (brackets around name "[foo]" is
   *                  optional) 
   * Size   =nnn    : uncompressed size, in bytes, of the file being sent
   * LPN    =N [T]  : part N of the message. If T is present, part "Of Total"
   *                  of the document.  
   * LTL    =nnn    : maximum length, in bytes, of the decoded lines of the
   *                  encoded part (nominal 120)
   */
  public class BNews : Decoder {

    const int DATASIZE = 40;
    const int CODESIZE = 41;

    string[] lines;
    int lineIndex;
    int filesize;
    int written;

    public BNews() {
    }

    public override string GetName() {
      return "bnews";
    }

    public override void Init(string[] lines, int index) {
      this.lines = lines;
      this.lineIndex = index;
    }

    /// <summary>
    /// Only the first part carries the BPST header; later parts decode from their given start
    /// index. A decoder that never read the header (a download resumed at a later part) has no
    /// declared size, so it writes whole blocks.
    /// </summary>
    public override bool FindStart(DecoderFileInfo info) {
      if (info.PartIndex > 1) {
        if (this.filesize == 0)
          this.filesize = int.MaxValue;
        return true;
      }
      while (this.lineIndex < lines.Length && StringUtil.IsEmpty(lines[this.lineIndex]))
        this.lineIndex++;
      if (this.lineIndex >= lines.Length)
        return false;
      string line = lines[this.lineIndex++].Trim();
      if (!line.StartsWith("<<BPST ") && !line.EndsWith(" !BPST>>")) {
        return false;
      }
      string fileName = ExtractParam(line, "File");
      int size = StringUtil.ToInt(ExtractParam(line, "Size"), 0);
      // A missing name or zero size rejects the format.
      if (fileName == null || size == 0)
        return false;
      info.FileSize = size;
      info.FileName = fileName;
      info.LineBegin = this.lineIndex - 1;
      this.filesize = size;
      this.written = 0;
      return true;
    }

    string ExtractParam(string header, string param) {
      int idx = header.IndexOf(param + "=");
      if (idx == -1)
        return null;
      idx += param.Length + 1;
      if (idx >= header.Length)
        return null;
      int pos;
      if (header[idx] == '[') {
        idx++;
        pos = header.IndexOf("]", idx);
      }
      else
        pos = header.IndexOf(" ", idx);
      if (pos == -1)
        return null;
      return header.Substring(idx, pos - idx);
    }

    public override void Decode(DecoderFileInfo info, Stream stream) {
      while (this.lineIndex < lines.Length) {
        string line = lines[this.lineIndex++];
        string trimmed = line.Trim();
        if (trimmed.StartsWith("<<EPST") || trimmed.EndsWith("!EPST>>"))
          break;
        byte[] input = new byte[line.Length];
        for (int idx = 0; idx < input.Length; idx++)
          input[idx] = (byte)line[idx];
        // Each 41-character line is one encoded block; a 40-character line has lost its leading
        // '.' and gets it back.
        switch (input.Length % CODESIZE) {
          case 0:
            break;
          case 40:
            // Prepend '.'
            byte[] newinput = new byte[input.Length + 1];
            newinput[0] = (byte)'.';
            Array.Copy(input, 0, newinput, 1, input.Length);
            input = newinput;
            break;
          default:
            throw new AppException(ErrorCode.ErrDecoder, "Bad Line");
        }
        for (int offs = 0; offs < input.Length; offs += CODESIZE) {
          byte[] buf = DecodeBlock(input, offs);
          // The last block is cut to the remaining declared size, so padding past Size is never
          // written.
          if (this.filesize - this.written < BNews.DATASIZE) {
            if (this.filesize - this.written < 0)
              break;
            stream.Write(buf, 0, this.filesize - this.written);
            this.written += (this.filesize - this.written);
          }
          else {
            stream.Write(buf, 0, BNews.DATASIZE);
            this.written += BNews.DATASIZE;
          }
        }
      }
    }

    /// <summary>
    /// Treats the 41 characters as base-224 digits, stored in 48-bit limbs, and returns the 40
    /// little-endian bytes of the number.
    /// </summary>
    static byte[] DecodeBlock(byte[] input, int offset) {
      ulong[] word = new ulong[7];
      byte[] merk = new byte[BNews.DATASIZE];
      // All MSBs are 0
      word[0] = (ulong)(input[offset + CODESIZE - 1] - 32);
      for (int j = 1; j < 7; j++)
        word[j] = 0;
      int i;
      for (i = 0; i < BNews.DATASIZE; i++) {
        int j;
        for (j = 0; j < i / 6 + 1; j++)
          word[j] *= 224;

        word[0] += (ulong)(input[offset + BNews.DATASIZE - 1 - i] - 32);

        for (j = 0; j < (i + 1) / 6; j++) {
          // Carries above 48 bits move into the next limb, keeping each limb small enough that
          // multiplying by 224 cannot overflow.
          word[j + 1] += word[j] >> 48;
          word[j] &= 0xFFFFFFFFFFFF;
        }
      }
      for (i = 0; i < BNews.DATASIZE; i++)
        merk[i] = (byte)((word[i / 6] >> (8 * (i % 6))) & 0xFF);
      return merk;
    }

  }

}
