/*
 * A stream wrapper that, after each read returning data, sets a ProgressStatus percentage from the
 * bytes read so far against an expected length.
 */
using System.IO;

using NntpApp.util;

namespace NntpApp.par
{
	public class ReadProgressStream : AdapterStream
	{
		private ProgressStatus progress;
		private long bytesDone;
		private long bytesTotal;
		
		public ReadProgressStream(Stream stream, ProgressStatus progress, long length) : base(stream)
		{
			this.progress = progress;
			this.bytesDone = 0;
			// A non-positive length is replaced by 1 to avoid dividing by zero; the percentage is
			// not capped, so it can pass 100 if more bytes arrive than expected.
			this.bytesTotal = (length <= 0) ? 1 : length;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int r = base.Read(buffer, offset, count);
			if (r > 0) {
				bytesDone += r;
				progress.Percent = (int) (bytesDone * 100 / bytesTotal);
			}
			return r;
		}

	}
}
