/*
 * Adapts a TcpClient to the Socket base type, handing out either a caller-supplied stream or a
 * buffered stream taken from the client. Close releases both and sets them to null, so a second
 * Close does nothing and GetStream throws afterwards.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace NntpApp.nntp.proxy {
	public class TcpSocket : Socket{
		private TcpClient client;
		private Stream stream;

		public TcpSocket (TcpClient client, Stream stream) {
			this.client = client;
			this.stream = stream;

			// Only a stream taken from the client gets a BufferedStream; a stream passed in is
			// used exactly as given.
			if (stream == null) {
				try {
					this.stream = client.GetStream ();
				} catch (Exception e) {
					// Releases the client before the exception propagates.
					Close ();
					throw e;
				}

				// With buffered stream the line reading is faster by many factors
				this.stream = new BufferedStream (this.stream);
			}
		}

		public override Stream GetStream () {
			if (stream == null)
				throw new IOException ("Connection closed.");

			return stream;
		}

		public override void Close () {
			if (stream != null) {
				try { stream.Close (); } catch { }
				stream = null;
			}
			if (client != null) {
				try { client.Close (); } catch { }
				client = null;
			}
		}

		/// <summary>
		/// After Close the client is null, so timeout changes are silently ignored.
		/// </summary>
		public override void SetSendTimeout (int timeout) {
			if (client != null)
				client.SendTimeout = timeout;
		}

		public override void SetReceiveTimeout (int timeout) {
			if (client != null)
				client.ReceiveTimeout = timeout;
		}
	}
}
