/*
 * Small static helpers for streams: splitting text into lines, reading a stream to its end,
 * copying all bytes or a counted number of them in 16 KB chunks, closing without throwing, and
 * filling a buffer as far as the stream allows.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NntpApp.util
{
	public class StreamUtil
	{
		const int BUFFER_SIZE = 16384;

		private StreamUtil()
		{
		}

		public static string[] SplitLines(Stream stream)
		{
			List<string> lines = new List<string>();
			// The reader is not closed here, so the caller keeps ownership of the stream.
			StreamReader reader = new StreamReader(stream);
			while (true)
			{
				string line = reader.ReadLine();
				if (line == null)
					break;
				lines.Add(line);
			}
			return lines.ToArray();
		}

		public static byte[] ToByteArray(Stream stream)
		{
			MemoryStream os = new MemoryStream();
			Copy(stream, os);
			return os.ToArray();
		}

		public static void Copy(Stream streamIn, Stream streamOut)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			while (true)
			{
				int n = streamIn.Read(buffer, 0, buffer.Length);
				if (n <= 0)
					break;
				streamOut.Write(buffer, 0, n);
			}
		}

        public static long Copy(Stream streamIn, Stream streamOut, long bytes)
        {
            long total = 0;
            byte[] buffer = new byte[BUFFER_SIZE];
            while (bytes > 0)
            {
                // Reads at most the bytes still wanted. The return value is smaller than requested
                // when the input ends early.
                int n = streamIn.Read(buffer, 0, (int)Math.Min(bytes, buffer.Length));
                if (n <= 0)
                    break;
                streamOut.Write(buffer, 0, n);
                total += n;
                bytes -= n;
            }
            return total;
        }

        public static void Close(Stream stream)
        {
            if (stream != null)
                try { stream.Close(); }
                catch (Exception) { }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. The total is less than len only
        /// when the stream has ended.
        /// </summary>
        public static int ReadFully(Stream stream, byte[] buf, int off, int len)
        {
            int total = 0;
            while (len > 0)
            {
                int n = stream.Read(buf, off, len);
                if (n <= 0)
                    break;
                off += n;
                len -= n;
                total += n;
            }

            return total;
        }
	}
}
