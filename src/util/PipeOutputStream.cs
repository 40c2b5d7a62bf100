/*
 * A write-only stream that buffers written bytes in memory for a consumer thread, which drains
 * them in blocks through GetNextBlock. Writers and the reader synchronize on the instance lock. A
 * write into an empty buffer wakes waiting readers, and so does Close. Length counts every byte
 * ever written, both drained and still pending.
 */
using System;
using System.IO;
using System.Threading;

namespace NntpApp.util {
	public class PipeOutputStream : Stream {
		private long length;
		private MemoryStream stream = new MemoryStream();
		private bool closed;

		public override bool CanRead {
			get {
				return false;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return true;
			}
		}


		public override void Write(byte[] buffer, int offset, int count) {
			lock (this) {
				// Readers wait only while the buffer is empty, so a pulse is needed only when the
				// buffer goes from empty to non-empty.
				bool wasEmpty = IsEmpty();
				stream.Write(buffer, offset, count);
				if (wasEmpty) {
					Monitor.PulseAll(this);
				}
			}
		}

		public override void WriteByte(byte value) {
			lock (this) {
				bool wasEmpty = IsEmpty();
				stream.WriteByte(value);
				if (wasEmpty) {
					Monitor.PulseAll(this);
				}
			}
		}

		public override void Close() {
			lock (this) {
				closed = true;
				Monitor.PulseAll(this);
			}
		}

		private const int MinBlockSize = 512;
		private const int WaitMoreDataMS = 100;

		/// <summary>
		/// Returns the pending bytes and clears the buffer, or null once the stream is closed and
		/// fully drained; it blocks while nothing is pending and the stream is still open.
		/// </summary>
		public byte[] GetNextBlock() {
			lock (this) {
				// With 512 or more pending bytes the block is returned at once, without the 100 ms
				// pause.
				if (stream.Length >= MinBlockSize) {
					return EmptyBuffer();
				} else if (closed) {
					return IsEmpty() ? null : EmptyBuffer();
				}
			} // lock

			// wait a little bit for more data to be written before returning an un-optimal buffer
			Thread.Sleep(WaitMoreDataMS);
			
			lock (this) {
				while (true) {
					if (!IsEmpty()) {
						return EmptyBuffer();
					} else if (closed) {
						return null;
					} else {
						Monitor.Wait(this);
					}
				}
			}
		}

		private byte[] EmptyBuffer() {
			byte[] result = stream.ToArray();
			stream.Position = 0;
			stream.SetLength(0);
			length += result.Length;
			return result;
		}

		private bool IsEmpty() {
			return stream.Length == 0;
		}

		public override void Flush() {
			lock (this) {
				stream.Flush();
			}
		}

		public override long Length {
			get {
				lock (this) {
					return length + stream.Length;
				}
			}
		}

		public override long Position {
			get {
				return Length;
			}
			set {
				NotSupported();
			}
		}

		public override int Read(byte[] buffer, int offset, int count) {
			NotSupported();
			return 0;
		}

		public override long Seek(long offset, SeekOrigin origin) {
			NotSupported();
			return 0;
		}

		public override void SetLength(long value) {
			NotSupported();
		}

		private void NotSupported() {
			throw new NotSupportedException();
		}
	}
}
