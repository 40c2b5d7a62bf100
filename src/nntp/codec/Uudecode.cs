/*
 * Decodes uuencoded article data. FindStart looks within 100 lines for a "begin" header, or for
 * later parts a full data line; Decode turns lines into bytes until "end", a "--" line or an
 * undecodable line, and records where it stopped.
 */
using System;
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp.codec
{
	public class Uudecode : Decoder
	{
		// char lookup, using shifts
		private static int[] lookup_0 = InitLookup(18);
		private static int[] lookup_1 = InitLookup(12);
		private static int[] lookup_2 = InitLookup(6);
		private static int[] lookup_3 = InitLookup(0);
		
		private string[] lines;
		private int index;

		private byte[] tmpOut = new byte[256];

		public Uudecode()
		{
		}
		
		public override string GetName()
		{
			return "uudecode";
		}

		public override void Init(string[] lines, int index)
		{
			this.lines = lines;
			this.index = index;
		}

		public override bool FindStart(DecoderFileInfo info)
		{
			int startIndex = index;
			string filename = null;
			int max = Math.Min(lines.Length, index + 100);
			while (index < max) {
				string line = lines[index];
				if (IsUuencodeBegin(line, out filename)) {
					info.FileName = SecurityUtil.CheckFilename(filename, true);
					info.LineBegin = index;
					index++;
					return true;
				}
				index++;
			}
			// Continuation parts have no header, so the window is rescanned for a line starting
			// with 'M' and longer than 50 characters, a full 45-byte line; index stays on it so it
			// is decoded too.
			if (info.PartIndex > 1) {
				index = startIndex;
				while (index < max) {
					string line = lines[index];
					if (StringUtil.IsNotEmpty(line) && line.StartsWith("M") && line.Length > 50) {
						info.LineBegin = index;
						return true;
					}
					index++;
				}
			}
			return false;
		}

		public override void Decode(DecoderFileInfo info, Stream stream)
		{
			for (; index < lines.Length; index++) {
				string line = lines[index];
				if (line.StartsWith("--"))
					// uuencoding may be preceeded by some text. end of text.
					break;
				
				if (StringUtil.IsEmpty(line))
					// some uuencodings contains blank lines in the middle of data.
					continue;

				if (IsUuencodeEnd(line))
					break;
				
				if (!DecodeLineNew(stream, line))
					break;
			}
			info.LineEnd = index;
		}

		private static int[] InitLookup(int bitOff) {
			int[] lu = new int[256];
			for (int i = 0; i < 256; i++) 
				lu[i] = -1;
			for (int i = 0; i < 64; i++) 
				lu[i + 32] = i << bitOff;
			lu[96] = 0;
			return lu;
		}

		private bool DecodeLineNew(Stream stream, string line) {
			if (StringUtil.IsEmpty(line))
				return true;

			int len = Decode(line, 0);
			if (len == -1)
				return false;

			// The line needs the length character plus four characters per three bytes, rounded
			// up: for 45 bytes, 1 + 182/3 = 61 characters.
			if (line.Length < 1 + (len * 4 + 2) / 3)
				return false;
			
			int outCount = 0, linePos = 1;
			for (; len >= 3; len -= 3) {
				int w = lookup_0[(int)line[linePos++]] | lookup_1[(int)line[linePos++]]
					| lookup_2[(int)line[linePos++]] | lookup_3[(int)line[linePos++]];
				if (w == -1)
					return false;
				tmpOut[outCount++] = (byte)(w >> 16);
				tmpOut[outCount++] = (byte)(w >> 8);
				tmpOut[outCount++] = (byte)(w);
			}
			if (len > 0) { 
				// 1-2 bytes left
				int w = lookup_0[(int)line[linePos++]];
				w |= lookup_1[(int)line[linePos++]];
				if (len >= 2)
					w |= lookup_2[(int)line[linePos++]];
				if (len == 3)
					w |= lookup_3[(int)line[linePos++]];
				if (w == -1)
					// invalid data
					return false;
				tmpOut[outCount++] = (byte)(w >> 16);
				if (len >= 2)
					tmpOut[outCount++] = (byte)(w >> 8);
				if (len >= 3)
					tmpOut[outCount++] = (byte)(w);
			}
			stream.Write(tmpOut, 0, outCount);
			return true;
		}
		
		private static int Decode(string line, int idx) {
			if (idx >= line.Length)
				return 0;
			char ch = line[idx];
			// A char below 32 wraps to a large value and takes the invalid branch; backtick gives
			// 64, a zero-length line.
			ch -= (char)0x20;

			if (ch < 0 || ch >= 0x40) {
				if (ch == 64) // @
					// valid end
					return 0;
				// other invalid character, may be a yenc block that is being read
				return -1;
			}
			return ch;
		}

		private static bool IsUuencodeBegin(string line, out string filename) {
			filename = null;
			if (!line.StartsWith("begin "))
				return false;
			int off = "begin ".Length;
			// "begin 644 a.bin" passes: octal digits at offsets 6 to 8, a space at 9 and at least
			// one character after it.
			if (off + 4 >= line.Length)
				return false;
			if (!isOctal(line[off])    || !isOctal(line[off + 1])
			    || !isOctal(line[off + 2]) ||line[off + 3] != ' ')
				return false;
			filename = line.Substring(off + 4).Trim();
			return true;
		}

		private static bool IsUuencodeEnd(string line) {
			return line == "end";
		}

		private static bool isOctal(char ch) {
			return ch >= '0' && ch <= '7';
		}
	}
}
