/*
 * Forwards each overridden Stream member to one wrapped stream given at construction, adding no
 * buffering or state of its own; a subclass calls base to reach the wrapped stream.
 */
using System.IO;

namespace NntpApp.util
{
	/// <summary>
	/// Base for stream wrappers: every member is passed on to the wrapped stream, Close too.
	/// Subclasses override the members they change.
	/// </summary>
	public abstract class AdapterStream : Stream
	{
		/// <summary>
		/// Private and only set by the constructor, so subclasses reach it solely through the base
		/// members.
		/// </summary>
		Stream stream;

		protected AdapterStream(Stream stream)
		{
			this.stream = stream;
		}

		public override bool CanRead
		{
			get { return stream.CanRead; }
		}

		public override bool CanSeek
		{
			get { return stream.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return stream.CanWrite; }
		}

		public override long Length
		{
			get { return stream.Length; }
		}

		public override long Position
		{
			get { return stream.Position; }
			set { stream.Position = value; }
		}

		public override void Flush()
		{
			stream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			stream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}

		/// <summary>
		/// Base Close is not called, so closing the adapter closes only the wrapped stream.
		/// </summary>
		public override void Close()
		{
			stream.Close();
		}
	}
}
