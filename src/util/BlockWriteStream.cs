using System;
using System.IO;

namespace NntpApp.util
{
	/// <summary>
	/// Write-only stream that collects the data and hands it to WriteBlock in blocks of blockSize
	/// bytes. Flush and Close pass on the partial block that is left. WriteBlock receives this
	/// stream's own buffer and may change its contents.
	/// </summary>
	public abstract class BlockWriteStream : Stream
	{
		byte[] block;
		int used;
		long written;

		protected BlockWriteStream(int blockSize)
		{
			block = new byte[blockSize];
		}

		protected abstract void WriteBlock(byte[] buffer, int offset, int count);

		public override void Write(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int n = Math.Min(count, block.Length - used);
				Buffer.BlockCopy(buffer, offset, block, used, n);
				used += n;
				offset += n;
				count -= n;
				written += n;
				if (used == block.Length)
					WriteUsed();
			}
		}

		public override void Flush()
		{
			if (used > 0)
				WriteUsed();
		}

		public override void Close()
		{
			if (used > 0)
				WriteUsed();
			base.Close();
		}

		private void WriteUsed()
		{
			int n = used;
			used = 0;
			WriteBlock(block, 0, n);
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { return written; }
		}

		public override long Position
		{
			get { return written; }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
