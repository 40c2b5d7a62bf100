using System;
using System.IO;

namespace NntpApp.util {
	public class XBufferedStream : Stream {
		
		private Stream parent;
		private int readBufferCurSize;
		private int readBufferOffset;
		private byte[] readBuffer;
		private bool isEOF;
		private int writeBufferSize;
		private int writeBufferOffset;
		private byte[] writeBuffer;
		private bool flushParentStream;
		
		public XBufferedStream(Stream parent, int readBufferSize, int writeBufferSize, bool flushParentStream) {
			this.parent = parent;
	    this.readBufferOffset = 0;
			this.readBufferCurSize = 0;
			this.readBuffer = new byte[readBufferSize];
			this.writeBufferOffset = 0;
			this.writeBufferSize = writeBufferSize;
			this.writeBuffer = new byte[writeBufferSize];
			this.flushParentStream = flushParentStream;
		}
		
		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override void Flush() { Flush(true); }
		private void Flush(bool flushParentStream) {
			if (writeBufferOffset > 0) {
				parent.Write(writeBuffer, 0, writeBufferOffset);
				writeBufferOffset = 0;
			}
			if (flushParentStream && this.flushParentStream) parent.Flush();
		}
		public override long Length { get { return  0; } }
		public override long Position {
			get { return 0 ; }
			set {  }
		}
		public override long Seek(long offset, SeekOrigin origin) {
			return 0;
		}
		public override void SetLength(long value) {}
		public override int Read(byte[] buffer, int offset, int count) {
			if (count <= 0) return 0;
			if (readBufferOffset >= readBufferCurSize) {
				if (!FillReadBuffer()) return 0;
			}
			int size = Math.Min(count, readBufferCurSize - readBufferOffset);
			Array.Copy(readBuffer, readBufferOffset, buffer, offset, size);
			readBufferOffset += size;
			return size;
		}

		public override void Write(byte[] buffer, int offset, int count) {
			while (count > 0) {
				int available = writeBufferSize - writeBufferOffset;
				if (available <= 0) {
					Flush(false);
				} else {
					int write_size = Math.Min(count, available);
					Array.Copy(buffer, offset, writeBuffer, writeBufferOffset, write_size);
					offset += write_size;
					count -= write_size;
					writeBufferOffset += write_size;
				  if (count == 0 && writeBufferOffset == writeBufferSize) {
				  	Flush(false);
				  	break;
				  }
				}
			}
		}

		private bool FillReadBuffer() {
			try {
				if (isEOF) return false;
				int size = parent.Read(readBuffer, 0, readBuffer.Length);
				if (size <= 0) { SetEOF(); return false; }
				readBufferCurSize = size;
				readBufferOffset = 0;
				return true;
			} catch {
				SetEOF();
				throw;
			}
		}
		private void SetEOF() {
			isEOF = true;
			readBufferCurSize = 0;
			readBufferOffset = 0;
		}
		public override int ReadByte() {
			if (readBufferOffset >= readBufferCurSize) {
				if (!FillReadBuffer()) return -1;
			}
			return readBuffer[readBufferOffset++];
		}

		public override void WriteByte(byte value) {
			if (writeBufferOffset >= writeBufferSize) Flush(false);
	  	writeBuffer[writeBufferOffset++] = value;
	  }

	  public override void Close() {
	  	SetEOF();
	  	Flush(true);
	  	parent.Close();
	  }
	  
#if V20
#else
	  public override bool CanTimeout { get { return parent.CanTimeout; } }
	  public override int ReadTimeout { get { return parent.ReadTimeout; } set { parent.ReadTimeout = value; } }
	  public override int WriteTimeout { get { return parent.WriteTimeout; } set { parent.WriteTimeout = value; } }
#endif

	}
}
