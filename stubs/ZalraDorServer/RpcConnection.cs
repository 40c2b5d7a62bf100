// Stand-in for the maker's RPC server: one client connection (sign-in block, then calls), and the
// answer of each method in the field order the client's RpcClient reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace ZalraDorStub
{
	/// <summary>
	/// An error reply "code-text". ParamsRead is false when the call's parameters were not read, so
	/// the connection cannot go on.
	/// </summary>
	public class RpcError : Exception
	{
		public readonly int Code;
		public readonly bool ParamsRead;

		public RpcError(int code, string text, bool paramsRead)
			: base(text)
		{
			Code = code;
			ParamsRead = paramsRead;
		}
	}

	public class RpcConnection
	{
		private enum LoginState { Anonymous, Valid, Undecryptable, NotExists, PasswordIncorrect }

		// account status numbers as the client's AccountStatusEnum has them
		private const int StatusNameInvalid = 0;
		private const int StatusOK = 1;
		private const int StatusPasswordIncorrect = 2;
		private const int StatusNotExists = 3;
		private const int StatusDownloadLimit = 5;
		private const long BytesUnlimited = 900000000000000;

		// SSLFlagsEnum: IgnoreName = 1, IgnoreRoot = 2 let a self-signed certificate through
		private const int SslFlagsSelfSigned = 1 | 2;

		/// <summary>
		/// Calls that only a signed-in client makes.
		/// </summary>
		private static readonly HashSet<string> SignedInMethods = new HashSet<string>
		{
			"create_comment", "chat_setnickname", "notify_file_not_found", "rarpwd_query_list", "rarpwd_send"
		};

		private ZalraDorServer server;
		private UsenetIndex index;
		private TcpClient client;
		private RequestReader req;
		private LoginState loginState;
		private string login = string.Empty;

		public RpcConnection(ZalraDorServer server, TcpClient client)
		{
			this.server = server;
			this.index = server.Index;
			this.client = client;
		}

		public void Run()
		{
			try
			{
				client.ReceiveTimeout = 120000;
				NetworkStream stream = client.GetStream();
				req = new RequestReader(new BufferedStream(stream));
				if (!req.ReadHeader())
					return;
				ReadLogin();

				while (true)
				{
					string method;
					try
					{
						method = req.GetStringA();
					}
					catch (EndOfStreamException)
					{
						return;
					}
					req.GetInt();		// API version
					req.GetString();	// partner version
					req.GetString();	// platform
					bool compress = req.GetBool();
					req.GetInt();		// language
					req.GetInt();		// reserved

					ReplyWriter reply = new ReplyWriter();
					bool goOn = true;
					try
					{
						index.RefreshIfStale();
						lock (index.Sync)
							Handle(method, reply);
					}
					catch (RpcError error)
					{
						Console.WriteLine("rpc: " + method + ": " + error.Code + "-" + error.Message);
						reply = new ReplyWriter();
						reply.Byte(ReplyWriter.ResultError);
						reply.String(error.Code + "-" + error.Message);
						goOn = error.ParamsRead;
					}
					reply.SendTo(stream, compress);

					if (!goOn)
					{
						// the rest of the call cannot be read: let the client read the reply, then close
						client.Client.Shutdown(SocketShutdown.Send);
						client.ReceiveTimeout = 2000;
						byte[] rest = new byte[4096];
						while (stream.Read(rest, 0, rest.Length) > 0)
						{
						}
						return;
					}
				}
			}
			catch (EndOfStreamException)
			{
			}
			catch (IOException)
			{
			}
			catch (Exception ex)
			{
				Console.WriteLine("rpc: " + ex);
			}
			finally
			{
				client.Close();
			}
		}

		/// <summary>
		/// "\0\xFF\x3" + args + "\0", login, password (RSA'd, both empty for an anonymous client), a
		/// MAC when bit 1 of args is set, the region.
		/// </summary>
		private void ReadLogin()
		{
			string magic = req.GetString();
			if (magic.Length < 4 || magic[0] != '\0' || magic[1] != '\u00ff' || magic[2] != '\u0003')
				throw new IOException("Not an RPC login");
			string encodedLogin = req.GetString();
			string encodedPassword = req.GetString();
			if ((magic[3] & 1) != 0)
				req.GetString();
			req.GetInt();

			if (encodedLogin.Length == 0 && encodedPassword.Length == 0)
			{
				loginState = LoginState.Anonymous;
				return;
			}

			string plainLogin = server.Decrypt(encodedLogin);
			string plainPassword = server.Decrypt(encodedPassword);
			if (plainLogin == null || plainPassword == null)
			{
				loginState = LoginState.Undecryptable;
				return;
			}

			login = plainLogin.Trim().ToLowerInvariant();
			string password;
			if (!server.Settings.Accounts.TryGetValue(login, out password))
				loginState = LoginState.NotExists;
			else if (password != plainPassword)
				loginState = LoginState.PasswordIncorrect;
			else
				loginState = LoginState.Valid;
		}

		private void Handle(string method, ReplyWriter r)
		{
			// test and account_status report a bad login in their own answer
			if (method != "test" && method != "account_status" && method != "get_publickey")
			{
				if (loginState != LoginState.Anonymous && loginState != LoginState.Valid)
					throw new RpcError(2, "Login failed", false);
				if (SignedInMethods.Contains(method) && loginState != LoginState.Valid)
					throw new RpcError(5, "Sign in first", false);
			}

			switch (method)
			{
				case "get_publickey":
					r.Byte(ReplyWriter.ResultOK);
					r.String(server.PublicKeyString);
					break;

				case "test":
					{
						string hello = req.GetString();
						r.Byte(ReplyWriter.ResultOK);
						r.String(hello);
						r.Bool(loginState == LoginState.Valid);
						break;
					}

				case "account_status":
					req.GetString();	// partner ID
					req.GetString();	// partner type
					AccountStatus(r);
					break;

				case "pp_info":
					req.GetString();
					req.GetString();
					// no partner: no link, no window title
					r.Byte(ReplyWriter.ResultOK);
					r.String(string.Empty);
					r.String(string.Empty);
					r.String(string.Empty);
					break;

				case "search":
				case "search_virtual":
				case "search_s":
					{
						string text = req.GetString();
						HashSet<string> groups = ReadSearchGroups(method);
						bool more = ReadSearchOptions();
						List<IndexedFile> found = FindFiles(text, groups);
						r.Byte(ReplyWriter.ResultOK);
						for (int i = 0; i < found.Count && i < Limit(more); i++)
						{
							r.Bool(true);
							WriteFile(r, found[i]);
						}
						r.Bool(false);
						break;
					}

				case "search_threads":
				case "search_threads_virtual":
				case "search_threads_s":
					{
						string text = req.GetString();
						HashSet<string> groups = ReadSearchGroups(method);
						bool more = ReadSearchOptions();
						List<IndexedFilegroup> found = FindFilegroups(text, groups);
						r.Byte(ReplyWriter.ResultOK);
						r.Bool(found.Count > Limit(more));
						for (int i = 0; i < found.Count && i < Limit(more); i++)
						{
							r.Bool(true);
							WriteFilegroup(r, found[i]);
						}
						r.Bool(false);
						break;
					}

				case "search_images":
				case "search_images_virtual":
					{
						string text = req.GetString();
						int start = req.GetInt();
						int end = req.GetInt();
						ReadThumbnailQuality();
						req.GetString();	// language
						HashSet<string> groups = method == "search_images" ? AllGroups() : ReadGroupList();
						List<IndexedFile> found = FindImages(groups, 0).FindAll(f => Matches(text, f.FileName + " " + f.Filegroup.Title));
						r.Byte(ReplyWriter.ResultOK);
						r.Int(found.Count);
						WriteThumbnails(r, found, start, end);
						break;
					}

				case "group_threads":
				case "group_threads_v":
				case "group_threads_s":
					GroupThreads(r, ReadGroups(method));
					break;

				case "group_files":
					{
						HashSet<string> groups = ReadGroups(method);
						int start = req.GetInt();
						int count = req.GetInt();
						List<IndexedFile> files = new List<IndexedFile>();
						foreach (IndexedFile file in index.Files.Values)
							if (groups.Contains(file.Group))
								files.Add(file);
						files.Sort((a, b) => b.Date.CompareTo(a.Date));
						r.Byte(ReplyWriter.ResultOK);
						r.Int(files.Count);
						for (int i = Math.Max(0, start); i < files.Count && i < start + count; i++)
						{
							r.Bool(true);
							WriteFile(r, files[i]);
						}
						r.Bool(false);
						break;
					}

				case "thumbnail_overview":
				case "thumbnail_overview_v":
				case "thumbnail_overview_s":
					ThumbnailOverview(r, ReadGroups(method));
					break;

				case "thumbnails_for_group":
				case "thumbnails_for_group_v":
				case "thumbnails_for_group_s":
					{
						HashSet<string> groups = ReadGroups(method);
						int date = req.GetInt();
						int start = req.GetInt();
						int end = req.GetInt();
						ReadThumbnailQuality();
						List<IndexedFile> images = FindImages(groups, date);
						r.Byte(ReplyWriter.ResultOK);
						r.Int(images.Count);
						WriteThumbnails(r, images, start, end);
						break;
					}

				case "thumbnails_for_thread":
					{
						IndexedFilegroup filegroup = FindFilegroup(req.GetLong());
						int start = req.GetInt();
						int count = req.GetInt();
						ReadThumbnailQuality();
						List<IndexedFile> images = new List<IndexedFile>();
						if (filegroup != null)
							images = filegroup.Files.FindAll(f => f.Thumbnail != null);
						r.Byte(ReplyWriter.ResultOK);
						r.Int(images.Count);
						WriteThumbnails(r, images, start, start + count);
						break;
					}

				case "thread_files":
					{
						IndexedFilegroup filegroup = FindFilegroup(req.GetLong());
						r.Byte(ReplyWriter.ResultOK);
						r.Bool(filegroup != null);
						if (filegroup != null)
						{
							WriteFilegroup(r, filegroup);
							foreach (IndexedFile file in filegroup.Files)
							{
								r.Bool(true);
								WriteFile(r, file);
							}
						}
						r.Bool(false);
						break;
					}

				case "get_nfo":
					{
						IndexedFilegroup filegroup = FindFilegroup(req.GetLong());
						r.Byte(ReplyWriter.ResultOK);
						bool has = filegroup != null && filegroup.Nfo != null;
						r.Bool(has);
						if (has)
							r.Bytes(filegroup.Nfo);
						break;
					}

				case "get_comments":
					{
						IndexedFilegroup filegroup = FindFilegroup(req.GetLong());
						r.Byte(ReplyWriter.ResultOK);
						if (filegroup != null)
						{
							foreach (IndexedComment comment in filegroup.Comments)
							{
								r.Bool(true);
								WriteComment(r, comment);
							}
						}
						r.Bool(false);
						break;
					}

				case "create_comment":
					CreateComment(r);
					break;

				case "get_files":
					{
						List<long> fileIDs = req.GetLongList();
						r.Byte(ReplyWriter.ResultOK);
						foreach (long fileID in fileIDs)
						{
							IndexedFile file;
							if (index.Files.TryGetValue(fileID, out file))
							{
								r.Bool(true);
								WriteFile(r, file);
							}
						}
						r.Bool(false);
						break;
					}

				case "msgid":
					{
						IndexedFile file;
						if (!index.Files.TryGetValue(req.GetLong(), out file))
							throw new RpcError(3, "File not found", true);
						r.Byte(ReplyWriter.ResultOK);
						WriteParts(r, file);
						break;
					}

				case "msgid_batch":
					{
						int n = req.GetInt();
						List<long> fileIDs = new List<long>();
						for (int i = 0; i < n; i++)
							fileIDs.Add(req.GetLong());
						r.Byte(ReplyWriter.ResultOK);
						foreach (long fileID in fileIDs)
						{
							IndexedFile file;
							if (!index.Files.TryGetValue(fileID, out file))
								continue;
							r.Bool(true);
							r.Long(fileID);
							WriteParts(r, file);
						}
						r.Bool(false);
						break;
					}

				case "notify_file_not_found":
					index.CheckFilesExist(req.GetLongList());
					r.Byte(ReplyWriter.ResultOK);
					break;

				case "rarpwd_query_list":
					{
						List<string> passwords;
						server.RarPasswords.TryGetValue(req.GetString(), out passwords);
						r.Byte(ReplyWriter.ResultOK);
						if (passwords != null)
						{
							foreach (string password in passwords)
							{
								r.Bool(true);
								r.String(password);
							}
						}
						r.Bool(false);
						break;
					}

				case "rarpwd_send":
					{
						string hash = req.GetString();
						string password = req.GetString();
						List<string> passwords;
						if (!server.RarPasswords.TryGetValue(hash, out passwords))
							server.RarPasswords[hash] = passwords = new List<string>();
						if (!passwords.Contains(password))
							passwords.Add(password);
						r.Byte(ReplyWriter.ResultOK);
						break;
					}

				case "chat_setnickname":
					{
						string nickname = req.GetString().Trim();
						req.GetBool();	// register
						if (nickname.Length == 0)
							throw new RpcError(9, "Nickname not set", true);
						string holder;
						if (server.Nicknames.TryGetValue(nickname.ToLowerInvariant(), out holder) && holder != login)
							throw new RpcError(8, "Nickname in use", true);
						foreach (string old in new List<string>(server.Nicknames.Keys))
							if (server.Nicknames[old] == login)
								server.Nicknames.Remove(old);
						server.Nicknames[nickname.ToLowerInvariant()] = login;
						r.Byte(ReplyWriter.ResultOK);
						r.String(nickname);
						break;
					}

				case "server_list":
					ServerList(r);
					break;

				default:
					throw new RpcError(5, "No permission", false);
			}
		}

		private void AccountStatus(ReplyWriter r)
		{
			int status;
			long bytesLeft = 0;
			switch (loginState)
			{
				case LoginState.Valid:
					// billing: unpaid unless a test marked the account paid
					if (server.IsPaid(login))
					{
						status = StatusOK;
						bytesLeft = BytesUnlimited;
					}
					else
						status = StatusDownloadLimit;
					break;
				case LoginState.NotExists: status = StatusNotExists; break;
				case LoginState.PasswordIncorrect: status = StatusPasswordIncorrect; break;
				case LoginState.Undecryptable: status = StatusNameInvalid; break;
				default: throw new RpcError(5, "Sign in first", true);
			}
			r.Byte(ReplyWriter.ResultOK);
			r.Int(status);
			r.Long(bytesLeft);
			r.Bool(false);		// can rename
			r.Bool(false);		// flatrate
			r.String("user");	// mode: no admin
			r.String(string.Empty);
			r.String(string.Empty);
			r.String(string.Empty);
		}

		private void GroupThreads(ReplyWriter r, HashSet<string> groups)
		{
			string mode = req.GetStringA();
			long index = req.GetLong();
			int count = req.GetInt();
			bool sortDate = req.GetBool();

			List<IndexedFilegroup> list = new List<IndexedFilegroup>();
			IndexedFilegroup last = null;
			foreach (IndexedFilegroup filegroup in this.index.Filegroups.Values)
			{
				if (!groups.Contains(filegroup.Group))
					continue;
				list.Add(filegroup);
				if (last == null || filegroup.Seq > last.Seq)
					last = filegroup;
			}
			// ascending: latest (or top rated) last; the client turns the page round
			if (sortDate)
				list.Sort((a, b) => a.LastDate != b.LastDate ? a.LastDate.CompareTo(b.LastDate) : a.Seq.CompareTo(b.Seq));
			else
				list.Sort((a, b) => a.AvgRating != b.AvgRating ? a.AvgRating.CompareTo(b.AvgRating)
					: a.Comments.Count != b.Comments.Count ? a.Comments.Count.CompareTo(b.Comments.Count)
					: a.LastDate.CompareTo(b.LastDate));

			// "end": the index counts from the newest end
			int start = mode == "end" ? list.Count - (int)index - count : (int)index;
			int end = start + count;

			r.Byte(ReplyWriter.ResultOK);
			r.Int(list.Count);
			r.Long(last == null ? 0 : last.ID);
			for (int i = Math.Max(0, start); i < end && i < list.Count; i++)
			{
				r.Bool(true);
				WriteFilegroup(r, list[i]);
			}
			r.Bool(false);
		}

		/// <summary>
		/// One entry a day with images, newest day first.
		/// </summary>
		private void ThumbnailOverview(ReplyWriter r, HashSet<string> groups)
		{
			SortedDictionary<int, List<IndexedFile>> days = new SortedDictionary<int, List<IndexedFile>>();
			foreach (IndexedFile image in FindImages(groups, 0))
			{
				List<IndexedFile> day;
				if (!days.TryGetValue(DayKey(image.Date), out day))
					days[DayKey(image.Date)] = day = new List<IndexedFile>();
				day.Add(image);
			}
			List<int> keys = new List<int>(days.Keys);
			keys.Reverse();

			r.Byte(ReplyWriter.ResultOK);
			foreach (int key in keys)
			{
				List<IndexedFile> day = days[key];
				r.Bool(true);
				r.Long(UsenetIndex.MakeID("n|" + day[0].Group));
				r.Int(key);
				r.Long(day[day.Count - 1].ID);
				r.Long(day[0].ID);
				r.Int(day.Count);
			}
			r.Bool(false);
		}

		private void CreateComment(ReplyWriter r)
		{
			IndexedFilegroup filegroup = FindFilegroup(req.GetLong());
			string text = req.GetString();
			string author = req.GetString();
			string language = req.GetString();
			int rating = req.GetInt();
			bool toChat = req.GetBool();
			int colour = req.GetInt();
			int ratingImage = req.GetInt();
			int ratingAudio = req.GetInt();
			if (filegroup == null)
				throw new RpcError(6, "Thread not found", true);
			// the client sends the comment twice: to the edit server, which stores it, and to the
			// chat server, which only announces it in the chat room
			if (toChat)
			{
				r.Byte(ReplyWriter.ResultOK);
				return;
			}

			IndexedComment comment = index.AddComment(filegroup);
			comment.Text = text;
			comment.Author = author;
			comment.Language = language;
			comment.Rating = rating;
			comment.Colour = colour;
			comment.RatingImage = ratingImage;
			comment.RatingAudio = ratingAudio;
			r.Byte(ReplyWriter.ResultOK);
		}

		/// <summary>
		/// The local NNTP server as one provider with a plain and a TLS address, then the NNTP
		/// tuning values.
		/// </summary>
		private void ServerList(ReplyWriter r)
		{
			ServerSettings s = server.Settings;
			r.Byte(ReplyWriter.ResultOK);
			r.Date(DateTime.Now);

			r.Bool(true);
			r.Long(1);				// ID
			r.String("Local NNTP server " + s.NntpHost);
			r.Bool(false);			// account test
			r.Bool(false);			// limit error
			r.Bool(false);			// login avi
			r.String(string.Empty);	// login prefix
			r.String(string.Empty);	// login postfix
			r.Int(100);				// weight
			r.Bool(false);			// select group
			r.Bool(false);			// flatrate
			r.Bool(true);			// client headers
			r.Bool(true);			// client posting
			r.Bool(false);			// upload server
			r.Bool(true);			// client streaming
			r.Int(0);				// retention days: no limit
			r.Bool(false);

			WriteAddress(r, 1, s.NntpHost, s.NntpPort, false, 0);
			WriteAddress(r, 2, s.NntpHost, s.NntpTlsPort, true, SslFlagsSelfSigned);
			r.Bool(false);

			RpcNntpDefaults(r);
		}

		private static void WriteAddress(ReplyWriter r, long addressID, string host, int port, bool ssl, int sslFlags)
		{
			r.Bool(true);
			r.String(host);
			r.Long(1);				// provider ID
			r.Int(0);				// address type
			r.Int(port);
			r.Bool(ssl);
			r.String(ssl ? host : string.Empty);
			r.Int(sslFlags);
			r.Bool(false);			// time zone
			r.Int(0);
			r.Int(0);
			r.Long(addressID);
		}

		/// <summary>
		/// Adjust speed, minimum speed, minimum speed timeout, receive and send timeout (seconds).
		/// </summary>
		private static void RpcNntpDefaults(ReplyWriter r)
		{
			r.Int(50);
			r.Int(10);
			r.Int(120);
			r.Int(60);
			r.Int(60);
		}

		// ---- request parts

		/// <summary>
		/// The groups a call names: one group (A), a list of groups (GL, "_v"/"_virtual"), or a
		/// preset category (SC, "_s"). An empty list means all indexed groups.
		/// </summary>
		private HashSet<string> ReadGroups(string method)
		{
			if (method.EndsWith("_v") || method.EndsWith("_virtual"))
				return ReadGroupList();
			if (method.EndsWith("_s"))
			{
				int category = req.GetInt();
				HashSet<string> groups = new HashSet<string>();
				foreach (KeyValuePair<string, List<int>> group in server.Settings.Groups)
					if (group.Value.Contains(category))
						groups.Add(group.Key);
				return groups;
			}
			HashSet<string> one = new HashSet<string>();
			one.Add(req.GetStringA().ToLowerInvariant());
			return one;
		}

		/// <summary>
		/// Plain search names a category string: "ALL" (or empty) or a group name.
		/// </summary>
		private HashSet<string> ReadSearchGroups(string method)
		{
			if (method == "search" || method == "search_threads")
			{
				string category = req.GetStringA().ToLowerInvariant();
				if (server.Settings.Groups.ContainsKey(category))
					return new HashSet<string> { category };
				return AllGroups();
			}
			return ReadGroups(method);
		}

		private HashSet<string> ReadGroupList()
		{
			HashSet<string> groups = new HashSet<string>();
			foreach (string group in req.GetGroupList())
				groups.Add(group.ToLowerInvariant());
			return groups.Count == 0 ? AllGroups() : groups;
		}

		private HashSet<string> AllGroups()
		{
			return new HashSet<string>(server.Settings.Groups.Keys);
		}

		/// <summary>
		/// B more, S language, B generated; returns more.
		/// </summary>
		private bool ReadSearchOptions()
		{
			bool more = req.GetBool();
			req.GetString();
			req.GetBool();
			return more;
		}

		private void ReadThumbnailQuality()
		{
			req.GetBool();
			req.GetBool();
		}

		private static int Limit(bool more)
		{
			return more ? 1000 : 200;
		}

		// ---- lookups

		private IndexedFilegroup FindFilegroup(long id)
		{
			IndexedFilegroup filegroup;
			index.Filegroups.TryGetValue(id, out filegroup);
			return filegroup;
		}

		/// <summary>
		/// Every word of the query (case ignored) occurs in the text.
		/// </summary>
		private static bool Matches(string query, string text)
		{
			text = text.ToLowerInvariant();
			foreach (string word in query.ToLowerInvariant().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				if (!text.Contains(word))
					return false;
			return true;
		}

		private List<IndexedFile> FindFiles(string query, HashSet<string> groups)
		{
			List<IndexedFile> found = new List<IndexedFile>();
			foreach (IndexedFile file in index.Files.Values)
				if (groups.Contains(file.Group) && Matches(query, file.Subject))
					found.Add(file);
			found.Sort((a, b) => b.Date.CompareTo(a.Date));
			return found;
		}

		private List<IndexedFilegroup> FindFilegroups(string query, HashSet<string> groups)
		{
			List<IndexedFilegroup> found = new List<IndexedFilegroup>();
			foreach (IndexedFilegroup filegroup in index.Filegroups.Values)
			{
				if (!groups.Contains(filegroup.Group))
					continue;
				string text = filegroup.Title;
				foreach (IndexedFile file in filegroup.Files)
					text += " " + file.FileName;
				if (Matches(query, text))
					found.Add(filegroup);
			}
			found.Sort((a, b) => b.LastDate.CompareTo(a.LastDate));
			return found;
		}

		/// <summary>
		/// Images with a thumbnail in the groups, of one day (yyyyMMdd) unless day is 0, newest first.
		/// </summary>
		private List<IndexedFile> FindImages(HashSet<string> groups, int day)
		{
			List<IndexedFile> found = new List<IndexedFile>();
			foreach (IndexedFile file in index.Files.Values)
				if (file.Thumbnail != null && groups.Contains(file.Group) && (day <= 0 || DayKey(file.Date) == day))
					found.Add(file);
			found.Sort((a, b) => b.Date.CompareTo(a.Date));
			return found;
		}

		private static int DayKey(DateTime date)
		{
			return date.Year * 10000 + date.Month * 100 + date.Day;
		}

		// ---- records

		/// <summary>
		/// Art: as RpcClient.GetArticle reads it.
		/// </summary>
		private static void WriteFile(ReplyWriter r, IndexedFile file)
		{
			r.Long(file.ID);
			r.String(file.Subject);
			r.String(file.Author);
			r.Long(file.Size);
			r.Date(file.Date);
			r.Int(file.TotalParts);
			r.String(file.FirstMessageID);
			r.String(file.Group);
			r.Long(file.Filegroup.ID);
			r.Bool(file.Complete);
			r.Bool(false);			// upload file
		}

		/// <summary>
		/// FG: as RpcClient.GetThread reads it.
		/// </summary>
		private static void WriteFilegroup(ReplyWriter r, IndexedFilegroup filegroup)
		{
			r.Long(filegroup.ID);
			r.String(filegroup.Title);
			r.Long(filegroup.Size);
			r.Int(filegroup.Files.Count);
			r.Date(filegroup.LastDate);
			r.String(filegroup.Group);
			r.Bool(false);			// index
			r.Bool(filegroup.Nfo != null);
			r.Int(filegroup.ThreadType);
			r.Int(filegroup.Comments.Count);
			r.Int(filegroup.AvgRating);
			r.Int(0);				// flags
		}

		/// <summary>
		/// I number of parts, then [I part, I size, A message-id]*.
		/// </summary>
		private static void WriteParts(ReplyWriter r, IndexedFile file)
		{
			r.Int(file.Parts.Count);
			foreach (IndexedPart part in file.Parts.Values)
			{
				r.Bool(true);
				r.Int(part.Number);
				r.Int(part.Size);
				r.String(part.MessageID);
			}
			r.Bool(false);
		}

		/// <summary>
		/// THUMBS: the records of [start, end), then their contents.
		/// </summary>
		private static void WriteThumbnails(ReplyWriter r, List<IndexedFile> images, int start, int end)
		{
			start = Math.Max(0, start);
			end = Math.Min(end, images.Count);
			for (int i = start; i < end; i++)
			{
				IndexedFile image = images[i];
				r.Bool(true);
				r.Long(image.ID);
				r.String(image.Group);
				r.Long(image.Filegroup.ID);
				r.String(image.FileName);
				r.String(image.Author);
				r.Int(image.ImageWidth);
				r.Int(image.ImageHeight);
				r.Int(image.ImageWidth);	// the thumbnail is the image itself
				r.Int(image.ImageHeight);
				r.Date(image.Date);
				r.Bool(false);				// movie
				r.Int(image.TotalParts);
				r.String(image.FirstMessageID);
				r.String(image.Filegroup.Title);
				r.Int((int)image.Size);
			}
			r.Bool(false);
			for (int i = start; i < end; i++)
			{
				r.Bool(true);
				r.Long(images[i].ID);
				r.Bytes(images[i].Thumbnail);
			}
			r.Bool(false);
		}

		/// <summary>
		/// As RpcClient.GetComment reads it; no partner links, no spam links.
		/// </summary>
		private static void WriteComment(ReplyWriter r, IndexedComment comment)
		{
			r.Long(comment.ID);
			r.Long(comment.ThreadID);
			r.String(comment.Author);
			r.String(comment.Text);
			r.String(comment.Language);
			r.Int(comment.Rating);
			r.Date(comment.Created);
			r.Int(comment.Colour);
			r.Int(comment.RatingImage);
			r.Int(comment.RatingAudio);
			r.Bool(false);
			r.Bool(false);
		}
	}
}
