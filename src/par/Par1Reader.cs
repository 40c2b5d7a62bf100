/*
 * Parses a PAR version 1 volume from a seekable stream. It reads the fixed little-endian header
 * and checks the MD5 of everything after the first 32 bytes against the stored hash. When a file
 * list is present, it then reads one entry per file. ReadFile does this for a path and turns any
 * failure into null.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.par
{
	public class Par1Reader
	{
		private Stream stream;
		
		public Par1Reader(Stream stream)
		{
			this.stream = stream;
		}
		
		public static Par1File ReadFile(string file, MD5Hash recoverySetID)
		{
			try {
				Stream s = File.OpenRead(file);
				try {
					Stream bs = new BufferedStream(s);
					Par1Reader parser = new Par1Reader(bs);
					Par1File par1 = parser.Parse(recoverySetID);
					return par1;
				}
				finally {
					s.Close();
				}
			}
			catch (Exception) {
				return null;
			}
		}
		
		public Par1File Parse(MD5Hash recoverySetID)
		{
			string magic = GetAsciiStringWithNUL(8);
			if (magic != "PAR\0\0\0\0\0") return null;
			Par1File file = new Par1File();
			file.Version = GetLong();
			MD5Hash expected = GetMD5Hash();
			file.RecoverySetID = GetMD5Hash();
			// A null recoverySetID accepts a volume from any set.
			if (recoverySetID != null && file.RecoverySetID != recoverySetID) return null;
			file.VolumeNumber = (int)GetLong();
			file.NumberOfFiles = (int)GetLong();
			long fileListOffset = GetLong();
			long fileListSize = GetLong();
			bool isControl = (fileListOffset > 0) && (fileListSize > 0);
			file.DataOffset = GetLong();
			file.DataSize = GetLong();
			file.IsData = (file.DataOffset > 0) && (file.DataSize > 0);
			
			// Offset 32 skips the magic, the version and the stored hash (8 + 8 + 16 bytes), so
			// the hash covers everything from the set ID to the end of the file.
			stream.Position = 32;
			MD5Hash actual = MD5Util.GetHashForStream(stream, -1);
			if (actual != expected) return null;

			if (isControl) {
				stream.Seek(fileListOffset, SeekOrigin.Begin);
				int sliceNumber = 0;
				file.FileDescriptions = new List<FileDescription>();
				for (int i = 0; i < file.NumberOfFiles; i++) {
					FileDescription entry = new FileDescription();
					long len = GetLong();
					long status = GetLong();
					entry.FileLength = GetLong();
					entry.FileHash = GetMD5Hash();
					entry.FileHash16K = GetMD5Hash();
					// Each entry's length includes 56 bytes of fixed fields (three longs and two
					// 16-byte hashes); the rest is the name in UTF-16LE, two bytes per character.
					entry.FileName = GetUnicodeString((int)(len - 56) / 2);
					entry.FileNameOriginal = entry.FileName;
					entry.IsRecoverable = (status & 0x1) != 0;
                    // Only recoverable files get slice numbers, counted in list order: statuses
                    // recoverable, not, recoverable give 0, none, 1.
                    if (entry.IsRecoverable) {
						entry.SliceStartNumber = sliceNumber++;
					}
					file.FileDescriptions.Add(entry);
				}
			}
			return file;
		}
		
		private MD5Hash GetMD5Hash()
		{
			return new MD5Hash(GetByteArray(16));
		}
		
		private byte[] GetByteArray(int len)
		{
			byte[] buf = new byte[len];
			for (int i = 0; i < len; i++) {
				int c = Get();
				buf[i] = (byte)c;
			}
			return buf;
		}
		
		private string GetAsciiString(int len)
		{
			StringBuilder buffer = new StringBuilder();
			while (len > 0) {
				--len;
				int c = Get();
				if (c == 0) {
					while (len > 0) {
						--len;
						Get();
					}
					break;
				}
				buffer.Append((char)c);
			}
			return buffer.ToString();
		}
		
		private string GetUnicodeString(int len)
		{
			StringBuilder buffer = new StringBuilder();
			for (int i = 0; i < len; i++) {
				int c0 = Get() & 0xFF;
				int c1 = Get() & 0xFF;
				int c = c0 | (c1 << 8);
				buffer.Append((char)c);
			}
			return buffer.ToString();
		}
		
		private string GetAsciiStringWithNUL(int len)
		{
			StringBuilder buffer = new StringBuilder();
			for (int i = 0; i < len; i++) {
				int c = Get();
				buffer.Append((char)c);
			}
			return buffer.ToString();
		}
		
		/// <summary>
		/// Reads eight bytes, least significant first; bytes 01 00 00 00 00 00 00 00 give 1.
		/// </summary>
		private long GetLong()
		{
			long l = 0;
			for (int i = 0; i < 8 * 8; i += 8) {
				l |= ((long)Get()) << i;
			}
			return l;
		}

		private int GetInt()
		{
			int l = 0;
			for (int i = 0; i < 4 * 8; i += 8) {
				l |= Get() << i;
			}
			return l;
		}
		
		private int Get()
		{
			int b = stream.ReadByte();
			// The end of the data throws instead of returning -1, so truncated input stops
			// parsing.
			if (b == -1) throw new EndOfStreamException();
			return b;
		}
	}
}
