/*
 * Wraps a 16-byte MD5 digest as a value compared by content. Computes such digests for a whole
 * file, for its first 16 KiB, or for any stream, optionally reporting read progress.
 */
using System;
using NntpApp.util;

namespace NntpApp.par
{
	public class MD5Hash
	{
		public byte[] Data;
		private int hash;
		
		public MD5Hash(byte[] data)
		{
			this.Data = data;
			this.hash = CalcHash(data);
		}
		
		public override string ToString()
		{
			// Prints the folded hash code in hex, not the full digest.
			return Convert.ToString(GetHashCode(), 16); 
		}
		
		public override int GetHashCode()
		{
			return hash;
		}
		
		/// <summary>
		/// Folds the bytes into an int by XOR, shifting byte i by (i % 4) * 8 bits; bytes 01 02 03
		/// 04 05 give 0x04030201 ^ 0x05 = 0x04030204.
		/// </summary>
		private int CalcHash(byte[] data)
		{
			int k = 0;
			for (int i = 0; i < data.Length; i++) {
				int offset = (i % 4) * 8;
				k = k ^ ((data[i] & 0xFF) << offset);
			}
			return k;
		}
		
		public override bool Equals(object obj)
		{
			MD5Hash other = obj as MD5Hash;
			if (other == null || other.GetHashCode() != GetHashCode()) return false;
			if (Data.Length != other.Data.Length) return false;
			for (int i = 0; i < Data.Length; i++) if (Data[i] != other.Data[i]) return false;
			return true;
		}
		
		/// <summary>
		/// The parameters are typed object, so the null tests compare references instead of
		/// recursing into the overloaded operators.
		/// </summary>
		private static bool EqualsNull(object a, object b)
		{
			if (a == null) return b == null;
			if (b == null) return false;
			return a.Equals(b);
		}
		
		public static bool operator == (MD5Hash a, MD5Hash b)
		{
			return EqualsNull(a, b);
		}
		
		public static bool operator != (MD5Hash a, MD5Hash b)
		{
			return !EqualsNull(a, b);
		}
	}
	
	public class MD5Util
	{
		private MD5Util()
		{
		}
		
		public static MD5Hash GetHashForFile(string path)
		{
			return GetHashForFile(path, -1, null);
		}
		
		public static MD5Hash GetHashForFile(string path, ProgressStatus progress)
		{
			return GetHashForFile(path, -1, progress);
		}
		
		public static MD5Hash GetHash16kForFile(string path)
		{
			return GetHashForFile(path, 16 * 1024, null);
		}
		
		private static MD5Hash GetHashForFile(string path, int len, ProgressStatus progress)
		{
			System.IO.Stream stream = System.IO.File.OpenRead(path);
			try {
				if (progress != null) {
					long file_length;
					// A length of -1 means the whole file, so progress is measured against the
					// file's size; otherwise it is measured against len.
					if (len == -1) {
						file_length = new System.IO.FileInfo(path).Length;
					}
					else file_length = len;
					stream = new ReadProgressStream(stream, progress, file_length);
				}
				return GetHashForStream(stream, len);
			}
			finally {
				stream.Close();
			}
		}
		
		public static MD5Hash GetHashForStream(System.IO.Stream stream, int len)
		{
			// ReadLimitStream caps the bytes hashed at len; with -1, hashing runs to the end of
			// the stream.
			if (len != -1)
				stream = new NntpApp.util.ReadLimitStream(stream, len, false);
			stream = new System.IO.BufferedStream(stream, 256*1024);
			System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
			byte[] b = md5.ComputeHash(stream);
			return new MD5Hash(b);
		}
	}
}
