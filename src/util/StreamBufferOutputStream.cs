/*
 * A write-only stream that separates a producer from a slow output. Writes go into an in-memory
 * buffer under a lock, and a background thread started by the constructor takes the buffered bytes
 * and writes them to the wrapped stream. Close only marks the stream closed; the thread drains
 * what remains and closes the output, and WaitUntilFinishedWriting blocks until that has happened.
 */
using System;
using System.IO;
using System.Threading;
using NntpApp.nntp;

namespace NntpApp.util
{
	public class StreamBufferOutputStream : Stream
	{
		Stream streamOut;
		int bufferSizeBytes;
		MemoryStream buffer;
		bool closed;
		bool finished;
		/// <summary>
		/// Set by the writer thread when the output fails, and rethrown to the next caller of
		/// Write.
		/// </summary>
		Exception writeError;

		public StreamBufferOutputStream(Stream streamOut, int bufferSizeBytes)
		{
			this.streamOut = streamOut;
			this.bufferSizeBytes = bufferSizeBytes;
			buffer = new MemoryStream();
			ThreadUtil.StartThread("BufferStream", new ThreadStart(WriteThread));
		}

		public override void Write(byte[] data, int offset, int count)
		{
			lock (this)
			{
				CheckCanWrite();
				buffer.Write(data, offset, count);
				Monitor.PulseAll(this);
			}
		}

		public override void WriteByte(byte value)
		{
			lock (this)
			{
				CheckCanWrite();
				buffer.WriteByte(value);
				Monitor.PulseAll(this);
			}
		}

		public void WaitUntilFinishedWriting()
		{
			lock (this)
			{
				while (!finished)
					Monitor.Wait(this);
			}
		}

		void CheckCanWrite()
		{
			// The check uses the size before this write, so the buffer can overshoot: with a limit
			// of 1000 and 900 buffered, a 500-byte write proceeds and leaves 1400, and the next
			// write waits for the thread to drain it.
			while (!closed && buffer.Position > bufferSizeBytes)
			{
				Monitor.Wait(this);
			}

			if (closed)
			{
				if (writeError != null)
					throw writeError;
				throw new IOException("Stream closed");
			}
		}

		void WriteThread()
		{
            try
            {
                while (true)
                {
                    byte[] bytes;
                    lock (this)
                    {
                        // The loop ends only when the buffer is empty and the stream is closed, so
                        // data written before Close still reaches the output.
                        if (buffer.Position == 0)
                            if (closed)
                                break;
                            else
                            {
                                Monitor.Wait(this);
                                continue;
                            }

                        // The bytes are copied out and the buffer reset inside the lock, then
                        // written outside it, so producers can keep filling the buffer during the
                        // slow write.
                        bytes = buffer.ToArray();
                        buffer.Position = 0;
                        buffer.SetLength(0);
                        Monitor.PulseAll(this);
                    }

                    streamOut.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                lock (this)
                {
                    closed = true;
                    this.writeError = ex;
                }
            }
            finally
            {
                try
                {
                    streamOut.Close();
                }
                catch (Exception)
                {
                }
                lock (this)
                {
                    closed = true;
			        finished = true;
			        Monitor.PulseAll(this);
                }
            }
		}

		public override void Close()
		{
			lock (this)
			{
				closed = true;
				Monitor.PulseAll(this);
			}
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { return 0; }
		}

		public override long Position
		{
			get
			{
				return 0;
			}
			set
			{
				NotSupported();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			NotSupported();
			return 0;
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
	}
}
