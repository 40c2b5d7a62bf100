/*
 * Runs one NNTP client connection: the constructor opens a socket through SocketFactory, reads the
 * greeting and logs in, and callers then issue GROUP, XOVER, HEAD, BODY, ARTICLE and POST
 * commands. Each command goes through Send, which writes a CRLF-terminated line and parses the
 * one-line status reply into Status and Message. A 480 reply triggers a fresh login and one
 * resend. Multi-line responses are read byte by byte through ReadByte's 8 KB buffer and Recv,
 * which also adds received bytes to static totals shared by all connections. Concurrent pipelined
 * article requests queue under syncPipeline so that replies are read in the order the requests
 * were sent.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Collections.Generic;
using NntpApp.nntp.proxy;
using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp
{
	public class NntpProtocol : IDisposable
	{
		/// <summary>
		/// Shared message table, created by the first constructor that finds it unset.
		/// </summary>
		protected static XResource	resources;

		public static string		NNTPLogKey = "nntp";
		
		protected NewsServer		server;
		protected Config			config;
		protected Socket			socket;
		protected Stream			stream;
		private string				currentGroup;
		private GroupInfo			currentGroupInfo;
		/// <summary>
		/// Paired with currentGroup so SelectGroup can skip a GROUP command for a group chosen less
		/// than a minute ago.
		/// </summary>
		private DateTime			currentGroupSelected = DateTime.MinValue;
		/// <summary>
		/// Copied from the server setting; when false, SelectGroupIfRequired and the pipeline skip
		/// GROUP until some group has been selected.
		/// </summary>
		private bool				selectGroup = true;
		/// <summary>
		/// Status code and text of the most recent reply, overwritten by every RecvReply and read
		/// by the callers right after Send.
		/// </summary>
		protected int				Status;
		protected string			Message;
		protected bool				closed;
		/// <summary>
		/// Set by RecvReply when an error reply's text looks like a download-limit message; Init
		/// uses it to pick ErrDownloadLimit.
		/// </summary>
		public bool					DownloadLimitReached;
		public DateTime				LastReceived;

		/// <summary>
		/// ISO-8859-1 maps each char 0-255 to one byte, so outgoing commands keep a
		/// byte-per-character length.
		/// </summary>
		protected Encoding			encoding = Encoding.GetEncoding("ISO-8859-1");
		private static int			conIDCounter = 1;
		private static object		conIDCounterSync = new object();

		private string				serverName;
		private int					conID;

		private static Encoding		DefaultEncoding = Encoding.GetEncoding("ISO-8859-1");
		private static object		syncBytesReceived = new object();
		/// <summary>
		/// Totals over all connections, guarded by syncBytesReceived; Recv adds to one or the other
		/// depending on the server's Flatrate and UploadServer flags.
		/// </summary>
		private static long			bytesReceivedNormal;
		private static long			bytesReceivedFlatrate;

		/// <summary>
		/// Guards the pipeline counters below; waiters block on this same object with Monitor.Wait.
		/// </summary>
		private object				syncPipeline = new object();
		private int					pipelineUsers;
		private int					pipelineRequests;
		/// <summary>
		/// Next slot handed to a sender and the slot whose reply may be read now; replies are
		/// consumed strictly in slot order.
		/// </summary>
		private int					pipelineSendPos;
		private int					pipelineReceivePos;
		/// <summary>
		/// Group named by the last GROUP written into the pipeline, so consecutive requests for one
		/// group send it once.
		/// </summary>
		private string				pipelineGroup;

		/// <summary>
		/// Line buffer for Recv; one received line is assembled here before decoding.
		/// </summary>
		private byte[]				buf = new byte[65536];
		private byte[]				readBuf = new byte[8192];
		private int					readIndex, readSize;
		private bool				readEOF;

		/// <summary>
		/// Locked so concurrent constructors get distinct IDs, counting up from 1.
		/// </summary>
		private static int NewConnectionID()
		{
			lock(conIDCounterSync)
				return conIDCounter++;
		}

		public NewsServer GetServer()
		{
			return server;
		}

		public NntpProtocol(NewsServer server)
		{
			if(resources == null)
				resources = new XResource("NntpClient");

			this.server = server;
			this.serverName = server.Name;
			this.selectGroup = server.SelectGroup;
			this.conID = NewConnectionID();
			// Init connects and logs in; any failure there propagates out of the constructor as an
			// AppException or the original exception.
			Init(server.GetConfig());
		}

		private void Init(Config config)
		{
			this.config = config;

			try {
				// Speed limiting is on and 60 is passed as the connect timeout; proxy choice and
				// TLS are decided inside SocketFactory.
				socket = SocketFactory.Instance.Connect(config.Server, config.Port, true, 60, config.SSL, config.SSLName, config.SSLFlags);
				socket.SetSendTimeout(NewsServerList.Instance.NntpSendTimeoutSeconds * 1000);
				socket.SetReceiveTimeout(NewsServerList.Instance.NntpReceiveTimeoutSeconds * 1000);
				stream = socket.GetStream();

				// The server speaks first, so the greeting must be consumed before any command or
				// every later reply would be off by one.
				RecvReply();								// get welcome reply
				if(IsError())
					Error(resources["no_reply"]);

				// For an upload server with an empty login or "*", credentials are derived from
				// the greeting text in Message.
				if(config.UploadNewsserver)
					if (StringUtil.IsEmpty(config.Login) || config.Login == "*")
						InitUploadGuestAccount(Message, config);
			}
			catch(Exception x) {
				// Connection failure: speed data is reset, the socket closed, and the error
				// rethrown as ErrDownloadLimit when the greeting flagged a limit, otherwise
				// ErrNoConnection, carrying the last server reply.
				NewsServerList.Instance.ResetSpeed(server.ID);
				AppLog.Log(NNTPLogKey, serverName, x);
				Close();
				if(DownloadLimitReached)
					throw new AppException(ErrorCode.ErrDownloadLimit).SetServerMessage(Message);
				throw new AppException(ErrorCode.ErrNoConnection).SetServerMessage(Message);
			}

			try {
				// The connection is registered before Login so the Close in the catch below can
				// remove it from the account again.
				if(config.Account != null)
					config.Account.AddConnection(this);
				Login(config);
				SetLastReceived();
			}
			catch(Exception x) {
				NewsServerList.Instance.ResetSpeed(server.ID);
				Close();
				if(DownloadLimitReached)
					throw new AppException(ErrorCode.ErrDownloadLimit).SetServerMessage(Message);

				// AppExceptions from the login are wrapped as ErrLoginFailed with the login name;
				// any other exception is rethrown unchanged.
				if(x is AppException)
					throw new AppException(ErrorCode.ErrLoginFailed, "using login: " + config.Login, x);
				throw;
			}
		}

		public void SetLastReceived()
		{
			lock(this) {
				LastReceived = DateTime.Now;
			}
		}

		/// <summary>
		/// Sums only the requested totals, e.g. normal=true, flatrate=false returns only the
		/// normal-server bytes.
		/// </summary>
		public static long GetBytesReceived(bool normal, bool flatrate)
		{
			lock(syncBytesReceived)
				return (normal ? bytesReceivedNormal : 0) + (flatrate ? bytesReceivedFlatrate : 0);
		}

		public bool Closed
		{
			get {
				return closed;
			}
		}

		/// <summary>
		/// USER then PASS, each through Send; any reply below 200 or from 400 up aborts with
		/// ErrLoginFailed and the server text.
		/// </summary>
		private void Login(Config config)
		{
			Send("AUTHINFO USER " + config.Login);
			if(IsError())
				throw new AppException(ErrorCode.ErrLoginFailed).SetServerMessage(Message);
			Send("AUTHINFO PASS " + config.Password);
			if(IsError())
				throw new AppException(ErrorCode.ErrLoginFailed).SetServerMessage(Message);
		}

		public void SelectGroupIfRequired(string group)
		{
			// Once a group has been selected, reselection is always attempted; SelectGroup itself
			// then skips it when the cached group is still fresh.
			if(selectGroup || currentGroup != null)
				SelectGroup(group, false);
		}

		public GroupInfo SelectGroup(string group)
		{
			return SelectGroup(group, false);
		}

		public GroupInfo SelectGroup(string group, bool forceUpdate)
		{
			// Cache hit: the same group chosen 50 seconds ago returns the stored info with no
			// command; after more than a minute GROUP is sent again.
			if(!forceUpdate && currentGroup == group)
				if(DateTime.Now.Subtract(currentGroupSelected).TotalMinutes <= 1)
					return currentGroupInfo;

			Send("GROUP " + group);
			if(IsError())
				Error(resources.GetString("select_failed"));

			// After the status code is stripped, the reply reads "count first last name", e.g.
			// "3000 1000 3999 alt.test" gives NumMessages 3000, FirstID 1000, LastID 3999.
			string[] arr = Message.Split(' ');
			if(arr.Length < 3)
				Error(resources.GetString("select_failed"));

			GroupInfo info = new GroupInfo();
			try {
				info.NumMessages = Convert.ToInt64(arr[0]);
				info.FirstID = Convert.ToInt64(arr[1]);
				info.LastID = Convert.ToInt64(arr[2]);
			}
			catch(Exception) {
				// A non-numeric field raises ErrServer through Error, leaving the cached group
				// unchanged.
				Error(resources.GetString("select_invalid"));
			}

			currentGroup = group;
			currentGroupInfo = info;
			currentGroupSelected = DateTime.Now;
			return info;
		}

		/// <summary>
		/// Uses HEAD; a status below 400 counts as present, and the header lines are drained so the
		/// next reply stays in step.
		/// </summary>
		public bool ExistsMessage(string messageID)
		{
			Send("HEAD " + messageID);
			if(Status >= 400)
				return false;
			// read following lines but don't store them
			for(;;) {
				string line = Recv();
				if(line == null || line == ".")
					break;
			}
			return true;
		}

		public void PostMessage(string[] lines)
		{													// we use a simple routine to post
			Send("POST");									// an article. Some headers are not
			if(Status >= 400)								// escaped (.) thats why we prefer our
				Error(resources.GetString("no_posting"));	// escape way instead of using SendArray()

			Encoding encoding = Encoding.GetEncoding("ISO-8859-1");

			// Each line is dot-stuffed (".x" goes out as "..x") and written unflushed; the final
			// Send(".") flushes and reads the posting result.
			foreach(string s in lines) {
				string temp = s;
				if(temp.StartsWith("."))
					temp = "." + temp;					// escape .
				temp += "\r\n";
				byte[] data = encoding.GetBytes(temp);
				stream.Write(data, 0, data.Length);
			}
			Send(".");
			stream.Flush();
			if(Status >= 400)
				Error(resources.GetString("posting_failed"));
		}

		/// <summary>
		/// Header lines go out unflushed and without dot escaping; data is written byte for byte,
		/// so any escaping and the CRLF before the closing dot must already be in it.
		/// </summary>
		public void PostMessage(string[] header, byte[] data, PostProgressHandler progress)
		{
			Send("POST");
			if(Status >= 400)
				Error(resources.GetString("no_posting"));

			foreach(string s in header) {
				SendNoReply(s, false);
			}

			Send(data, progress);
			Send(".");
			if(Status >= 400)
				Error(resources.GetString("posting_failed"));
		}

		/// <summary>
		/// Counts and article number range from a GROUP reply.
		/// </summary>
		public class GroupInfo
		{
			public long FirstID;
			public long LastID;
			public long NumMessages;
		}

		/// <summary>
		/// One parsed XOVER line; ByteCount and LineCount stay 0 when absent.
		/// </summary>
		public class MessageInfo
		{
			public long ID;
			public string Subject;
			public string Author;
			public string Date;
			public string MessageID;
			public string References;
			public int ByteCount;
			public int LineCount;
		}

		/// <summary>
		/// The range is passed verbatim (e.g. "100-200"); lines are read until the "." terminator
		/// and decoded with the given encoding.
		/// </summary>
		public List<MessageInfo> GetOverviewAsList(string range, Encoding encoding)
		{
			Send("XOVER " + range);
			if(IsError())
				Error(resources.GetString("err_overview"));
			List<MessageInfo> list = new List<MessageInfo>();
			for(;;) {
				string str = Recv(encoding);
				if(str == null)
					throw new AppException(ErrorCode.ErrConnectionClosed);

				if(str == ".")
					break;

				// A line with fewer than six fields or a non-numeric article number is skipped
				// without error.
				try {
					List<string> elems = SplitTab(str);
					MessageInfo info = new MessageInfo();
					info.ID = Convert.ToInt64(elems[0]);
					info.Subject = elems[1];
					info.Author = elems[2];
					info.Date = elems[3];
					info.MessageID = elems[4];
					info.References = elems[5];
					try {
						info.ByteCount = Convert.ToInt32(elems[6]);
						info.LineCount = Convert.ToInt32(elems[7]);
					}
					catch {} // we ignore them, they are optional
					list.Add(info);
				}
				catch {}
			}
			return list;
		}

		public delegate void GroupReceiver(Newsgroup group, int numberOfGroups);

		/// <summary>
		/// BODY reply of 400 or more throws ErrArticleNotFound; otherwise the dot-unstuffed body is
		/// returned as one CRLF-joined string.
		/// </summary>
		public virtual string GetArticleBody(string messageID, ProgressHandler progress)
		{												
			Send("BODY " + messageID);
			if(Status >= 400)
				throw new AppException(ErrorCode.ErrArticleNotFound).SetServerMessage(Message);
			return RecvData(progress);
		}

		/// <summary>
		/// Several callers can share the connection: under the lock each writes its optional GROUP
		/// and its ARTICLE at once, takes a slot, then waits until pipelineReceivePos reaches that
		/// slot before reading. With slots 0, 1 and 2 queued, slot 1 reads only after slot 0's
		/// finally block advances the counter and pulses.
		/// </summary>
		public virtual string[] GetArticleLinesPipeline(string group, string messageID, ProgressHandler progress)
		{
			DateTime started = DateTime.Now;

			try {
				bool selectGroup;
				lock(syncPipeline) {
					// The first request on an idle pipeline restarts the slot counters and forgets
					// the selected group, since GROUP state is then tracked through pipelineGroup.
					if(pipelineRequests == 0) {
						pipelineSendPos = 0;
						pipelineReceivePos = 0;
						currentGroup = null;
						pipelineGroup = null;
					}
					pipelineRequests++;
					// When others are queued, the speed timer restarts after the wait so queue
					// time is not counted as transfer time.
					bool informOnWait = pipelineRequests > 1;

					AppLog.Log(NNTPLogKey, server.Name + ": Sending request for article " + messageID);
					// GROUP is sent only when the group differs from the last one pipelined, and
					// is skipped entirely while no group is needed or chosen yet.
					selectGroup = (pipelineGroup != group);
					if(selectGroup)
						if(!this.selectGroup && currentGroup == null && pipelineGroup == null)
							selectGroup = false;

					if(selectGroup) {
						// Written without flushing; the ARTICLE line right after flushes both.
						SendNoReply("GROUP " + group, false);
						pipelineGroup = group;
					}
					int mypos = pipelineSendPos++;
					SendNoReply("ARTICLE " + messageID);
					// Monitor.Wait releases the lock, letting other callers send their requests
					// meanwhile; a closed connection ends the wait with ErrConnectionClosed.
					for(;;) {
						if(closed)
							throw new AppException(ErrorCode.ErrConnectionClosed);
						if(mypos == pipelineReceivePos)
							break;
						Monitor.Wait(syncPipeline);
					}
					if(informOnWait)
						started = DateTime.Now;
				}

				// The GROUP reply's status is not checked, but it must be read so the ARTICLE
				// reply comes next.
				if(selectGroup)
					RecvReply();									// group reply
				RecvReply();										// article reply
				if(Status >= 400)
					throw new AppException(ErrorCode.ErrArticleNotFound).SetServerMessage(Message);

				string[] lines = RecvDataLines(progress);
				UpdateSpeedMeasurement(started, lines);

				// The ARTICLE reply must contain the requested message-id; if not, replies are out
				// of step with requests and the connection is dropped.
				if(!ArticleMatchesMessageID(Message, messageID)) {
					AppLog.Log(NNTPLogKey, server.Name + ": (Pipelining) Incorrect article returned by newsserver, closing connection, " + messageID);
					Close();
					throw new AppException(ErrorCode.ErrConnectionClosed);
				}

				return lines;
			}
			finally {
				lock(syncPipeline) {
					pipelineRequests--;
					pipelineReceivePos++;
					Monitor.PulseAll(syncPipeline);
				}
			}
		}

		private bool ArticleMatchesMessageID(string replyMessage, string messageID)
		{
			return replyMessage.IndexOf(messageID) != -1;
		}

		/// <summary>
		/// Counts callers registered to pipeline on this connection.
		/// </summary>
		public int GetPipelineUsers()
		{
			return pipelineUsers;
		}

		public void AddPipelineUser()
		{
			pipelineUsers++;
		}

		public void RemovePipelineUser()
		{
			pipelineUsers--;
		}

		/// <summary>
		/// Size is estimated as characters plus 2 for CRLF per line, e.g. 1000 lines of 100 chars
		/// is 102000 bytes; over 2 seconds that reports 51000 bytes per second. Zero elapsed time
		/// skips the update.
		/// </summary>
		protected void UpdateSpeedMeasurement(DateTime started, string[] lines)
		{
			int size = 0;
			foreach(string s in lines)
				size += s.Length + 2;
			double seconds = (DateTime.Now - started).TotalSeconds;
			if(seconds > 0 && this.server != null) {
				double bytesPerSecond = (double)size / seconds;
				long addressID = this.config == null ? 0 : this.config.AddressID;
				NewsServerList.Instance.UpdateSpeed(this.server.ID, addressID, bytesPerSecond, size);
			}
		}

		public string GetArticleHeader(string messageID)
		{												// we prefer HEAD instead of HDR
			Send("HEAD " + messageID);					// because of the different server extensions
			if(Status >= 400)
				throw new AppException(ErrorCode.ErrArticleNotFound).SetServerMessage(Message);
			return RecvData(null);
		}

		public virtual string GetArticleComplete(string messageID)
		{
			Send("ARTICLE " + messageID);
			if(Status >= 400)
				throw new AppException(ErrorCode.ErrArticleNotFound).SetServerMessage(Message);
			return RecvData(null);
		}

		/// <summary>
		/// Reads to the "." line, undoing dot-stuffing, and joins lines with CRLF. Progress fires
		/// each time more than 8 KB has built up and once at the end; the total is added to the
		/// account.
		/// </summary>
		protected string RecvData(ProgressHandler progress)				// for headers/articles only
		{
			StringBuilder sb = new StringBuilder();

			int bytes = 0;
			int progressBytes = 0;
			for(;;) {
				string line = Recv();
				if(line == null)
					Error(resources.GetString("err_closed"));

				// The count includes the terminator line and the CRLF stripped from each line.
				progressBytes += line.Length + 2;
				if(progressBytes > 8 * 1024) {
					bytes += progressBytes;
					progressBytes = 0;
					if(progress != null)
						progress(null, bytes);
				}

				if(line.Equals("."))	// end marker?
					break;
				else if(line.StartsWith(".."))			// escaped .
					line = line.Substring(1);

				sb.Append(line);
				sb.Append("\r\n");
			}

			bytes += progressBytes;
			if(progress != null)
				progress(null, bytes);

			if(config.Account != null) {
				config.Account.articleDownloaded = true;
				config.Account.BytesDownloaded += bytes;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Same loop as RecvData but keeps separate lines, and progress receives the list built so
		/// far.
		/// </summary>
		protected string[] RecvDataLines(ProgressHandler progress)				// for headers/articles only
		{
			List<string> list = new List<string>();
			int bytes = 0; int progressBytes = 0;

			for(;;) {
				string line = Recv();
				if(line == null)
					Error(resources.GetString("err_closed"));

				progressBytes += line.Length + 2;
				if (progressBytes > 8 * 1024) {
					bytes += progressBytes;
					progressBytes = 0;
					if(progress != null)
						progress(list, bytes);
				}

				if(line == ".")						// end marker?
					break;
				else if(line.StartsWith(".."))		// escaped .
					line = line.Substring(1);

                list.Add(line);
			}

			bytes += progressBytes;
			if(progress != null)
				progress(list, bytes);

			if(config.Account != null) {
				config.Account.articleDownloaded = true;
				config.Account.BytesDownloaded += bytes;
			}
			return list.ToArray();
		}

		/// <summary>
		/// Splits on every tab, keeping empty fields: "a\t\tb" gives "a", "", "b", and a trailing
		/// tab yields a trailing empty string.
		/// </summary>
		private static List<string> SplitTab(string str)
		{
			List<string> list = new List<string>();
			int idx = 0;
			int len = str.Length;
			for(int i = 0;i < len;i++) {
				if(str[i] == '\t') {
					list.Add(str.Substring(idx, i - idx));
					idx = i + 1;
				}
			}
			list.Add(str.Substring(idx, len - idx));
			return list;
		}

		/// <summary>
		/// Errors are ignored, since QUIT is sent while shutting down.
		/// </summary>
		public void Quit()
		{
			try {
				SendNoReply("QUIT");
			}
			catch {}
		}

		/// <summary>
		/// Logs the command with the password masked, then writes it and reads one reply; a 480
		/// means login is required, so it logs in and resends once.
		/// </summary>
		protected void Send(string msg)
		{
			string logMsg = msg;
			if(logMsg.StartsWith("AUTHINFO PASS"))
				logMsg = "AUTHINFO PASS ***";
			AppLog.Log(NntpProtocol.NNTPLogKey, "Nntp: > " + serverName + ": " + logMsg);

			SendNoReply(msg);
			RecvReply();

			if(Status == 480)			// did the client forget to login?
			{
				Login(config);
				SendNoReply(msg);		// new login, so resend command
				RecvReply();
			}
		}

		private void SendNoReply(string msg)
		{
			SendNoReply(msg, true);
		}

		/// <summary>
		/// A null stream means Close already ran. A write failure closes without sending QUIT and
		/// rethrows.
		/// </summary>
		private void SendNoReply(string msg, bool flush)
		{
			if(stream == null)
				throw new IOException("Connection closed");

			try {
				byte[] data = encoding.GetBytes(msg + "\r\n");
				stream.Write(data, 0, data.Length);
				if(flush)
					stream.Flush();
			}
			catch(Exception x) {
				AppLog.Log(NNTPLogKey, serverName, x);
				Close(false);
				closed = true;
				throw;
			}
		}

		private void Send(byte[] data)
		{
			try {
				stream.Write(data, 0, data.Length);
				stream.Flush();
			}
			catch(Exception x) {
				AppLog.Log(NNTPLogKey, serverName, x);
				Close(false);
				throw;
			}
		}

		/// <summary>
		/// Sends in 16 KB chunks, flushing each and reporting the cumulative bytes, e.g. 40000
		/// bytes reports 16384, 32768, 40000.
		/// </summary>
		private void Send(byte[] data, PostProgressHandler progress)
		{
			int pos = 0;
			int len = data.Length;
			int bytes = 0;
			while(len > 0) {
				int cc = Math.Min(len, 16 * 1024);
				stream.Write(data, pos, cc);
				pos += cc;
				bytes += cc;
				len -= cc;
				stream.Flush();
				if(progress != null)
					progress(bytes);
			}
		}

		private string Recv()
		{
			return Recv(DefaultEncoding);
		}

		/// <summary>
		/// Reads up to LF, dropping CR; end of stream ends the line, or throws ErrConnectionClosed
		/// if no byte was read. Each line adds its length plus 2 to a shared total.
		/// </summary>
		private string Recv(Encoding encoding)
		{
			try {
				int pos = 0;
				for(;;) {
					int ch = ReadByte();
					if (ch > 13)
						buf[pos++] = (byte)ch;
					else if (ch == -1) {
						if(pos == 0)
							throw new AppException(ErrorCode.ErrConnectionClosed);
						break;
					}
					else if (ch == 13) {
						continue;
					}
					else if (ch == 10) {
						break;
					}
					else
						buf[pos++] = (byte)ch;
				}
				lock (syncBytesReceived) {
					if (this.server.Flatrate || server.UploadServer)
						bytesReceivedFlatrate += pos + 2;
					else bytesReceivedNormal += pos + 2;
				}
				return encoding.GetString(buf, 0, pos);
			}
			catch(Exception x) {
				AppLog.Log(NNTPLogKey, serverName, x);
				Close(false);
				throw;
			}
		}

		/// <summary>
		/// Parses "NNN text": the reply "211 3000 1000 3999 alt.test" sets Status 211 and Message
		/// "3000 1000 3999 alt.test". A line with no space or a non-positive code closes the
		/// connection.
		/// </summary>
		private void RecvReply()
		{
			string line = Recv();
			if(line == null) {
				Status = 0; Message = resources.GetString("closed");
				return;
			}
			AppLog.Log(NntpProtocol.NNTPLogKey, "Nntp: < " + serverName + ": " + line);
			int pos = line.IndexOf(' ');
			if (pos == -1)
			{
				FatalErrorCloseConnection();
				return;
			}
			Status = StringUtil.ToInt(line.Substring(0,pos), 0);
			if (Status <= 0)
			{
				FatalErrorCloseConnection();
				return;
			}
			Message = line.Substring(pos+1, line.Length - pos - 1);
			// Error replies are logged; a limit-looking text sets DownloadLimitReached and
			// refreshes the shared limit status.
			if(IsError())
			{
				AppLog.Log(NntpProtocol.NNTPLogKey, resources["server_err"] + " " + Status + " " + Message);
				if (IsDownloadLimitError())
				{
					DownloadLimitReached = true;
					DownloadLimitUtil.Instance.UpdateStatus();
				}
			}
		}

		private void FatalErrorCloseConnection()
		{
			AppLog.Log(NntpProtocol.NNTPLogKey, serverName + ": Fatal error (invalid server reply), closing connection");
			Status = 0; 
            Message = resources.GetString("error");
			Close();
			throw new AppException(ErrorCode.ErrConnectionClosed);
		}

		/// <summary>
		/// "Download limit exceeded" is true; otherwise the text must mention "limit" but not
		/// "connection", so "too many connections, limit 8" is false.
		/// </summary>
		private bool IsDownloadLimitError()
		{
			if (!IsError())
				return false;
			string msg = Message.ToLower();
			if (msg.IndexOf("download limit exceeded") != -1)
				return true;
			if (msg.IndexOf("limit") == -1)
				return false;
			if (msg.IndexOf("connection") != -1)
				return false;
			return true;
		}

		public void Close()
		{
			Close(true);
		}

		/// <summary>
		/// The closed flag makes repeated calls no-ops; the account connection is removed only when
		/// a socket was still open.
		/// </summary>
		private void Close(bool sendQuit)
		{
			if(closed)
				return;
			closed = true;

			if(sendQuit) {
				try {
					Quit();
				}
				catch {};
			}

			if(socket != null) {
				try {
					socket.Close();
				}
				catch {};
				socket = null;
				if(config.Account != null)
					config.Account.RemoveConnection(this);
			}
		}

		/// <summary>
		/// Codes below 200, including 1xx, and any code from 400 up count as errors.
		/// </summary>
		private bool IsError()
		{
			return Status < 200 || Status >= 400;
		}

		private void Error(string msg)
		{
			// Throws ErrServer with the status and server text appended to the message.
			throw new AppException(ErrorCode.ErrServer, msg + " [" + Status + " " + Message + "]").SetServerMessage(Message);
		}

		public void Dispose() {
			Close();
		}

		public delegate void ProgressHandler(List<string> lines, int bytesDone);
		public delegate void PostProgressHandler(int percent);

		/// <summary>
		/// Connection settings; Login and Password may be replaced by the upload guest-account
		/// step.
		/// </summary>
		public class Config {
			public string Server;
			public int Port;
			public Account Account;
			public string Login;
			public string Password;
			public bool UploadNewsserver;
			public bool SSL;
			public string SSLName;
			public SSLFlagsEnum SSLFlags;
			public long AddressID;
		}

		/// <summary>
		/// Serves bytes from readBuf and refills it from the stream when empty; after a read of 0
		/// bytes every later call returns -1.
		/// </summary>
		private int ReadByte()
		{
			if (readIndex < readSize)
				return readBuf[readIndex++];
			if (readEOF)
				return -1;
			readSize = stream.Read(readBuf, 0, readBuf.Length);
            if (readSize <= 0)
            {
                readSize = readIndex = 0;
                readEOF = true;
                return -1;
            }
			readIndex = 1;
			return readBuf[0];
		}

		/// <summary>
		/// Takes the text between the last '[' and the last ']' of the greeting, e.g. "...[abc]"
		/// yields "abc", and sets the password from it with login "*".
		/// </summary>
		private bool InitUploadGuestAccount(string serverMsg, Config config)
		{
			if (serverMsg == null)
				return false;
			int i1 = serverMsg.LastIndexOf('[');
			int i2 = serverMsg.LastIndexOf(']');
			if (i1 == -1 || i2 == -1 || i1 >= i2)
				return false;
			string what = serverMsg.Substring(i1 + 1, i2 - i1 - 1);
			config.Login = "*";
			config.Password = upload.UploadNewsserver.GetResponse(what);
			return true;
		}
	}
}
