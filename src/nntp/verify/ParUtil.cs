/*
 * Static helpers that read a little-endian 64-bit integer or raw bytes from a stream, one byte at
 * a time.
 */
using System.IO;

namespace NntpApp.nntp.verify
{
	public class ParUtil
	{
		private ParUtil()
		{
		}

		/// <summary>
		/// The byte read at shift i lands at bit i, so the first byte becomes the lowest.
		/// </summary>
		public static long ReadQWord(Stream stream)
		{
			long val = 0;
			for (int i=0; i<64; i+=8)
			{
				val |= (long)stream.ReadByte() << i;
			}
			return val;
		}

		public static byte[] ReadByteArray(Stream stream, int len)
		{
			byte[] arr = new byte[len];
			for(int i=0; i<len; i++)
			{
				arr[i] = (byte)stream.ReadByte();
			}
			return arr;
		}
	}
}
