// Stand-in for the maker's RPC server: the wire format (requests scrambled by the client, replies
// big-endian, gzip'ed when the call asks for it).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZalraDorStub
{
	/// <summary>
	/// Reads a client's requests: a 0xFF 0x01 header once, then every byte undone from the client's
	/// rolling 20-byte table.
	/// </summary>
	public class RequestReader
	{
		private Stream stream;
		private byte[] table = new byte[20];
		private int tableIndex;

		public RequestReader(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>
		/// Reads the unscrambled 0xFF 0x01 header the client sends once; false when the client
		/// closed the connection without sending anything.
		/// </summary>
		public bool ReadHeader()
		{
			int b1 = stream.ReadByte();
			if (b1 < 0)
				return false;
			int b2 = stream.ReadByte();
			if (b1 != 0xff || b2 != 0x01)
				throw new IOException("Not an RPC client");
			return true;
		}

		/// <summary>
		/// Running out of data raises EndOfStreamException: the client has closed the connection.
		/// </summary>
		private int In()
		{
			int b = stream.ReadByte();
			if (b < 0)
				throw new EndOfStreamException();
			byte plain = (byte)(b ^ table[tableIndex]);
			table[tableIndex] += plain;
			tableIndex = (tableIndex + 1) % table.Length;
			return plain;
		}

		public int GetInt()
		{
			return (In() << 24) | (In() << 16) | (In() << 8) | In();
		}

		public long GetLong()
		{
			long val = 0;
			for (int i = 0; i < 8; i++)
				val = (val << 8) | (long)In();
			return val;
		}

		public bool GetBool()
		{
			return In() != 0;
		}

		/// <summary>
		/// Two bytes per char.
		/// </summary>
		public string GetString()
		{
			int length = GetInt();
			CheckLength(length);
			StringBuilder b = new StringBuilder(length);
			for (int i = 0; i < length; i++)
				b.Append((char)((In() << 8) | In()));
			return b.ToString();
		}

		/// <summary>
		/// One byte per char.
		/// </summary>
		public string GetStringA()
		{
			int length = GetInt();
			CheckLength(length);
			StringBuilder b = new StringBuilder(length);
			for (int i = 0; i < length; i++)
				b.Append((char)In());
			return b.ToString();
		}

		/// <summary>
		/// [A group]* as the client's SendGroupNames writes it.
		/// </summary>
		public List<string> GetGroupList()
		{
			List<string> groups = new List<string>();
			while (GetBool())
				groups.Add(GetStringA());
			return groups;
		}

		public List<long> GetLongList()
		{
			List<long> list = new List<long>();
			while (GetBool())
				list.Add(GetLong());
			return list;
		}

		private static void CheckLength(int length)
		{
			if (length < 0 || length > 1024 * 1024)
				throw new IOException("Invalid string length: " + length);
		}
	}

	/// <summary>
	/// Collects one reply; strings always go out in full (B false, I length, UTF-8), never as a
	/// back-reference.
	/// </summary>
	public class ReplyWriter
	{
		public const byte ResultError = 0;
		public const byte ResultOK = 1;

		private MemoryStream buffer = new MemoryStream();

		public void Byte(int b)
		{
			buffer.WriteByte((byte)b);
		}

		public void Int(int i)
		{
			Byte(i >> 24);
			Byte(i >> 16);
			Byte(i >> 8);
			Byte(i);
		}

		public void Long(long val)
		{
			for (int i = 56; i >= 0; i -= 8)
				Byte((int)(val >> i));
		}

		public void Bool(bool val)
		{
			Byte(val ? 1 : 0);
		}

		public void Date(DateTime date)
		{
			Long(date.Ticks);
		}

		public void String(string str)
		{
			Bool(false);
			Bytes(Encoding.UTF8.GetBytes(str ?? string.Empty));
		}

		public void Bytes(byte[] data)
		{
			Int(data.Length);
			buffer.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Sends the reply as one gzip member when the call asked for compression.
		/// </summary>
		public void SendTo(Stream stream, bool compress)
		{
			byte[] data = buffer.ToArray();
			if (compress)
			{
				MemoryStream packed = new MemoryStream();
				using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress, true))
					gzip.Write(data, 0, data.Length);
				data = packed.ToArray();
			}
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}
	}
}
