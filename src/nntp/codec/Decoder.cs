/*
 * Defines the steps every article decoder follows and the record they fill. A decoder gets Init
 * with the body lines and a start index, then FindStart to locate its data and fill
 * DecoderFileInfo, then Decode to write bytes. FindDecoder tries a fixed list in order and returns
 * the first whose FindStart succeeds, already positioned for Decode.
 */
using System.IO;

namespace NntpApp.nntp.codec {
  public class DecoderFileInfo {
    /// <summary>
    /// Marks values the encoding did not supply.
    /// </summary>
    public const int Unknown = -1;

    public string Subject;
    public string FileName;
    public long FileSize = Unknown;
    public string FileCrc;
    public long PartSize = Unknown;
    public string PartCrc;
    public int PartIndex = Unknown;
    public int PartCount = Unknown;
    public long PartFileOffset = Unknown;
    /// <summary>
    /// Defaults to 0 rather than Unknown, so a decoder that never sets it reports data from the
    /// first line.
    /// </summary>
    public int LineBegin;
    public int LineEnd = Unknown;
  }

  public abstract class Decoder {
    // Init decoder
		public abstract void Init(string[] lines, int index);

    // Find start
    public abstract bool FindStart(DecoderFileInfo info);

    // Decode
    public abstract void Decode(DecoderFileInfo info, Stream streamOut);

		public abstract string GetName();

    // Static Methods

    public static Decoder GetDecoderByName(string name) {
      if (name == "yenc")
        return new YEnc();
      if (name == "uudecode")
        return new Uudecode();
      if (name == "mime")
        return new MimeDecoder();
      if (name == "binhex")
        return new BinHex();
      if (name == "bnews")
        return new BNews();
      if (name == "text")
        return new TextDecoder();
			return null;
    }

    public static Decoder FindDecoder(string[] lines, DecoderFileInfo info) {
      // Order decides which format wins when several match. The same info object is shared by
      // every attempt, so fields set by a decoder that then fails stay visible to the next one.
      Decoder[] dec = new Decoder[] { new YEnc(), new Uudecode(), new MimeDecoder(), new BinHex(), new BNews() };
      foreach (Decoder d in dec) {
        d.Init(lines, 0);
        if (d.FindStart(info))
          return d;
      }
      return null;
    }

  }
}
