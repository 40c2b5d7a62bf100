/*
 * A write-only stream that passes every write to two streams, first and then second, and counts
 * the bytes written. Reads, seeks and position or length changes throw NotSupportedException.
 */
using System;
using System.IO;

namespace NntpApp.util {
	public class YStream : Stream {
		Stream first, second;
		long length;
		
		public YStream(Stream a, Stream b) {
			this.first = a;
			this.second = b;
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }

		public override void Write(byte[] buffer, int offset, int count) {
			first.Write(buffer, offset, count);
			second.Write(buffer, offset, count);
			length += count;
		}

		public override void WriteByte(byte value) {
			first.WriteByte(value);
			second.WriteByte(value);
			length++;
		}
		
		public override void Close() {
			Exception ex = null;
			try {
				first.Close();
			} catch (Exception ex_) { ex = ex_; }
			try {
				second.Close();
			} catch (Exception ex_) { if (ex == null) ex = ex_; }
			// Both streams get a Close attempt even if the first one throws, and only the first
			// exception caught is rethrown.
			if (ex != null) throw ex;
		}

		public override void Flush() {
			first.Flush();
			second.Flush();
		}

		/// <summary>
		/// Length and Position report the bytes passed through Write and WriteByte, not the length
		/// of either target.
		/// </summary>
		public override long Length { get { return length; } }
		public override long Position { get { return length; } set { NotSupported(); } }
		public override int Read(byte[] buffer, int offset, int count)	{ NotSupported(); return 0; }
		public override long Seek(long offset, SeekOrigin origin) { NotSupported(); return 0; }
		public override void SetLength(long value) { NotSupported(); }
		void NotSupported() { throw new NotSupportedException(); }
	}
}
