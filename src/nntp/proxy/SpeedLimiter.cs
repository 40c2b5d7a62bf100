/*
 * Throttles reads from wrapped streams against one shared byte-rate budget. After each read,
 * SpeedLimitStream reports the byte count to the singleton SpeedLimitController, which returns how
 * many milliseconds the reading thread must sleep. The controller keeps a running count of
 * reported bytes and an allowance that grows with elapsed time at the configured rate; the wait is
 * the backlog of bytes the allowance has not yet covered. It only recomputes when its interval has
 * elapsed or enough bytes have piled up, so most reads cost just a lock and two additions. Writes
 * pass through unthrottled.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NntpApp.util;

namespace NntpApp.nntp.proxy {
	public class SpeedLimitController {
		private bool enabled;
		private Stopwatch watch = new Stopwatch ();
		/// <summary>
		/// Measured in Stopwatch ticks, so the real length of this interval depends on
		/// Stopwatch.Frequency.
		/// </summary>
		private long intervalTicks = 1000000;
		private int bytesPerSecond;
		private double bytesPerMillisecond;
		private double bytesPerTick;
		/// <summary>
		/// count is bytes since the last recomputation; totalBytes is every byte reported;
		/// goodBytes is how many of those the rate allowance has covered; intervalBytes is the byte
		/// count that forces an early recomputation.
		/// </summary>
		private long count, totalBytes, goodBytes, intervalBytes;
		private double speed;

		private SpeedLimitController () {
			AppEvents.InitSingleton (this);
			watch.Start ();
		}

		public static readonly SpeedLimitController Instance = new SpeedLimitController ();

		public bool IsEnabled () {
			return enabled;
		}

		public void SetConfig (bool enabled, int bytesPerSecond) {
			lock (this) {
				this.enabled = enabled;
				this.bytesPerSecond = bytesPerSecond;
				this.bytesPerMillisecond = bytesPerSecond / 1000.0;
				this.bytesPerTick = (double)bytesPerSecond / Stopwatch.Frequency;
				if (bytesPerSecond <= 0)
					this.enabled = false;
				// A fifth of the bytes allowed in one interval. For example, with bytesPerTick 0.1
				// this is 1000000 * 0.1 / 5 = 20000 bytes.
				this.intervalBytes = (long) (this.intervalTicks * this.bytesPerTick) / 5;

				count = 0;
				// Aligning goodBytes with totalBytes clears any backlog, so a new limit starts
				// with no wait owed.
				goodBytes = totalBytes;
				watch.Reset ();
				watch.Start ();
			}
		}

		/// <summary>
		/// Bytes are counted even when the limit is disabled, and a negative count lowers the
		/// totals. Worked example: at 100000 bytes per second, bytesPerMillisecond is 100, so a
		/// backlog of 50000 bytes after crediting gives a 500 ms wait.
		/// </summary>
		public int GetWaitTime (int countBytes) {
			lock (this) {
				totalBytes += countBytes;
				count += countBytes;
				long dur = watch.ElapsedTicks;
				if (dur < intervalTicks && count < intervalBytes)
					return 0;
				count = 0;
				watch.Reset ();
				watch.Start ();
				if (!enabled)
					return 0;
				// Credit the allowance for the elapsed ticks, then clamp it so idle time cannot
				// bank allowance beyond what has already been read.
				goodBytes += (long)(bytesPerTick * dur);
				if (goodBytes > totalBytes)
					goodBytes = totalBytes;
				int wait = (int) ((totalBytes - goodBytes) / bytesPerMillisecond);

				return wait;
			}
		}

		public long GetTotalBytes () {
			lock (this) {
				return totalBytes;
			}
		}

		public double Speed { 
			get {
				if (watch.ElapsedMilliseconds >= intervalTicks * 2)
					GetWaitTime (-1);
				return speed;
			}
		}
	}

	public class SpeedLimitStream : Stream {
		private Stream stream;
		private SpeedLimitController controller;

		public SpeedLimitStream (Stream stream, SpeedLimitController controller) {
			this.stream = stream;
			this.controller = controller;
		}

		/// <summary>
		/// The delay is applied after data arrives and only when bytes were read, so the reading
		/// thread pays for what it just received.
		/// </summary>
		public override int Read (byte[] buffer, int offset, int count) {
			int n = stream.Read (buffer, offset, count);
			if (n > 0)
				Wait (n);
			return n;
		}

		public override void Close () { stream.Close (); }
		public override void Flush () { stream.Flush (); }

		/*
		 * There is no speed limit applied on the network stream to the controller provider.
		 * It is not needed and has a performance impact.
		 */
		public override void Write (byte[] buffer, int offset, int count) {
			stream.Write(buffer, offset, count);
		}

		/// <summary>
		/// One byte is charged before reading, even when the read then reports the end of the
		/// stream.
		/// </summary>
		public override int ReadByte () {
			Wait (1);
			return stream.ReadByte ();
		}

		public override void WriteByte (byte value) {
			stream.WriteByte (value);
		}

		private void Wait (int count) {
			int delay = controller.GetWaitTime (count);
			if (delay > 0)
				Thread.Sleep (delay);
		}

		public override bool CanRead { get { return stream.CanRead; } }
		public override bool CanWrite { get { return stream.CanWrite; } }
		public override bool CanSeek { get { return stream.CanSeek; } }
		public override long Length { get { return stream.Length; } }

		public override long Position {
			get { return stream.Position; }
			set { stream.Position = value; }
		}

		public override long Seek (long offset, SeekOrigin origin) { return stream.Seek (offset, origin); }
		public override void SetLength (long value) { stream.SetLength (value); }
	}
}
