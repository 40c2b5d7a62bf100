/*
 * Serves a small HTTP API on the loopback interface at a port supplied by Partner; a port of zero
 * or less turns it off. Requests of the form /api/{xml or json}/{method}[/{param}] reach
 * APIServlet, which dispatches to CmdStatus, CmdPause or CmdFlatrate. Each command returns an
 * APIObject, an insertion-ordered tree of names and values that writes itself as XML elements or
 * JSON members. An unknown format or method gives 404, and an exception thrown by a command comes
 * back as an error member in the chosen format.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using NntpApp.util;
using NntpApp.nntp.server;
using NntpApp.util.httpd;
using NntpApp.search;

namespace NntpApp.nntp.api
{
	public class APIServer
	{
		public static readonly APIServer Instance = new APIServer();
		
		private bool started;
		private HttpServer webServer;
		
		private APIServer()
		{
		}
		
		public void Init()
		{
			lock (this) {
				// The flag is set under the lock, so repeated Init calls start one thread;
				// ThreadUtil also receives Stop for shutdown.
				if (!started) {
					ThreadUtil.StartThread("APIServer", new ThreadStart(Run), new ThreadStop(Stop));
					started = true;
				}
			}
		}
		
		private void Run()
		{
			try {
				int port = Partner.Instance.GetAPIPort();
				// With no usable port, the thread ends without creating a server.
				if (port <= 0) return;

				webServer = new HttpServer();
				webServer.AddServlet("/api/", new APIServlet());
				
				bool bound = false;
				// Up to 11 attempts, each failure logged and followed by a three-second sleep, so
				// about 33 seconds pass before giving up.
				for (int i = 0; i <= 10; i++) {
					try {
						webServer.Bind(IPAddress.Loopback, port);
						bound = true;
						break;
					} catch (Exception ex) {
						AppLog.Log(ex);
						Thread.Sleep(TimeSpan.FromSeconds(3));
					}
				}

				if (bound) {
					webServer.Run();
				}
			} catch (Exception ex) {
				AppLog.Log(ex);
			}
		}

		private void Stop(Thread thread)
		{
			try {
				// webServer is still null when the port was disabled or Run never got that far.
				if (webServer != null) webServer.Stop();
			} catch (Exception ex) {
				AppLog.Log(ex);
			}
		}
	}
	
	public class APIServlet : HttpServlet
	{
		enum ReplyType {
			XML,
			JSON
		}
		
		public APIServlet()
		{
		}
		
		public override void Run(HttpRequest req, HttpResponse res)
		{
			// "/api/json/pause/toggle" splits into api, json, pause and toggle; empty entries are
			// removed, so doubled slashes do not shift positions.
			string[] parts = req.Path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

			if (parts.Length < 3 || parts[0] != "api") {
				NotFound(res);
				return;
			}
			
			ReplyType replyType;
			if (parts[1] == "xml") {
				replyType = ReplyType.XML;
			} else if (parts[1] == "json") {
				replyType = ReplyType.JSON;
			} else {
				NotFound(res);
				return;
			}
			
			APIObject obj;
			try {
				// The fourth segment is the optional parameter, later segments are ignored, and a
				// null result from Call means an unknown method.
				obj = Call(req, req, parts[2], parts.Length < 4 ? null : parts[3]);
				if (obj == null) {
					NotFound(res);
					return;
				}
			} catch (Exception ex) {
				// The exception message is sent as an ordinary reply with a single error member.
				obj = new APIObject();
				obj.Set("error", ex.Message);
			}
			
			SendReply(res, obj, replyType);
		}
		
		private void NotFound(HttpResponse res)
		{
			res.SetStatus(404, "Not found");
		}

		private void SendReply(HttpResponse res, APIObject reply, ReplyType replyType)
		{
			if (reply == null) {
				NotFound(res);
				return;
			}
			
			if (replyType == ReplyType.XML) {
				res.Header["Content-Type"] = "application/xml; charset=UTF-8";
				res.Encoding = Encoding.UTF8;
				res.Writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
				res.Writer.Write("<Reply>\r\n");
				reply.WriteXML(res.Writer, "  ");
				res.Writer.Write("</Reply>\r\n");
				res.Writer.Flush();
			} else if (replyType == ReplyType.JSON) {
				// JSON replies carry a text/javascript content type.
				res.Header["Content-Type"] = "text/javascript; charset=UTF-8";
				res.Encoding = Encoding.UTF8;
				// The outer braces are written here, because WriteJSON writes only the members.
				res.Writer.Write("{\r\n");
				reply.WriteJSON(res.Writer, "  ");
				res.Writer.Write("}\r\n");
				res.Writer.Flush();
			}
		}

		private APIObject Call(HttpRequest req, HttpRequest res, string method, string param)
		{
			switch (method) {
				case "status":
					return CmdStatus.Run();
				case "pause":
					return CmdPause.Run(param);
				case "flatrate":
					return CmdFlatrate.Run(param);

				default:
					return null;
			}
		}
	}
	
	public class APIObject
	{
		/// <summary>
		/// names keeps first-insertion order for output; setting an existing name replaces its
		/// value but keeps its position.
		/// </summary>
		Dictionary<string, object> items = new Dictionary<string, object>();
		List<string> names = new List<string>();

		public APIObject()
		{
		}
		
		public void Set(string name, object value)
		{
			if (!items.ContainsKey(name)) {
				names.Add(name);
			}
			items[name] = value;
		}

		public object Get(string name)
		{
			// Throws KeyNotFoundException for a name that was never set.
			return items[name];
		}
		
		public List<string> GetNames()
		{
			// Returns a copy, so callers cannot change the stored order.
			return new List<string>(names);
		}
		
		/// <summary>
		/// Names are written as tag names without escaping. Nested objects are indented two more
		/// spaces, null values give an empty element and bools are written in lowercase.
		/// </summary>
		public void WriteXML(TextWriter writer, string indent)
		{
			foreach (string name in GetNames()) {
				object obj = Get(name);
				writer.Write(indent);
				writer.Write("<");
				writer.Write(name);
				writer.Write(">");
				if (obj is APIObject) {
					writer.Write("\r\n");
					((APIObject)obj).WriteXML(writer, indent +"  ");
					writer.Write(indent);
				} else if (obj is bool) {
					writer.Write((bool)obj==false ? "false":"true");
				} else if (obj != null) {
					writer.Write(EscXML(obj.ToString()));
				}
				writer.Write("</");
				writer.Write(name);
				writer.Write(">");
				writer.Write("\r\n");
			}
		}
		
		/// <summary>
		/// A comma follows every member except the last, and an object with no members writes
		/// nothing.
		/// </summary>
		public void WriteJSON(TextWriter writer, string indent)
		{
			var names = GetNames();
			for (int i = 0; i < names.Count; i++) {
				string name = names[i];
				object obj = Get(name);
				bool last = (i == names.Count-1);
				writer.Write(indent);
				writer.Write(EscJS(name));
				writer.Write(" : ");
				WriteJSON(writer, indent, obj);
				if (!last) writer.Write(",");
				writer.Write("\r\n");
			}
		}

		/// <summary>
		/// Strings are quoted and escaped; other values, such as long, are written unquoted with
		/// ToString.
		/// </summary>
		private static void WriteJSON(TextWriter writer, string indent, object value)
		{
			if (value is APIObject) {
				writer.Write("{\r\n");
				((APIObject)value).WriteJSON(writer, indent +"  ");
				writer.Write(indent);
				writer.Write("}");
			} else if (value == null) {
				writer.Write("null");
			} else if (value is bool) {
				writer.Write((bool)value==false ? "false":"true");
			} else if (value is string) {
				writer.Write(EscJS((string)value));
			} else {
				writer.Write(value.ToString());
			}
		}
		
		private static string EscJS(string str)
		{
			if (str == null) return string.Empty;
			StringBuilder sb = new StringBuilder();
			sb.Append("\"");
			foreach (char ch in str) {
				if (ch == '\'') {
					sb.Append(ch);
				} else if (ch == '\"') {
					sb.Append("\\\"");
				} else if (ch == '\\') {
					sb.Append("\\\\");
				} else if (ch == '\0') {
					sb.Append("\\u0000");
				} else if (ch == '\r') {
					sb.Append("\\r");
				} else if (ch == '\n') {
					sb.Append("\\n");
				} else if (ch == '\t') {
					sb.Append("\\t");
				} else if (ch >= 128 && ch < 256) {
					sb.Append("\\u00");
					sb.Append(Hex(ch >> 4));
					sb.Append(Hex(ch));
				} else if (ch >= 256) {
					sb.Append("\\u");
					sb.Append(Hex(ch >> 12));
					sb.Append(Hex(ch >> 8));
					sb.Append(Hex(ch >> 4));
					sb.Append(Hex(ch));
				} else {
					sb.Append(ch);
				}
			}
			sb.Append("\"");
			return sb.ToString();
		}
		
		private static char Hex(int v)
		{
			// Uses only the low four bits, so the caller shifts first; 0xE9 shifted right by 4
			// gives 'E'.
			return "0123456789ABCDEF"[v & 0x0F];
		}

		private static string EscXML(string str)
		{
			// Escapes <, >, & and apostrophe; null gives empty text.
			if (str == null) return string.Empty;
			StringBuilder sb = new StringBuilder();
			foreach (char ch in str) {
				if (ch == '<') {
					sb.Append("&lt;");
				} else if (ch == '>') {
					sb.Append("&gt;");
				} else if (ch == '&') {
					sb.Append("&amp;");
				} else if (ch == '\'') {
					sb.Append("&apos;");
				} else {
					sb.Append(ch);
				}
			}
			return sb.ToString();
		}
	}
}

namespace NntpApp.nntp.api
{
	static class CmdPause
	{
		/// <summary>
		/// "on" and "off" set the pause state and "toggle" flips it; any other mode, null included,
		/// only reports the current state.
		/// </summary>
		public static APIObject Run(string mode)
		{
			if (mode == "off") {
				AppEvents.SetPauseDownloads(false);
			} else if (mode == "on") {
				AppEvents.SetPauseDownloads(true);
			} else if (mode == "toggle") {
				AppEvents.TogglePauseDownloads();
			}
			APIObject obj = new APIObject();
			obj.Set("Pause", AppEvents.IsPaused);
			return obj;
		}
	}
}

namespace NntpApp.nntp.api
{
	static class CmdStatus
	{
		public static APIObject Run()
		{
			// Takes one statistics snapshot, so all values in the reply come from the same moment.
			ServerStatus.Statistics statistics = ServerStatus.Instance.GetStatistics();
			
			APIObject obj = new APIObject();
			obj.Set("Version", Partner.Instance.GetVersion());
			obj.Set("Pause", AppEvents.IsPaused);
			obj.Set("ProgressPercent", statistics.ProgressPercent);
			obj.Set("DownloadSize", statistics.SizeLeft);
			obj.Set("ReceivedBytes", statistics.BytesReceived);
			// The cast to long drops any fractional part of the speed.
			obj.Set("Speed", (long)statistics.Speed);
			obj.Set("TimeLeft", statistics.TimeLeftText);
			obj.Set("AccountStatus", statistics.AccountStatus);
			obj.Set("Flatrate", AppConfig.Instance.GetFlatrateActivated());
			obj.Set("DownloadFolder", AppConfig.Instance.GetDownloadFolder());
			return obj;
		}
	}
}

namespace NntpApp.nntp.api
{
	class CmdFlatrate
	{
		public CmdFlatrate()
		{
		}
		
		/// <summary>
		/// "on" and "off" toggle only when the state differs. showInfo is false, so no dialog
		/// opens. When flatrate is not enabled, the toggle changes nothing and the reply shows the
		/// unchanged state.
		/// </summary>
		public static APIObject Run(string mode)
		{
			if (mode == "off") {
				if (AppConfig.Instance.GetFlatrateActivated()) {
					AppCommands.Instance.ToggleFlatrate(false);
				}
			} else if (mode == "on") {
				if (!AppConfig.Instance.GetFlatrateActivated()) {
					AppCommands.Instance.ToggleFlatrate(false);
				}
			} else if (mode == "toggle") {
				AppCommands.Instance.ToggleFlatrate(false);
			}
			APIObject obj = new APIObject();
			obj.Set("Flatrate", AppConfig.Instance.GetFlatrateActivated());
			return obj;
		}
	}
}
