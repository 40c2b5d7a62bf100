/*
 * Wraps a stream so that Close only flushes and leaves the wrapped stream open.
 */
using System.IO;

namespace NntpApp.util {
	public class NoCloseStream : AdapterStream {

		public NoCloseStream(Stream stream)
			: base(stream) {
		}

		public override void Close() {
			Flush();
		}
	}
}
