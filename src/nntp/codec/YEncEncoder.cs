/*
 * Encodes a file as yEnc text, whole or in parts numbered from 1. SetLinesPerPart fixes the part
 * size at lines times 128 bytes and the part count; each Encode call writes a header, the encoded
 * bytes and a trailer whose CRC32 comes from a second read of the same range, returning the bytes
 * encoded.
 */
using System;
using System.IO;
using System.Text;
using NntpApp.nntp.verify;
using NntpApp.util;

namespace NntpApp.nntp.codec
{
	public class YEncEncoder
	{
		public string Filename;

		private string srcFile;
		private int linesPerPart;
		private long bytesPerPart;
		private int numberOfParts;
		private long fileSize;
		private int lineSize = 128;

		public YEncEncoder(string srcFile)
		{
			this.srcFile = srcFile;
			this.fileSize = new FileInfo(srcFile).Length;
			this.Filename = FileNameUtil.GetFilenameWithoutFolder(srcFile);
			SetLinesPerPart(2500);
		}

		/// <summary>
		/// The count is rounded up: the default 2500 lines make 320000-byte parts, so a
		/// 1000000-byte file gives (1000000 + 319999) / 320000 = 4; an empty file gives 0 and takes
		/// the single-part path.
		/// </summary>
		public void SetLinesPerPart(int linesPerPart)
		{
			this.linesPerPart = linesPerPart;
			this.bytesPerPart = linesPerPart * lineSize;
			this.numberOfParts = (int) ((fileSize + bytesPerPart - 1) / bytesPerPart);
		}

		public int GetNumberOfParts()
		{
			return this.numberOfParts;
		}

		public long Encode(int part, Stream streamOut)
		{
			// For best compatibility:
			// - name is last
			// - pcrc32 is last on =yend
			if (numberOfParts <= 1) {
				Write(streamOut, "=ybegin line=" + lineSize + " size=" + fileSize + " name=" + Filename + "\r\n");
				Encode(0, (int) fileSize, streamOut);
				string crc = GetCRC(0, fileSize);
				Write(streamOut, "\r\n=yend size=" + fileSize + " crc32=" + crc + "\r\n");
				return fileSize;
			}
			Write(streamOut, "=ybegin part=" + part + " line=" + lineSize + " size=" + fileSize + " name=" + Filename + "\r\n");
			// Part 4 of that file spans offsets 960000 to 1000000, 40000 bytes, and its =ypart
			// line says begin=960001 end=1000000 in 1-based positions.
			long offset = (part - 1) * bytesPerPart;
			long size = Math.Min(part * bytesPerPart, fileSize);
			long partSize = size - offset;
			
			Write(streamOut, "=ypart begin=" + (offset + 1) + " end=" + size + "\r\n");
			Encode(offset, (int) partSize, streamOut);
			string partCrc = GetCRC(offset, partSize);
			Write(streamOut, "\r\n=yend size=" + partSize + " pcrc32=" + partCrc + "\r\n");
			return partSize;
		}
		
		private void Write(Stream stream, string line) {
			byte[] buf = new ASCIIEncoding().GetBytes(line);
			stream.Write(buf, 0, buf.Length);
		}
		
		private string GetCRC(long offBegin, long size) {
			CRC32 crc = new CRC32();
			Stream stream = File.OpenRead(srcFile);
			try {
				stream.Seek(offBegin, SeekOrigin.Begin);
				byte[] buf = new byte[4*1024];
				while (size > 0) {
					int r = stream.Read(buf, 0, (int) Math.Min(buf.Length, size));
					if (r <= 0)
						// (shouldn't happen)
						// eof
						break;
					crc.Update(buf, 0, r);
					size -= r;
				}
			} finally {
				stream.Close();
			}
			// Written as hex digits left-padded with zeros to eight characters.
			string s = Convert.ToString(crc.GetCRC(), 16);
			if (s.Length < 8)
				s = s.PadLeft(8, '0');
			return s;
		}
		
		private void Encode(long offset, int left, Stream streamOut)
		{
			Stream inStream = new BufferedStream(File.OpenRead(srcFile));
			try {
				inStream.Seek(offset, SeekOrigin.Begin);
				
				int lineCnt = 0;
				for (; left > 0; left--) {
					// lineCnt counts output characters including escapes; CRLF goes before the
					// next byte once it reaches 128.
					if (lineCnt >= lineSize) {
						streamOut.WriteByte(13);
						streamOut.WriteByte(10);
						lineCnt = 0;
					}
					byte b = (byte) inStream.ReadByte();
					b += (byte) 42;
					
					// The byte sum wraps; results NUL, LF, CR and '=' are written as '=' followed
					// by the value plus 64.
					switch (b) {
						case 0x00:      // Null Char
						case 0x0A:      // Line Feed
						case 0x0D:      // Carriage Return
						case 0x3D:      // Equal Sign
							streamOut.WriteByte(0x3d);
							lineCnt++;
							b += 0x40;
							break;
						default:
							break;
					}
					// A line starting with '.' gets a second '.', since NNTP ends an article at a
					// lone dot and strips one leading dot from other lines.
					if (lineCnt == 0 && b == '.')
						// Byte-stuffing
						streamOut.WriteByte(0x2e);
					streamOut.WriteByte(b);
					lineCnt++;
				}
			} finally {
				inStream.Close();
			}
		}
		
		/// <summary>
		/// Buffer form of the same escaping without line breaks or dot-stuffing; it returns the
		/// bytes written, up to twice lenIn, so bufOut must be that large.
		/// </summary>
		private int Encode(byte[] bufIn, int offIn, int lenIn, byte[] bufOut) {
			int offOut = 0;
			
			while (--lenIn >= 0) {
				byte b = bufIn[offIn++];
				b += 42;
				switch (b) {
					case 0x00:      // Null Char
					case 0x0A:      // Line Feed
					case 0x0D:      // Carriage Return
					case 0x3D:      // Equal Sign
						bufOut[offOut++] = 0x3d;
						b += 0x40;
						break;
					default:
						break;
				}
				bufOut[offOut++] = b;
			}
			return offOut;
		}
	}
}
