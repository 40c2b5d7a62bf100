using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.proxy {
	/// <summary>
	/// Opens a tunnel with an HTTP CONNECT request through the configured proxy. On success the
	/// returned client's stream is positioned just after the proxy's reply headers, so the caller
	/// can talk NNTP on it directly.
	/// </summary>
	public class SocksHttpConnect {
		public static TcpClient Connect (ProxyConfig cfg, string remoteServer, int remotePort, int connectTimeout) {
			TcpClient client = null;
			NetworkStream stream = null;
			try {
				client = SocketFactory.NewTcpClient (cfg.ProxyServer, cfg.ProxyPort, connectTimeout);
				stream = client.GetStream ();
				
				string req = "CONNECT " + remoteServer + ":" + remotePort + " HTTP/1.0\r\n";
				// Credentials are sent only when a login or password is set, as Basic auth of
				// "login:password" in UTF-8.
				if (StringUtil.IsNotEmpty (cfg.ProxyLogin) || StringUtil.IsNotEmpty (cfg.ProxyPassword))
					req += "Proxy-Authorization: Basic " + Convert.ToBase64String (Encoding.UTF8.GetBytes (cfg.ProxyLogin + ":" + cfg.ProxyPassword)) + "\r\n";
				req += "\r\n";
				byte[] requestData = Encoding.ASCII.GetBytes (req);
				stream.Write (requestData, 0, requestData.Length);

				// Response must be like: HTTP/1.1 200 OK
				string response = ReadLine (stream);
				if (response == null || response.IndexOf ("HTTP/") == -1)
					throw new IOException ("Invalid response by proxy: " + response);
				// Any status line containing both "HTTP/" and "200" is accepted.
				if (response.IndexOf ("200") == -1)
					throw new IOException ("Proxy Statuscode not 200: " + response);

				// read headers
				while (true) {
					response = ReadLine (stream);
					if (response == null)
						throw new IOException ("Connection closed");
					if (StringUtil.IsEmpty (response))
						break;
				}

				// The stream is now connected to the proxy and the proxy closes the
				// connection when it should not. Therfore we must not close the stream here.
				// It should be closed after the nntp connection is closed.
				return client;
			} catch {
				if (stream != null) {
					try {  stream.Close (); } catch { }
				}
				if (client != null) {
					try { client.Close (); } catch { }
				}
				throw;
			}
		}

		private static string ReadLine (NetworkStream stream) {
			StringBuilder line = new StringBuilder ();
			while (true) {
				int b = stream.ReadByte ();
				// Null is returned only when the stream ends before any byte of the line arrives.
				if (b == -1 && line.Length == 0)
					return null;
				if (b == -1)
					break;
				// CR ends the line. The next byte is consumed without being checked.
				if (b == '\r') {
					stream.ReadByte ();
					break;
				}
				line.Append ((char)b);
			}
			return line.ToString ();
		}
	}
}
