/*
 * Minimal HTTP/1.x server side. Each accepted TCP client gets an HttpConnection that, on its own
 * thread, reads the request line, headers and any form body, picks a servlet from the server, lets
 * it write a response and then closes the connection. HttpHeader stores headers case-insensitively
 * while remembering the first spelling and the order of each name, and HttpParams holds query and
 * form values. HttpResponse writes the status line and headers lazily on first output. One request
 * is served per connection, in line with the Connection: close header set before the servlet runs.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Net.Sockets;
using NntpApp.nntp;

namespace NntpApp.util.httpd {
	public class HttpConnection {
		private HttpServer server;
		private TcpClient client;
		private Stream stream;
		
		public HttpConnection(HttpServer server, TcpClient client) {
			this.server = server;
			this.client = client;
			// The thread starts in the constructor, so creating the object is enough to serve the
			// client.
			ThreadUtil.StartThread("HttpConnection", new System.Threading.ThreadStart(Run));
		} 
		
		private void Run() {
			try {
				stream = client.GetStream();
				HttpRequest req = ReadRequest();
				HttpServlet servlet = server.GetServlet(req);
				HttpResponse res = new HttpResponse(stream);
				// These defaults are set before the servlet runs so it can override them; they
				// reach the wire only when the response first writes.
				res.Header["Content-Type"] = "text/html";
				res.Header["Connection"] = "close";
				servlet.Run(req, res);
				res.Close();
			} catch (Exception e) {
				AppLog.Log(e);
			} finally {
				// The socket is released here whether the servlet finished or something threw.
				Close();
			}
		}

		private HttpRequest ReadRequest() {
			HttpRequest req = new HttpRequest();
			string requestLine = HttpUtil.ReadLine(stream);
			string[] parts = requestLine.Split(' ');
			// A request line lacking method, URI or version gives null instead of a request.
			if (parts.Length < 3) return null;
			req.Method = parts[0].ToUpper();
			req.RequestURI = parts[1];
			req.Version = parts[2];
			req.Header = ReadHeader();
			int pos = req.RequestURI.IndexOf('?');
			if (pos == -1) {
				req.Path = req.RequestURI;
				req.QueryString = String.Empty;
				req.Params = new HttpParams();
			} else {
				req.Path = req.RequestURI.Substring(0, pos);
				req.QueryString = req.RequestURI.Substring(pos+1);
				Map<string,string> qsparams = QueryStringParser.Parse(req.QueryString, Encoding.UTF8);
				req.Params = new HttpParams(qsparams);
			}

			// Form fields from a POST body overwrite query parameters of the same name; a length
			// of 0 reads no body.
			if (req.Method == "POST") {
				int contentlen = StringUtil.ToInt(req.Header["Content-Length"],0);
				byte[] raw = ReadBody(contentlen);
				string str = Encoding.UTF8.GetString(raw);
				Map<string,string> values = QueryStringParser.Parse(str, Encoding.UTF8);
				foreach (string key in values.Keys) {
					req.Params.Set(key, values[key]);		
				}
			}
			
			// The remote address is optional, so a failure to read it is logged and the request
			// keeps an empty string.
			try {
				req.RemoteAddress = String.Empty;
				if (client.Client.RemoteEndPoint != null) req.RemoteAddress = client.Client.RemoteEndPoint.ToString();
			} catch (Exception x) {
				AppLog.Log(x);
			}

			return req;
		}
		
		/// <summary>
		/// Reads at most contentlen bytes in 4 KB chunks and stops early if the client closes, so
		/// the result can be shorter than announced.
		/// </summary>
		private byte[] ReadBody(int contentlen) {
			using (MemoryStream ms = new MemoryStream()) {
				byte[] buf = new byte[4096];
				int remaining = contentlen;
				while (remaining > 0) {
					int r = stream.Read(buf, 0, Math.Min(buf.Length, remaining));
					if (r <= 0) break;
					ms.Write(buf, 0, r);
					remaining -= r;
				}
				return ms.ToArray();
			}
		}

		private HttpHeader ReadHeader() {
			List<string> lines = new List<string>();
			while (true) {
				string line = HttpUtil.ReadLine(stream);
				// The blank line ends the header block; ReadLine has already dropped the carriage
				// return.
				if (line.Length == 0) break;
				lines.Add(line);
			}
			return HttpHeader.Parse(lines.ToArray());
		}
		
		public void Close() {
			if (stream != null) {
				try {stream.Flush();} catch {}
				try {stream.Close();} catch {}
				stream = null;
			}
			if (client != null) {
				try {client.Close();} catch {}	
				client = null;
			}
		}

	}
	
	public class HttpHeader {
		/// <summary>
		/// values is keyed by the lowercased name, names keeps the first spelling seen in insertion
		/// order, and seenNames keeps duplicates out of names.
		/// </summary>
		private Map<string, List<string>> values = new Map<string, List<string>>();
		private Set<string> seenNames = new Set<string>();
		private List<string> names = new List<string>();
		
		public HttpHeader() {}
		
		/// <summary>
		/// Replaces all earlier values of the name with this one value; a null value removes the
		/// name.
		/// </summary>
		public void Set(string name, string value) {
			if (value == null) { 
				Remove(name); 
			} else {
				List<string> vals = GetList(name, true);
				if (vals.Count > 0) vals.Clear();
				vals.Add(value);
			}
		}
		
		/// <summary>
		/// Only the value list is removed; the name stays in names, and GetNames hides it by
		/// checking Contains.
		/// </summary>
		public void Remove(string name) {
			values.Remove(Normalize(name));
		}
		
		public void Add(string name, string value) {
			GetList(name, true).Add(value);
		}
		
		public string Get(string name) {
			List<string> vals = GetList(name, false);
			if (vals == null || vals.Count == 0) return null;
			return vals[0];
		}
		
		public bool Contains(string name) {
			List<string> vals = GetList(name, false);
			return vals != null && vals.Count > 0;
		}
		
		public string[] GetAll(string name) {
			List<string> vals = GetList(name, false);
			if (vals == null || vals.Count == 0) return new string[0];
			return vals.ToArray();
		}
		
		public string[] GetNames() {
			List<string> ret = new List<string>();
			foreach (string name in names) {
				if (Contains(name)) ret.Add(name);
			}
			return ret.ToArray();
		}
		
		/// <summary>
		/// With create set, an absent name is recorded and given an empty list; otherwise the
		/// result can be null.
		/// </summary>
		private List<string> GetList(string name, bool create) {
			string normName = Normalize(name);
			List<string> vals = values[normName];

			if (vals == null) {
				if (create) {
					AddName(name, normName);
					values[normName] = vals = new List<string>();
				}
			}

			return vals;
		}
		
		private string Normalize(string name) {
			return name.ToLower();
		}

		private void AddName(string name, string normName) {
			if (seenNames.Add(normName)) names.Add(name);
		}
		
		public static HttpHeader Parse(string[] lines) {
			HttpHeader header = new HttpHeader();
			
			string buf = null;
			foreach (string line in lines) {
				// A line starting with a tab continues the previous header and is joined with one
				// space: "X: a" followed by "\tb" becomes "X: a b".
				if (line.StartsWith("\t") && buf != null) {
					buf = buf.Trim() + " " + line.Substring(1).Trim();
				} else {
					if (buf != null) {
						Parse(header, buf);
						buf = null;
					}
					buf = line;
				}
			}
			if (buf != null) Parse(header, buf);
			
			return header;
		}
		
		private static void Parse(HttpHeader header, string line) {
			int pos = line.IndexOf(':');
			if (pos == -1) return;
			string name = line.Substring(0, pos).Trim();
			string value = line.Substring(pos+1).Trim();
			header.Add(name, value);
		}

		public string[] GetLines() {
			List<string> lines = new List<string>();
			foreach (string name in GetNames()) {
				foreach (string value in GetAll(name)) {
					lines.Add(name + ": " + value);
				}
			}
			return lines.ToArray();
		}
		
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			foreach (string line in GetLines()) {
				sb.Append(line);
				sb.Append("\r\n");
			}
			// The extra CRLF is the blank line that ends the header block in HTTP.
			sb.Append("\r\n");
			return sb.ToString();
		}
		
		public string this[string name] {
			get { return Get(name); } 
			set { this.Set(name, value); } 
		}
	}
	
	public class HttpParams {
		private Map<string, string> values;
		
		/// <summary>
		/// The given map is kept as is, so later Set calls change that same map.
		/// </summary>
		public HttpParams(Map<string, string> values) {
			this.values = values;
		}
		
		public HttpParams() {
			this.values = new Map<string, string>();
		}
		
		public string Get(string name) {
			return values[name];
		}
		
		public void Set(string name, string value) {
			if (value != null) {
				values[name] = value;
			} else {
				Remove(name);
			}
		}
		
		public void Remove(string name) {
			values.Remove(name);
		}
		
		public string this[string name] {
			get { return Get(name); } 
			set { this.Set(name, value); } 
		}	
	}
	
	public class HttpRequest {
		public string RequestURI;
		public string Method;
		public string Version;
		public HttpHeader Header;
		public HttpParams Params;
		public string Path;
		public string QueryString;
		public string RemoteAddress;
		
		public HttpRequest() {
		}
	}
	
	public class HttpResponse {
		private bool sentHeader;
		private Stream stream;
		private StreamWriter writer;
		
		public HttpHeader Header = new HttpHeader();
		public string Status = "200 OK";
		public Encoding Encoding = Encoding.UTF8;
		
		public HttpResponse(Stream stream) {
			this.stream = stream;
		}

		public void SetStatus(int code, string text) {
			this.Status = code + " " + text;
		}

		/// <summary>
		/// The first access sends the status line and headers, so later changes to Status or Header
		/// are not sent.
		/// </summary>
		public TextWriter Writer {
			get {
				if (writer == null) {
					SendHeader();
					writer = new StreamWriter(stream, Encoding);
				}
				return writer;
			}
		}

		public Stream Stream {
			get { SendHeader(); return stream; }
		}
		
		private void SendHeader() {
			if (!sentHeader) { 
				sentHeader = true;
				byte[] buf = Encoding.GetBytes("HTTP/1.1 " + Status + "\r\n");
				stream.Write(buf, 0, buf.Length);
				buf = Encoding.GetBytes(Header.ToString());
				stream.Write(buf, 0, buf.Length);
			}
		}
		
		/// <summary>
		/// Sends the header even if nothing was written, so an empty response such as a 404 still
		/// goes out; the stream is left open for the connection to close.
		/// </summary>
		public void Close() {
			SendHeader();
			if (writer != null) {
				try {writer.Flush();} catch {}
				writer = null;
			}
			try {stream.Flush();} catch {} finally {}
		}
	}
}
