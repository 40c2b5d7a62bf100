/*
 * Checks RpcStream in both directions. Replies can be read through gzip, and strings are read
 * either inline or as a back reference to an earlier string. Requests are written behind a
 * two-byte prefix and scrambled with a rolling 20-byte table.
 */
using System.IO;
using System.Text;
using Ionic.Zlib;
using NntpApp.nntp.server;
using Xunit;

namespace NntpApp.Tests
{
	public class RpcStreamTests
	{
		static byte[] Gzip(byte[] data)
		{
			MemoryStream ms = new MemoryStream();
			// leaveOpen is true, so disposing the GZipStream writes the gzip trailer but leaves ms
			// readable.
			using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
				gz.Write(data, 0, data.Length);
			return ms.ToArray();
		}

		/// <summary>
		/// An inline string: a 0 marker byte, a 4-byte big-endian UTF-8 byte length, then the
		/// bytes.
		/// </summary>
		static void PutString(BinaryWriter w, string s)
		{
			byte[] b = Encoding.UTF8.GetBytes(s);
			w.Write((byte)0);
			w.Write(new byte[] { (byte)(b.Length >> 24), (byte)(b.Length >> 16), (byte)(b.Length >> 8), (byte)b.Length });
			w.Write(b);
		}

		[Fact]
		public void GzipReplyWithStringBackReference()
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter w = new BinaryWriter(reply);
			w.Write((byte)1);
			PutString(w, "alt.binaries.sample");
			PutString(w, "other");
			// Marker 1 with index 1 refers back to a string already read; here it resolves to the
			// first one, "alt.binaries.sample".
			w.Write((byte)1);
			w.Write(new byte[] { 0, 0, 0, 1 });
			RpcStream rpc = new RpcStream(new MemoryStream(Gzip(reply.ToArray())));
			rpc.EnableGZipCompression = true;

			Assert.Equal(1, rpc.GetByte());
			Assert.Equal("alt.binaries.sample", rpc.GetString());
			Assert.Equal("other", rpc.GetStringA());
			Assert.Equal("alt.binaries.sample", rpc.GetString());
		}

		[Fact]
		public void BackReferenceToAnUnknownStringIsAnError()
		{
			// Marker 1 with index 9 on a stream that has read no strings has nothing to resolve,
			// so GetString throws.
			MemoryStream reply = new MemoryStream(new byte[] { 1, 0, 0, 0, 9 });
			RpcStream rpc = new RpcStream(reply);
			Assert.Equal("Internal error (string compression)", Assert.Throws<System.Exception>(() => rpc.GetString()).Message);
		}

		[Fact]
		public void RequestIsPrefixedAndScrambled()
		{
			MemoryStream sent = new MemoryStream();
			RpcStream rpc = new RpcStream(sent);
			rpc.SendString("ab");
			rpc.SendInt(7);
			rpc.Flush();

			byte[] data = sent.ToArray();
			// The first two bytes are sent as they are, outside the scrambling.
			Assert.Equal(new byte[] { 0xFF, 0x01 }, new byte[] { data[0], data[1] });
			byte[] table = new byte[20];
			byte[] plain = new byte[data.Length - 2];
			for (int i = 0; i < plain.Length; i++)
			{
				// Each byte is XORed with table slot i % 20, and the plain byte is then added into
				// that slot, so byte 20 depends on plain byte 0.
				plain[i] = (byte)(data[i + 2] ^ table[i % 20]);
				table[i % 20] += plain[i];
			}
			// Plain request: a big-endian length of 2, each character as two big-endian bytes,
			// then the int 7 as four big-endian bytes.
			Assert.Equal(new byte[] { 0, 0, 0, 2, 0, (byte)'a', 0, (byte)'b', 0, 0, 0, 7 }, plain);
		}
	}
}
