/*
 * Listener and dispatcher for the embedded HTTP server. Bind opens a TCP listener, Run loops
 * accepting clients and hands each one to a new HttpConnection, and GetServlet picks the first
 * registered servlet whose path is a prefix of the request path, or a 404 servlet. Cancel stops
 * the listener and sets the flag that ends the loop. HttpUtil.ReadLine reads single lines from the
 * raw stream for the request parser.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using NntpApp.nntp;

namespace NntpApp.util.httpd {
	public class HttpServer {
		private TcpListener listener;
		private volatile bool cancel = false;
		private List<Mapping> servlets = new List<Mapping>();
		
		public HttpServer() {
		}

		/// <summary>
		/// Registration order matters: with "/" added before "/api", a request for "/api/x" goes to
		/// the "/" servlet.
		/// </summary>
		public HttpServlet GetServlet(HttpRequest req) {
			foreach (Mapping mapping in servlets) {
				if (mapping.Matches(req)) return mapping.Servlet;
			}
			return new NotFoundServlet();
		}
		
		public void AddServlet(string path, HttpServlet servlet) {
			Mapping mapping = new Mapping();
			mapping.Path = path;
			mapping.Servlet = servlet;
			servlets.Add(mapping);
		}
		
		public void Bind(IPAddress addr, int port) {
			// Rebinding stops the old listener, then clears the cancel flag that Cancel set so Run
			// can loop again.
			if (listener != null) {
				Cancel();
				cancel = false;
			}
			listener = new TcpListener(addr, port);
			listener.Start();
		}

		public void Cancel() {
			if (listener != null) {
				try {
					listener.Stop();
				} catch (Exception x) {
					AppLog.Log(x);
				}
				listener = null;
			}
			cancel = true;
		}
		
		public void Run() {
			try {
				while (!cancel) {
					try {
						// Each client is served on its own thread, so the loop returns at once to
						// accept; stop-related exceptions end the loop, while others are logged
						// and accepting continues.
						TcpClient client = listener.AcceptTcpClient();
						new HttpConnection(this, client);
					} catch (InvalidOperationException) {
						// on cancel/shutdown
						break;
					} catch (ThreadAbortException) {
						// on cancel/shutdown
						break;
					} catch (ThreadInterruptedException) {
						// on cancel/shutdown
						break;
					} catch (Exception e) {
						AppLog.Log(e);
					}
				}
			} finally {
				try {
					listener.Stop();
				} catch {} finally {}
			}
		}
		
		public void Stop() {
			if (listener != null) listener.Stop();
		}
		
		private class Mapping {
			public string Path;
			public HttpServlet Servlet;
			
			public Mapping() {}
			
			public bool Matches(HttpRequest req) {
				return req.Path.StartsWith(Path);
			}
		}

		private class NotFoundServlet : HttpServlet { 
			public NotFoundServlet() {}
		
			public override void Run(HttpRequest req, HttpResponse res) {
				res.SetStatus(404, "Not found");
			}
		}
	}
	
	public class HttpServlet {
		public HttpServlet() {}
	
		public virtual void Run(HttpRequest req, HttpResponse res) {}
	}
	
	public class HttpUtil {

		private HttpUtil() {}
		
		/// <summary>
		/// Reads byte by byte, casting each byte to a char, drops every carriage return, and throws
		/// if the stream ends before a newline.
		/// </summary>
		public static string ReadLine(Stream stream) {
			StringBuilder sb = new StringBuilder();
			while (true) {
				int read = stream.ReadByte();
				if (read == -1) throw new EndOfStreamException();
				if (read == '\r') continue;
				if (read == '\n') break;
				sb.Append((char)read);
			}
			return sb.ToString();
		}

	}
}
