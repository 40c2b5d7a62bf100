using System;
using System.Text;
using System.Security.Cryptography;

namespace NntpApp.par
{
	/// <summary>
	/// This class represents a PAR2 packet.
	/// This class is base class for actual packets.
	///
	/// PAR2 specification: http://parchive.sourceforge.net/docs/specifications/parity-volume-spec/article-spec.html
	/// </summary>
	public class Par2Packet
	{
		/// <summary>
		/// The length of packet header in bytes.
		/// This length also includes "packet magic code" and "length of packet".
		/// </summary>
		public const int LengthHeader = 64;

		/// <summary>
		/// Packet magic code = "PAR2\0PKT".
		/// </summary>
		public const string PacketMagicSequence = "PAR2\0PKT";

		/// <summary>Packet type = "PAR 2.0\0FileDesc".</summary>
		public const string TypeFileDescription = "PAR 2.0\0FileDesc";
		/// <summary>Packet type = "PAR 2.0\0Main\0\0\0\0".</summary>
		public const string TypeMain = "PAR 2.0\0Main\0\0\0\0";
		/// <summary>Packet type = "PAR 2.0\0Creator\0".</summary>
		public const string TypeCreator = "PAR 2.0\0Creator\0";
		/// <summary>Packet type = "PAR 2.0\0IFSC\0\0\0\0".</summary>
		public const string TypeIFSC = "PAR 2.0\0IFSC\0\0\0\0";
		/// <summary>Packet type = "PAR 2.0\0RecvSlic".</summary>
		public const string TypeRecoverySlice = "PAR 2.0\0RecvSlic";

		/// <summary>The position of the packet from the start of the archive.</summary>
		public long Offset;
		/// <summary>The length of the packet, includes length of header.</summary>
		public long Length;
		/// <summary>
		/// MD5 16 byte value.
		/// The MD5 hash of the packet excluding the first 32 bytes.
		/// Recovery Set ID and from the type field onwards.
		/// </summary>
		public MD5Hash PacketHash;
		/// <summary>MD5 16 byte value computed from body of 'Main' packet.</summary>
		public MD5Hash RecoverySetID;
		/// <summary>Packet type. 16 byte null padded ascii string.</summary>
		public string PacketType;

		/// <summary>
		/// Set to false by Read when the body fails its size checks; GetNextPacket then skips the
		/// packet.
		/// </summary>
		public bool Valid = true;

		#region Constructor

		public Par2Packet()
		{
		}

		#endregion

		#region Property

		/// <summary>
		/// Negative when Length is below 64; readers must reject such packets before using this.
		/// </summary>
		public long LengthBody { get { return Length - LengthHeader; } }
		public long OffsetBody { get { return Offset + LengthHeader; } }
		public long OffsetEnd { get { return Offset + Length; } }

		#endregion

		#region Method

		public virtual void Read(Par2Reader reader)
		{
		}

		public override string ToString()
		{
			return PacketType + ", size=" + Length;
		}

		/// <summary>
		/// Unknown types still yield a base packet, so they are kept and listed instead of dropped.
		/// </summary>
		public static Par2Packet New(string packetType)
		{
			if (packetType == TypeFileDescription) return new Par2PktFileDescription();
			if (packetType == TypeMain) return new Par2PktMain();
			if (packetType == TypeIFSC) return new Par2PktIFSC();
			if (packetType == TypeRecoverySlice) return new Par2PktRecoverySlice();
			if (packetType == TypeCreator) return new Par2PktCreator();
			return new Par2Packet();
		}

		#endregion
	}

	public class Par2PktCreator : Par2Packet
	{
		public string Creator;

		public Par2PktCreator()
		{
		}

		public override void Read(Par2Reader reader)
		{
			// The body length is cast to int for the string read, so larger values are rejected
			// first.
			if (LengthBody < 0 || LengthBody > int.MaxValue)
			{
				Valid = false;
				return;
			}
			Creator = reader.GetAsciiString((int) LengthBody);
		}

		public override string ToString()
		{
			return base.ToString() + ", creator=" + Creator;
		}
	}

	public class Par2PktFileDescription : Par2Packet
	{
		public MD5Hash FileID;
		public MD5Hash FileHash;
		public MD5Hash FileHash16k;
		public long FileLength;
		public string FileName;

		public Par2PktFileDescription()
		{
		}

		public override void Read(Par2Reader reader)
		{
			// 56 bytes of fixed fields precede the name: three 16-byte hashes and an 8-byte
			// length.
			if (LengthBody - (16 + 16 + 16 + 8) > int.MaxValue)
			{
				Valid = false;
				return;
			}
			FileID = reader.GetMD5Hash();
			FileHash = reader.GetMD5Hash();
			FileHash16k = reader.GetMD5Hash();
			FileLength = reader.GetLong();
			FileName = reader.GetAsciiString((int) (LengthBody - (16 + 16 + 16 + 8)));
			// The name is read as one char per byte, then reinterpreted in case those bytes are
			// UTF-8.
			FileName = AutoDetectUTF8.Convert(FileName);
		}

		public override string ToString()
		{
			return base.ToString() + ", length=" + FileLength + ", name=" + FileName;
		}
	}

	public class Par2PktIFSC : Par2Packet
	{
		public MD5Hash FileID;
		public MD5Hash[] SliceMD5;
		public uint[] SliceCRC;

		public Par2PktIFSC()
		{
		}

		public override void Read(Par2Reader reader)
		{
			FileID = reader.GetMD5Hash();
			// Each slice entry is a 16-byte MD5 plus a 4-byte CRC, e.g. a 216-byte body gives
			// (216-16)/20 = 10 slices.
			int n = (int) ((LengthBody - 16) / 20);
			// Caps array allocation when a corrupt length passes the hash check.
			if (n < 0 || n > 1000000)
			{
				Valid = false;
				return;
			}
			SliceMD5 = new MD5Hash[n];
			SliceCRC = new uint[n];
			for (int i = 0; i < n; i++)
			{
				SliceMD5[i] = reader.GetMD5Hash();
				SliceCRC[i] = (uint) reader.GetInt();
			}
		}

		public override string ToString()
		{
			if (!Valid)
			{
				return base.ToString() + " (error)";
			}

			return base.ToString() + ", fileID=" + FileID.ToString() + ", slices=" + SliceMD5.Length;
		}
	}

	public class Par2PktMain : Par2Packet
	{
		public long SliceSize;
		public MD5Hash[] RecoveryFileIDs;
		public MD5Hash[] NonRecoveryFileIDs;

		public Par2PktMain()
		{
		}

		public override void Read(Par2Reader reader)
		{
			SliceSize = reader.GetLong();
			int nr = reader.GetInt();  // recovery file count
			if (nr > 10000 || nr < 0)
			{
				Valid = false;
				return;
			}
			// The body holds the slice size (8), the count (4) and 16 bytes per recovery ID; the
			// remainder must be whole 16-byte IDs, e.g. a 108-byte body with nr=4 leaves 32,
			// giving 2.
			int nn = (int) (LengthBody - 8 - 4 - 16*nr); // non recovery count
			if (nn%16 != 0)
			{
				Valid = false;
				return;
			}
			nn /= 16;
			if (nn > 10000 || nn < 0)
			{
				Valid = false;
				return;
			}

			RecoveryFileIDs = ReadHashes(reader, nr);
			NonRecoveryFileIDs = ReadHashes(reader, nn);
		}

		private MD5Hash[] ReadHashes(Par2Reader reader, int num)
		{
			MD5Hash[] hashes = new MD5Hash[num];
			for (int i = 0; i < num; i++) hashes[i] = reader.GetMD5Hash();
			return hashes;
		}

		public override string ToString()
		{
			if (!Valid) return base.ToString() + " (error)";
			return base.ToString() + ", sliceSize=" + SliceSize + ", recovery=" + RecoveryFileIDs.Length +
			       ", nonRecovery=" + NonRecoveryFileIDs.Length;
		}
	}

	public class Par2PktRecoverySlice : Par2Packet
	{
		public int Exponent;
		public long DataOffset;
		public long DataLength;

		public Par2PktRecoverySlice()
		{
		}

		public override void Read(Par2Reader reader)
		{
			Exponent = reader.GetInt();
			// Slice data is not loaded here; only its position after the 4-byte exponent is
			// recorded for later reads.
			DataOffset = OffsetBody + 4;
			DataLength = LengthBody - 4;
		}

		public override string ToString()
		{
			return base.ToString() + ", exponent=" + Exponent + ", length=" + DataLength;
		}
	}
}
