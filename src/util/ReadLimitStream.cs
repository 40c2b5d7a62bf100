/*
 * Wraps a readable stream so at most a fixed number of bytes can be read through it. Writing and
 * seeking throw NotSupportedException, and closing reaches the inner stream only when allowed.
 */
using System;
using System.IO;

namespace NntpApp.util
{
	public class ReadLimitStream : Stream
	{
		Stream stream;
		/// <summary>
		/// left counts down from length as bytes are read, and Position is derived from the two.
		/// </summary>
		long length, left;
		bool allowClose;

		public ReadLimitStream(Stream stream, long length, bool allowClose)
		{
			this.stream = stream;
			this.length = length;
			this.left = length;
			this.allowClose = allowClose;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			NotSupported();
		}

		public override void WriteByte(byte value)
		{
			NotSupported();
		}

		public override void Close()
		{
			if (allowClose)
				stream.Close();
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { return length; }
		}

		public override long Position
		{
			get
			{
				return length - left;
			}
			set
			{
				NotSupported();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Caps each request at the remaining budget: with length 100 and 60 already read, a
			// request for 4096 becomes 40, and once left is 0 every call returns 0.
			count = (int)Math.Min(left, count);
			if (count <= 0)
				return 0;
			int n = stream.Read(buffer, offset, count);
			if (n > 0)
				left -= n;
			return n;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			NotSupported();
			return 0;
		}

		public override void SetLength(long value)
		{
			NotSupported();
		}

		void NotSupported()
		{
			throw new NotSupportedException();
		}
	}
}
