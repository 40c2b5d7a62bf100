/*
 * Reads PAR2 packets from a seekable stream. Each GetNextPacket call scans for the magic sequence
 * and parses the 64-byte header. It then checks the packet MD5 and lets the type-specific subclass
 * parse the body through the Get helpers. Validation and retries seek back to the body start, and
 * success seeks to the packet end. The static helpers open a file, collect its packets and group
 * them by recovery set ID.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using NntpApp.util;

namespace NntpApp.par
{
	/// <summary>
	/// PAR2 document specification: http://parchive.sourceforge.net/docs/specifications/parity-volume-spec/article-spec.html
	/// </summary>
	public class Par2Reader
	{
		private Stream stream;
		/// <summary>
		/// Stays true until the first magic sequence is matched; while it is true, FindPacketStart
		/// gives up on the first mismatching byte instead of skipping junk.
		/// </summary>
		private bool firstPacket;

		public Par2Reader(Stream stream)
		{
			this.stream = stream;
			firstPacket = true;
		}

		public static List<Par2Packet> ReadPacketsFromFile(string parfile, MD5Hash recoverySetID)
		{
			List<Par2Packet> packets = new List<Par2Packet>();

			Stream filestream = File.OpenRead(parfile);
			try
			{
				Stream bufferedstream = new BufferedStream(filestream);
				Par2Reader reader = new Par2Reader(bufferedstream);
				while (true)
				{
					Par2Packet p = reader.GetNextPacket();
					if (p == null)
						break;
					// Collection stops at the first packet of another set rather than skipping it.
					if (recoverySetID != null && p.RecoverySetID != recoverySetID)
						break;
					packets.Add(p);
				}
				bufferedstream.Close();
			}
			finally
			{
				filestream.Close();
			}
			return packets;
		}

		public static MD5Hash GetRecoverySetID(string parfile)
		{
			// Only the first valid packet decides the set ID; null means no packet was found.
			Stream filestream = new BufferedStream(File.OpenRead(parfile));
			try
			{
				Par2Reader reader = new Par2Reader(filestream);
				Par2Packet p = reader.GetNextPacket();
				if (p == null)
					return null;
				return p.RecoverySetID;
			}
			finally
			{
				filestream.Close();
			}
		}

		public static List<Par2Packet> FilterRecoverySetID(List<Par2Packet> packets, MD5Hash recoverySetID)
		{
			List<Par2Packet> list = new List<Par2Packet>();
			foreach (Par2Packet p in packets)
				if (p.RecoverySetID == recoverySetID)
					list.Add(p);
			return list;
		}

		public static MD5Hash GetRecoverySetID(List<Par2Packet> packets)
		{
			if (packets.Count == 0)
				return null;
			return packets[0].RecoverySetID;
		}

		/// <summary>Read next packet from the stream.</summary>
		/// <returns>next packet, or null on end of file</returns>
		public Par2Packet GetNextPacket()
		{
			bool searching;
			Par2Packet packet;
			for (;;)
			{
				// Only the first attempt of a fresh reader is non-searching; every later attempt
				// scans past junk.
				searching = !firstPacket;
				if (!FindPacketStart(searching))
					return null;
				firstPacket = false;
				try
				{
					packet = ReadPacketHeader();
				}
				catch (EndOfStreamException)
				{
					return null;
				}
				if (!IsPacketValid(packet))
				{
					// A bad length or hash resumes scanning just after the header, so a magic
					// sequence inside the rejected bytes can still be found.
					stream.Seek(packet.OffsetBody, SeekOrigin.Begin);
					searching = true;
					continue;
				}

				stream.Seek(packet.OffsetBody, SeekOrigin.Begin);
				// Read consumes the body through the Get helpers and clears Valid to reject it,
				// which sends the loop back to scanning from the body start.
				packet.Read(this);
				if (packet.Valid)
				{
					break;
				}
				stream.Seek(packet.OffsetBody, SeekOrigin.Begin);
			}
			// Seeking to the end keeps the next call aligned however much of the body Read
			// consumed; a recovery slice reads only 4 bytes.
			stream.Seek(packet.OffsetEnd, SeekOrigin.Begin);
			return packet;
		}

		// read packet header after "PAR2\0PKT".
		private Par2Packet ReadPacketHeader()
		{
			long length = GetLong();
			MD5Hash hash = GetMD5Hash();
			MD5Hash recoveryID = GetMD5Hash();
			string type = GetAsciiStringWithNUL(16);
			Par2Packet packet = Par2Packet.New(type);
			// Magic 8 + length 8 + hash 16 + set ID 16 + type 16 = 64 bytes, so the packet starts
			// 64 bytes before the current position.
			packet.Offset = stream.Position - Par2Packet.LengthHeader;
			packet.Length = length;
			packet.PacketHash = hash;
			packet.RecoverySetID = recoveryID;
			packet.PacketType = type;
			return packet;
		}

		private bool IsPacketValid(Par2Packet packet)
		{
			if (packet.Length < Par2Packet.LengthHeader)
				return false;   // cannot compare hash
			if (packet.Length > stream.Length - packet.Offset)
				return false;   // packet extends beyond end of stream

			MD5 md5computer = MD5.Create();
			// The hash covers bytes 32 to the end: a 100-byte packet at offset 0 hashes bytes
			// 32..99, 68 bytes.
			stream.Seek(packet.Offset + Par2Packet.LengthHeader/2, SeekOrigin.Begin);
			byte[] hashActual = md5computer.ComputeHash(new ReadLimitStream(stream, packet.Length - Par2Packet.LengthHeader/2, false));
			for (int i = 0; i < hashActual.Length; i++)
				if (hashActual[i] != packet.PacketHash.Data[i])
					return false;
			return true;
		}

		private bool FindPacketStart(bool search)
		{
			// Counts how many magic bytes have matched so far.
			int pos = 0;
			for (;;)
			{
				int d = stream.ReadByte();
				if (d == -1)
					return false;
				if (d == Par2Packet.PacketMagicSequence[pos])
				{
					pos++;
					if (pos >= Par2Packet.PacketMagicSequence.Length)
						return true;
				}
				else
				{
					pos = 0;
					if (!search)
						return false;
				}
			}
		}


		public MD5Hash GetMD5Hash()
		{
			return new MD5Hash(GetByteArray(16));
		}

		public byte[] GetByteArray(int len)
		{
			byte[] array = new byte[len];
			for (int i = 0; i < len; i++)
			{
				int b = Get();
				array[i] = (byte) b;
			}
			return array;
		}

		/// <summary>Return bytes upto nul-char from buffer. consume len bytes from buffer.</summary>
		public string GetAsciiString(int len)
		{
			StringBuilder sb = new StringBuilder();
			while (len > 0)
			{
				len--;
				// Stops at the first NUL, but the next loop still consumes the rest: len 8 with
				// "ab\0..." returns "ab" and reads 8 bytes.
				int b = Get();
				if (b == 0)
				{
					break;
				}
				sb.Append((char) b);
			}
			for (; len > 0; Get()) len--;
			return sb.ToString();
		}

		/// <summary>Return bytes as string,possibly including nul-char. consume len bytes from buffer.</summary>
		public string GetAsciiStringWithNUL(int len)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < len; i++)
				sb.Append((char) Get());
			return sb.ToString();
		}

		/// <summary>Return 64bit-unsigned integer value. consume 8 bytes from buffer.</summary>
		public long GetLong()
		{
			// Little-endian: bytes 01 02 00 00 00 00 00 00 give 0x0201 = 513.
			long h = 0;
			for (int i = 0; i < 8*8; i += 8)
				h |= (((long) Get()) << i);
			return h;
		}

		/// <summary>Return 32bit-unsigned integer value. consume 4 bytes from buffer.</summary>
		public int GetInt()
		{
			// Same little-endian order; a last byte of 0x80 or more makes the result negative.
			int h = 0;
			for (int i = 0; i < 4*8; i += 8)
				h |= Get() << i;
			return h;
		}

		/// <summary>Return one byte from buffer . consume 1 byte.</summary>
		public int Get()
		{
			int b = stream.ReadByte();
			// GetNextPacket turns this into null only while reading the header.
			if (b == -1) throw new EndOfStreamException();
			return b;
		}
	}
}
