/*
 * Exchanges binary requests and replies with a set of backend servers over a socket wrapped in an
 * RpcStream. A constructor maps the ServerType to a server, connects, and, when the type needs
 * credentials and no public key is stored yet, fetches one through a second anonymous client and
 * stores it. It then writes login data. The remote operations then share one order: Call writes
 * the method header, the caller writes the arguments, CheckError flushes and consumes the status
 * and progress frames, and private Get* readers decode the reply. Most repeated items arrive each
 * preceded by true, and a false ends the list. One instance owns one connection until Close or
 * Dispose.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using NntpApp.util;
using NntpApp.nntp.proxy;
using NntpApp.nntp.thumbnail;
using NntpApp.nntp.chat;
using NntpApp.nntp.update;

namespace NntpApp.nntp.server
{
    /// <summary>
    /// Client to make remote procedure calls (RPC)
    /// </summary>
    public class RpcClient : IDisposable
    {
        /// <summary>
        /// Written into the header of every request by Call and into its log line, so changing it
        /// changes what each request announces to the server.
        /// </summary>
        private const int ApiVersion = 91;
        /// <summary>
        /// GetRpcServerForType and the host-name constructor both use this port; no path in this
        /// class picks another.
        /// </summary>
        public const int DefaultPort = 443;

        /// <summary>
        /// Status bytes that CheckError reads at the start of a reply. An error byte is followed by
        /// a message and ends in an RpcException. A progress byte is followed by an int and a
        /// string, and the loop continues. Any other byte, ResultOK included, ends the status phase
        /// and leaves the stream at the result data.
        /// </summary>
        public const byte ResultError = 0;
        public const byte ResultOK = 1;
        public const byte ResultProgress = 2;

        /// <summary>
        /// Chooses the logical server name in GetRpcServerForType and, through RequiresAccountInfo,
        /// whether DoLogin sends real credentials or the empty account.
        /// </summary>
        public enum ServerType
        {
            Search = 0,
            Chat = 1,
            Edit = 2,
            Thumbnail = 3,
            DNS = 4,
            EditAnonymous = 5,
            Update = 6,
            UpdateRelease = 7,
            Upload = 8,
            SearchAnonymous = 9,
            ThumbnailAnonymous = 10,
            ChatAnonymous = 11,
            UploadAnonymous = 12
        }

        /// <summary>
        /// Result of Test: Failed when the echoed text differs, AccountInvalid when the echo
        /// matches but the server's validity flag is false, Success otherwise.
        /// </summary>
        public enum TestResultEnum
        {
            Failed,
            AccountInvalid,
            Success
        }

        /// <summary>
        /// Each constructor sets this before Connect runs, because Connect and DoLogin call
        /// RequiresAccountInfo, which reads it.
        /// </summary>
        private ServerType serverType;
        /// <summary>
        /// Socket obtained from SocketFactory. It is null before connecting and after Close, and
        /// GetLog changes its receive timeout directly.
        /// </summary>
        private Socket client;
        /// <summary>
        /// Every request is written and every reply read through this stream. Close sets it to
        /// null, so any call made on the instance after Close fails when it dereferences it.
        /// </summary>
        public RpcStream str;

        /// <summary>
        /// Shared by all instances. It supplies the missing-account text in Connect and the
        /// err_&lt;code&gt; lookups in TranslateMessage.
        /// </summary>
        private static XResource resources = new XResource("RPC Errors");

        /// <summary>
        /// Connects to the Search server and lets DoLogin pick the account, because a null account
        /// is passed on.
        /// </summary>
        public RpcClient() : this(ServerType.Search, null)
        {
        }

        public RpcClient(Account account)
            : this(ServerType.Search, account)
        {
        }

        /// <summary>
        /// Every constructor connects at once. A constructed instance has therefore already written
        /// its login data, and a failure surfaces as an exception from the constructor.
        /// </summary>
        public RpcClient(ServerType type, Account account)
        {
            serverType = type;
            Connect(type, account);
        }

        public RpcClient(ServerType type)
        {
            serverType = type;
            Connect(type);
        }

        /// <summary>
        /// The host name is used directly with DefaultPort, so GetRpcServerForType and its
        /// UrlMapping step are skipped. The type is still Search, so credentials are required.
        /// </summary>
        public RpcClient(string server)
        {
            serverType = ServerType.Search;
            Connect(server, DefaultPort, null);
        }

        /// <summary>
        /// The factories below only pick a ServerType. The constructor connects and logs in with
        /// the account that DoLogin selects from a null argument.
        /// </summary>
        public static RpcClient Search()
        {
            return new RpcClient(ServerType.Search);
        }

        public static RpcClient SearchAnonymous()
        {
            return new RpcClient(ServerType.SearchAnonymous);
        }

        public static RpcClient Chat()
        {
            return new RpcClient(ServerType.Chat);
        }

        public static RpcClient Edit()
        {
            return new RpcClient(ServerType.Edit);
        }

        public static RpcClient Upload()
        {
            return new RpcClient(ServerType.Upload);
        }

        public static RpcClient Thumbnail()
        {
            return new RpcClient(ServerType.Thumbnail);
        }

        public static RpcClient ThumbnailAnonymous()
        {
            return new RpcClient(ServerType.ThumbnailAnonymous);
        }

        private void Connect(ServerType type)
        {
            Connect(type, null);
        }


        /// <summary>
        /// Resolves the logical server for the type into a mapped host and port, then connects with
        /// the given account, which may be null.
        /// </summary>
        private void Connect(ServerType type, Account account)
        {
            string server;
            int port;
            GetRpcServerForType(type, out server, out port);
            Connect(server, port, account);
        }


        private void Connect(string server, int port, Account account)
        {
            // This check sits outside both try blocks. A missing account therefore raises a plain
            // Exception, fires no connect-failed event and is not wrapped in RpcConnectException.
            if (RequiresAccountInfo() && !AppConfig.Instance.IsAccountConfigured)
                throw new Exception(resources.TranslateAppName(resources["err_account"], false));

            try
            {
                // Any exception from here to the end of login reaches the outer catch, so callers
                // see RpcConnectException for socket, key-fetch and login failures alike.
                client = SocketFactory.Instance.Connect(server, port, false, 10, false, null,
                    SSLFlagsEnum.None);

                try
                {
                    // timeout for long operations like thumbnails
                    client.SetSendTimeout(30000);
                    // Send and receive timeouts are both set to 30000 before any traffic. GetLog
                    // later raises the receive timeout again for its open-ended read.
                    client.SetReceiveTimeout(30000);
                    str = new RpcStream(client.GetStream());

                    // Only account-bound types need the key, and only while none is stored. The
                    // nested client uses SearchAnonymous, which RequiresAccountInfo excludes, so
                    // its own Connect skips this block and cannot recurse. The key is saved and
                    // handed to the main account before DoLogin sends credentials on this
                    // connection.
                    if (RequiresAccountInfo() && String.IsNullOrEmpty(AppConfig.Instance.PublicKey))
                    {
                        // first run, fetch the public key from the anonymous search server
                        using (RpcClient anonClient = new RpcClient(ServerType.SearchAnonymous))
                        {
                            AppConfig.Instance.PublicKey = anonClient.GetPublicKey();
                            AppConfig.Instance.Save();
                            AccountManager.Instance.MainAccount.SetPublicKey(AppConfig.Instance.PublicKey);
                        }
                    }

                    // Login runs inside the inner try, so a failing login also closes the socket
                    // before the exception is wrapped.
                    DoLogin(account);
                }
                catch (Exception)
                {
                    // make sure the connection is closed
                    Close();
                    // A bare throw keeps the original exception and stack for the outer catch,
                    // which fires the failure event and wraps it.
                    throw;
                }
            }
            catch (Exception ex)
            {
                AppEvents.FireRpcServerConnectFailed(server, port);
                throw new RpcConnectException(ex);
            }
        }

        /// <summary>
        /// Returns true for Search, Chat, Edit, Thumbnail, Upload and UpdateRelease, and for any
        /// integer cast to ServerType that is not listed here. It returns false for the seven
        /// listed types, DNS and Update among them.
        /// </summary>
        private bool RequiresAccountInfo()
        {
            return (serverType != ServerType.SearchAnonymous && serverType != ServerType.DNS &&
                    serverType != ServerType.EditAnonymous && serverType != ServerType.Update &&
                    serverType != ServerType.ThumbnailAnonymous && serverType != ServerType.ChatAnonymous &&
                    serverType != ServerType.UploadAnonymous);
        }

        /// <summary>
        /// Picks the credentials. Anonymous-style types send Account.EmptyAccount. An explicit
        /// account is used as given, without a MAC address. A null account is replaced by
        /// AccountManager's suitable account, and only in that case, and only for a trial
        /// configuration, is a MAC address looked up. No reply is read here.
        /// </summary>
        private void DoLogin(Account account)
        {
            string macAddr = null;
            int logonArgs = 0;

            if (!RequiresAccountInfo())
                account = Account.EmptyAccount;
            else if (account == null)
            {
                account = AccountManager.Instance.GetSuitableAccount();

                if (AppConfig.Instance.IsTrialAccount)
                {
                    // When a MAC address is found, logonArgs gets the value 1 and the address is
                    // sent after the password. The flag in the header and the extra string
                    // therefore always appear together.
                    macAddr = ServerTrialAccountUtil.GetMacAddress();
                    if (StringUtil.IsNotEmpty(macAddr))
                        logonArgs |= 1;
                }
            }

            // The fixed login header carries logonArgs as one embedded character. The field order
            // (header, login, password, optional MAC, region ID) is what the server reads, so it
            // must not be rearranged.
            str.SendString("\0ÿ\x3" + (char)logonArgs + "\0");
            str.SendString(account.LoginEncoded);
            str.SendString(account.PasswordEncoded);

            if (StringUtil.IsNotEmpty(macAddr))
                str.SendString(macAddr);

            // The region ID ends the login data. The server's verdict is not awaited here.
            str.SendInt(Settings.RegionID);
        }

        /// <summary>
        /// Flushes first so that buffered request bytes reach the server before the read blocks.
        /// Progress frames may repeat and go to the Progress handlers on the calling thread. For
        /// example, the bytes 2,(50,"a"),2,(100,"b"),1 fire the handler twice and return. Every
        /// operation must run this before reading its results, or the status byte would be read as
        /// data.
        /// </summary>
        public void CheckError()
        {
            str.Flush();
            while (true)
            {
                int result = str.GetByte();

                if (result == ResultError)
                {
                    string message = str.GetString();
                    // The code is taken from the raw text before TranslateMessage replaces it,
                    // because a translated message may no longer carry the numeric prefix.
                    int code = GetErrorCode(message);
                    message = TranslateMessage(message);
                    throw new RpcException(message, code);
                }

                if (result == ResultProgress)
                {
                    int val = str.GetInt();
                    string descr = str.GetString();
                    if (progressHandler != null)
                        progressHandler(val, descr);
                }
                else
                {
                    // not error
                    break;
                }
            }
        }

        /// <summary>
        /// Given "123-text", the code 123 selects resources["err_123"]. If that entry is null, or
        /// the message has no code, the untranslated text is returned unchanged.
        /// </summary>
        private string TranslateMessage(string msg)
        {
            int code = GetErrorCode(msg);
            if (code != -1)
            {
                string translated = resources["err_" + code];
                if (translated != null)
                    return translated;
            }

            return msg;
        }

        /// <summary>
        /// Parses the text before the first dash, so "42-text" yields 42. A message without a dash
        /// yields -1. A non-numeric prefix such as "abc-x" is handed to StringUtil.ToInt with -1 as
        /// its fallback argument.
        /// </summary>
        private int GetErrorCode(string msg)
        {
            int index = msg.IndexOf('-');
            if (index != -1)
                return NntpApp.util.StringUtil.ToInt(msg.Substring(0, index), -1);
            else
                return -1;
        }

        /// <summary>
        /// Compression defaults to on. The chat, log, update-check, update-download and
        /// abuse-search calls pass false instead.
        /// </summary>
        public void Call(string method)
        {
            Call(method, true);
        }

        /// <summary>
        /// Starts a request. EndOfMethodCall runs first, and then the fixed header is written:
        /// method name, ApiVersion, application version, platform name, compression flag, language
        /// ID and a reserved zero. The stream's GZip flag is switched only after the header is
        /// written, to the same value announced inside it.
        /// </summary>
        public void Call(string method, bool enableCompression)
        {
            AppLog.Log("rpc: " + method + ", ApiVers:" + ApiVersion +
                ", AppVers:" + Partner.Instance.GetVersion());

            str.EndOfMethodCall();
            str.SendStringA(method);
            str.SendInt(ApiVersion);
            str.SendString(Partner.Instance.GetVersion());
            str.SendString(PlatformSpecific.Instance.Name);
            str.SendBool(enableCompression);
            str.SendInt(Settings.LanguageID);
            str.SendInt(0);  // reserved

            str.EnableGZipCompression = enableCompression;
        }

        #region SearchFiles

        /// <summary>
        /// Collects every result into a list through List.Add and returns it once the false
        /// terminator is read. The callback overload below avoids holding everything at once.
        /// </summary>
        public List<Article> SearchFiles(string searchText, string category, bool moreResults,
            bool isGeneratedQuery)
        {
            List<Article> files = new List<Article>();
            SearchFiles(searchText, category, moreResults, isGeneratedQuery,
                new SearchFileDlg(files.Add));
            return files;
        }

        public delegate void SearchFileDlg(Article article);
        /// <summary>
        /// These three variants differ only in method name and in how the category is encoded: a
        /// name here, a group-name list for the virtual form, a preset ID for the system form. All
        /// three end in _SearchFiles.
        /// </summary>
        public void SearchFiles(string searchText, string category, bool moreResults,
            bool isGeneratedQuery, SearchFileDlg processFile)
        {
            Call("search");
            str.SendString(searchText);
            str.SendStringA(category);
            _SearchFiles(moreResults, isGeneratedQuery, processFile);
        }

        public void SearchFilesVirtual(string searchText, NewsgroupList.Category category,
            bool moreResults, bool isGeneratedQuery, SearchFileDlg processFile)
        {
            Call("search_virtual");
            str.SendString(searchText);
            SendCategory(category);
            _SearchFiles(moreResults, isGeneratedQuery, processFile);
        }

        public void SearchFilesSystem(string searchText, SystemCategory category,
            bool moreResults, bool isGeneratedQuery, SearchFileDlg processFile)
        {
            Call("search_s");
            str.SendString(searchText);
            SendSystemCategory(category);
            _SearchFiles(moreResults, isGeneratedQuery, processFile);
        }

        /// <summary>
        /// This is the shared tail: the more-results flag, the language, the generated-query flag,
        /// then CheckError. Articles then arrive, each preceded by true, until false. The callback
        /// runs while the reply is still being read from this connection.
        /// </summary>
        private void _SearchFiles(bool moreResults, bool isGeneratedQuery, SearchFileDlg processFile)
        {
            str.SendBool(moreResults);
            str.SendString(Settings.Language);
            str.SendBool(isGeneratedQuery);
            CheckError();

            while (str.GetBool())
            {
                Article art = GetArticle();
                processFile(art);
            }
        }

        /// <summary>
        /// Sends the names of the subscribed groups in the category, capped by
        /// SendGroupNamesVirtual. A null category, or one with no subscribed groups, sends only the
        /// false terminator.
        /// </summary>
        private void SendCategory(NewsgroupList.Category category)
        {
            List<string> groupnames = new List<string>();
            if (category != null)
            {
                List<Newsgroup> groups = NewsgroupList.Subscribed.GetNewsgroupsForCategory(category);
                if (groups != null)
                {
                    foreach (Newsgroup group in groups)
                        groupnames.Add(group.Name);
                }
            }
            SendGroupNamesVirtual(groupnames);
        }

        #endregion

        /// <summary>
        /// After CheckError an int is read, followed by part records (number, size, message ID),
        /// each preceded by true and ended by false. Parts keep the order in which the server sends
        /// them.
        /// </summary>
        public List<ServerPart> GetParts(long fileID)
        {
            Call("msgid");
            str.SendLong(fileID);
            CheckError();
            int numParts = str.GetInt();
            List<ServerPart> parts = new List<ServerPart>();
            while (str.GetBool())
            {
                ServerPart part = new ServerPart();
                part.PartNum = str.GetInt();
                part.Size = str.GetInt();
                part.MessageID = str.GetStringA();
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// Sends a count followed by the IDs. The reply nests a part list inside each file record.
        /// A file ID repeated in the reply overwrites its earlier entry, and files the server omits
        /// have no key in the result.
        /// </summary>
        public Map<long, List<ServerPart>> GetPartsBatch(long[] fileIDs)
        {
            Call("msgid_batch");
            str.SendInt(fileIDs.Length);
            foreach (long fileID in fileIDs)
                str.SendLong(fileID);

            CheckError();
            Map<long, List<ServerPart>> result = new Map<long, List<ServerPart>>();
            while (str.GetBool())
            {
                long fileID = str.GetLong();
                int numParts = str.GetInt();
                List<ServerPart> parts = new List<ServerPart>();
                while (str.GetBool())
                {
                    ServerPart part = new ServerPart();
                    part.PartNum = str.GetInt();
                    part.Size = str.GetInt();
                    part.MessageID = str.GetStringA();
                    parts.Add(part);
                }
                result[fileID] = parts;
            }

            return result;
        }

        /// <summary>
        /// Maps each type to a logical name, and UrlMapping.Instance.GetMappedUrl turns that name
        /// into the host actually used. DNS and unlisted values fall to the default search name,
        /// and port is always DefaultPort.
        /// </summary>
        public void GetRpcServerForType(ServerType type, out string server, out int port)
        {
            port = DefaultPort;

            switch (type)
            {
                case ServerType.Search:
                case ServerType.SearchAnonymous:
                    server = "searchserver"; break;

                case ServerType.Edit:
                case ServerType.EditAnonymous:
                    server = "editserver"; break;

                case ServerType.Upload:
                case ServerType.UploadAnonymous:
                    server = "uploadserver"; break;

                case ServerType.Chat:
                case ServerType.ChatAnonymous:
                    server = "chatserver"; break;

                case ServerType.Thumbnail:
                case ServerType.ThumbnailAnonymous:
                    server = "pixserver"; break;

                case ServerType.Update:
                case ServerType.UpdateRelease:
                    server = "updateserver"; break;

                default:
                    server = "searchserver"; break;
            }
            server = UrlMapping.Instance.GetMappedUrl(server);
        }

        // search filegroups matching the condition
        public List<Filegroup> SearchFilegroups(string searchText, string category,
            bool moreResults, out bool isMoreResults, bool isGeneratedQuery)
        {
            // Collects through an anonymous delegate. isMoreResults is set by the streaming
            // overload before the first filegroup is read.
            List<Filegroup> results = new List<Filegroup>();
            SearchFilegroups(searchText, category, moreResults, out isMoreResults,
                isGeneratedQuery, delegate(Filegroup filegroup) { results.Add(filegroup); });
            return results;
        }

        public delegate void SearchFilegroupDlg(Filegroup filegroup);
        /// <summary>
        /// Thread searches mirror the file searches in their three category encodings, but also
        /// return whether more results exist.
        /// </summary>
        public void SearchFilegroups(string searchText, string category,
            bool moreResults, out bool isMoreResults, bool isGeneratedQuery,
            SearchFilegroupDlg processResult)
        {
            Call("search_threads");
            str.SendString(searchText);
            str.SendStringA(category);
            _SearchFilegroups(moreResults, out isMoreResults, isGeneratedQuery, processResult);
        }

        public void SearchFilegroupsVirtual(string searchText,
            NewsgroupList.Category category, bool moreResults, out bool isMoreResults,
            bool isGeneratedQuery, SearchFilegroupDlg processResult)
        {
            Call("search_threads_virtual");
            str.SendString(searchText);
            SendCategory(category);
            _SearchFilegroups(moreResults, out isMoreResults, isGeneratedQuery, processResult);
        }

        public void SearchFilegroupsSystem(string searchText,
            SystemCategory category, bool moreResults, out bool isMoreResults,
            bool isGeneratedQuery, SearchFilegroupDlg processResult)
        {
            Call("search_threads_s");
            str.SendString(searchText);
            SendSystemCategory(category);
            _SearchFilegroups(moreResults, out isMoreResults, isGeneratedQuery, processResult);
        }

        /// <summary>
        /// isMoreResults is read immediately after CheckError and before the list. Every filegroup
        /// passes through ServerFilegroupRename.CheckThread before the callback sees it.
        /// </summary>
        private void _SearchFilegroups(bool moreResults, out bool isMoreResults,
            bool isGeneratedQuery, SearchFilegroupDlg processResult)
        {
            str.SendBool(moreResults);
            str.SendString(Settings.Language);
            str.SendBool(isGeneratedQuery);
            CheckError();

            isMoreResults = str.GetBool();
            while (str.GetBool())
            {
                Filegroup filegroup = GetThread();
                ServerFilegroupRename.CheckThread(filegroup);
                processResult(filegroup);
            }
        }

        /// <summary>
        /// Renames on the server by thread ID. Only the status is read back.
        /// </summary>
        public void RenameThread(long threadID, string newTitle)
        {
            Call("rename_thread");
            str.SendLong(threadID);
            str.SendString(newTitle);
            CheckError();
        }

        /// <summary>
        /// The new title comes first, then the chat identity (nickname, language, encoded colour),
        /// and the old title comes last. This order is the wire layout.
        /// </summary>
        public void ChatRenameFilegroup(long threadID, string oldTitle, string newTitle)
        {
            Call("chat_rename_filegroup");
            str.SendLong(threadID);
            str.SendString(newTitle);
            str.SendString(ChatUtil.GetNickname());
            str.SendString(Settings.Language);
            str.SendInt(XColor.EncodeChatColor(AppConfig.Instance.GetChatColor()));
            str.SendString(oldTitle);
            CheckError();
        }

        /// <summary>
        /// A system category is checked first, then a user category, which is sent as its newsgroup
        /// names; otherwise the plain group name is used. Each path ends in the same shared reader.
        /// </summary>
        public void GetThumbnailsForGroup(Newsgroup group, int date, int off_start, int off_end,
            out int totalFiles, ReceiveThumbnailDlg receiveThumbnail, object receiveParam)
        {
            if (group.IsSystemCategory)
                GetThumbnailsForGroupSystem(group.GetSystemCategory(), date, off_start, off_end,
                    out totalFiles, receiveThumbnail, receiveParam);
            else if (group.IsUserCategory)
                GetThumbnailsForGroupVirtual(group.GetUserCategoryNewsgroups(), date,
                    off_start, off_end, out totalFiles, receiveThumbnail, receiveParam);
            else
                GetThumbnailsForGroup(group.Name, date, off_start, off_end, out totalFiles,
                    receiveThumbnail, receiveParam);
        }

        public void GetThumbnailsForGroup(string groupname, int date, int off_start, int off_end,
            out int totalFiles, ReceiveThumbnailDlg receiveThumbnail, object receiveParam)
        {
            Call("thumbnails_for_group");
            str.SendStringA(groupname);
            _GetThumbnailsForGroup(date, off_start, off_end, out totalFiles, receiveThumbnail,
                receiveParam);
        }

        public void GetThumbnailsForGroupVirtual(List<string> groupnames, int date, int off_start,
            int off_end, out int totalFiles, ReceiveThumbnailDlg receiveThumbnail,
            object receiveParam)
        {
            Call("thumbnails_for_group_v");
            SendGroupNamesVirtual(groupnames);
            _GetThumbnailsForGroup(date, off_start, off_end, out totalFiles, receiveThumbnail,
                receiveParam);
        }

        public void GetThumbnailsForGroupSystem(SystemCategory cat, int date, int off_start,
            int off_end, out int totalFiles, ReceiveThumbnailDlg receiveThumbnail,
            object receiveParam)
        {
            Call("thumbnails_for_group_s");
            SendSystemCategory(cat);
            _GetThumbnailsForGroup(date, off_start, off_end, out totalFiles, receiveThumbnail,
                receiveParam);
        }

        /// <summary>
        /// The shared tail writes the date, the offset window and the quality flags. After
        /// CheckError it reads the total count, which is passed to every thumbnail callback.
        /// </summary>
        private void _GetThumbnailsForGroup(int date, int off_start, int off_end,
            out int totalFiles, ReceiveThumbnailDlg receiveThumbnail, object receiveParam)
        {
            str.SendInt(date);
            str.SendInt(off_start);
            str.SendInt(off_end);
            SendThumbnailQualityCfg();
            CheckError();
            totalFiles = str.GetInt();
            GetThumbnails(receiveParam, receiveThumbnail, totalFiles);
        }

        /// <summary>
        /// Requests a window of a thread's thumbnails starting at index. The total reported by the
        /// server is passed to the callback, not the count requested.
        /// </summary>
        public void GetThumbnailsForThread(long threadID, int index, int count,
            ReceiveThumbnailDlg receiveThumbnail, object receiveParam)
        {
            Call("thumbnails_for_thread");
            str.SendLong(threadID);
            str.SendInt(index);
            str.SendInt(count);
            SendThumbnailQualityCfg();
            CheckError();
            int numTotal = str.GetInt();
            GetThumbnails(receiveParam, receiveThumbnail, numTotal);
        }

        /// <summary>
        /// Search image threads
        /// </summary>
        public void SearchThumbnails(string searchText, int offStart,
            int offEnd, out int numTotalFound, ReceiveThumbnailDlg receiveThumbnail,
            object receiveParam)
        {
            // The language follows the quality flags here. After CheckError the total number of
            // matches is read before the thumbnail records.
            Call("search_images");
            str.SendString(searchText);
            str.SendInt(offStart);
            str.SendInt(offEnd);
            SendThumbnailQualityCfg();
            str.SendString(Settings.Language);

            CheckError();

            numTotalFound = str.GetInt();
            GetThumbnails(receiveParam, receiveThumbnail, numTotalFound);
        }

        public void SearchThumbnailsVirtual(string searchText, NewsgroupList.Category category,
            int offStart, int offEnd, out int numTotalFound,
            ReceiveThumbnailDlg receiveThumbnail, object receiveParam)
        {
            // The category is written last, after the language. In SearchFilesVirtual the category
            // directly follows the search text.
            Call("search_images_virtual");
            str.SendString(searchText);
            str.SendInt(offStart);
            str.SendInt(offEnd);
            SendThumbnailQualityCfg();
            str.SendString(Settings.Language);

            SendCategory(category);
            CheckError();
            numTotalFound = str.GetInt();
            GetThumbnails(receiveParam, receiveThumbnail, numTotalFound);
        }

        /// <summary>
        /// Always writes false and then true. No caller changes these values.
        /// </summary>
        private void SendThumbnailQualityCfg()
        {
            bool legacy = false;
            bool loading = true;
            str.SendBool(legacy);
            str.SendBool(loading);
        }

        /// <summary>
        /// Field order is the wire layout. Inline content is read only when getContent is true;
        /// every caller in this class passes false, so content arrives through the second phase of
        /// GetThumbnails.
        /// </summary>
        private Thumbnail GetThumbnail(bool getContent)
        {
            Thumbnail thread = new Thumbnail();
            thread.FileID = str.GetLong();
            thread.Newsgroup = str.GetStringA();
            thread.ThreadID = str.GetLong();
            thread.FileName = str.GetString();
            thread.Author = str.GetString();
            thread.OrigWidth = str.GetInt();
            thread.OrigHeight = str.GetInt();
            thread.ThumbWidth = str.GetInt();
            thread.ThumbHeight = str.GetInt();
            thread.FileDate = str.GetDate();
            thread.IsMovie = str.GetBool();
            thread.TotalParts = str.GetInt();
            thread.MessageID = str.GetStringA();
            thread.Title = str.GetString();
            thread.FileSize = str.GetInt();
            if (getContent)
                thread.Content = str.GetByteArray(50000);
            return thread;
        }

        /// <summary>
        /// Reads in two phases. First come metadata records, each handed to the callback without
        /// content set by this code. Then come content blocks keyed by FileID, each attached to the
        /// matching thumbnail, which is handed to the callback again. A callback can therefore see
        /// a thumbnail twice. Returning false stops at once and leaves the rest of the reply unread
        /// on the stream.
        /// </summary>
        private void GetThumbnails(object receiveParam,
            ReceiveThumbnailDlg receiveThumbnail, int numTotal)
        {
            Dictionary<long, Thumbnail> receivedThumbs = new Dictionary<long, Thumbnail>();
            while (str.GetBool())
            {
                Thumbnail thumbnail = GetThumbnail(false);
                if (!receiveThumbnail(receiveParam, thumbnail, numTotal))
                    return;

                // Recorded only after the callback accepted it. A repeated FileID keeps the later
                // record.
                receivedThumbs[thumbnail.FileID] = thumbnail;
            }

            while (str.GetBool())
            {
                long fileID = str.GetLong();
                // A content block for a FileID that was not seen in phase one is still read off
                // the stream, which keeps the stream position, and then dropped.
                byte[] content = str.GetByteArray(64000);

                Thumbnail thumbnail;
                if (receivedThumbs.TryGetValue(fileID, out thumbnail))
                {
                    thumbnail.Content = content;
                    if (!receiveThumbnail(receiveParam, thumbnail, numTotal))
                        return;
                }
            }
        }

        /// <summary>
        /// Dispatches like GetThumbnailsForGroup: system category, then user category, then plain
        /// group name.
        /// </summary>
        public List<ThumbnailOverview> GetThumbnailOverview(Newsgroup group)
        {
            if (group.IsSystemCategory)
                return GetThumbnailOverviewSystem(group.GetSystemCategory());
            else if (group.IsUserCategory)
                return GetThumbnailOverviewVirtual(group.GetUserCategoryNewsgroups());
            else
                return GetThumbnailOverview(group.Name);
        }

        public List<ThumbnailOverview> GetThumbnailOverview(string groupName)
        {
            Call("thumbnail_overview");
            str.SendStringA(groupName);
            CheckError();

            return GetThumbnailOverviewList();
        }

        public List<ThumbnailOverview> GetThumbnailOverviewVirtual(List<string> groupnames)
        {
            Call("thumbnail_overview_v");
            SendGroupNamesVirtual(groupnames);
            CheckError();

            return GetThumbnailOverviewList();
        }

        public List<ThumbnailOverview> GetThumbnailOverviewSystem(SystemCategory cat)
        {
            Call("thumbnail_overview_s");
            SendSystemCategory(cat);
            CheckError();

            return GetThumbnailOverviewList();
        }

        /// <summary>
        /// Reads overview records, each preceded by true, until false.
        /// </summary>
        private List<ThumbnailOverview> GetThumbnailOverviewList()
        {
            List<ThumbnailOverview> result = new List<ThumbnailOverview>();
            while (str.GetBool())
                result.Add(GetThumbnailOverview());

            return result;
        }

        /// <summary>
        /// Field order is the wire layout: group ID, date, first and last file ID, file count.
        /// </summary>
        private ThumbnailOverview GetThumbnailOverview()
        {
            ThumbnailOverview tov = new ThumbnailOverview();
            tov.GroupID = str.GetLong();
            tov.Date = str.GetInt();
            tov.FileIDFirst = str.GetLong();
            tov.FileIDLast = str.GetLong();
            tov.NumFiles = str.GetInt();
            return tov;
        }

        /// <summary>
        /// Two existence flags come first. A third flag says whether the four counters follow;
        /// without them the counters are set to zero.
        /// </summary>
        public GroupOverview GetGroupOverview(string newsgroup)
        {
            Call("group_overview");
            str.SendStringA(newsgroup);
            CheckError();

            GroupOverview grp = new GroupOverview();
            grp.ExistsFiles = str.GetBool();
            grp.ExistsThumbnails = str.GetBool();
            if (str.GetBool())
            {
                grp.GroupID = str.GetLong();
                grp.MessageIndex = str.GetLong();
                grp.NumFiles = str.GetLong();
                grp.NumThreads = str.GetLong();
            }
            else
            {
                grp.GroupID = 0;
                grp.MessageIndex = 0;
                grp.NumFiles = 0;
                grp.NumThreads = 0;
            }
            return grp;
        }

        /// <summary>
        /// The counters are zero when the server sent none, so zero cannot tell an empty group from
        /// missing data.
        /// </summary>
        public class GroupOverview
        {
            public bool ExistsFiles;
            public bool ExistsThumbnails;

            public long GroupID;
            public long MessageIndex;
            public long NumFiles;
            public long NumThreads;
        }

        /// <summary>
        /// Picks the system, virtual or plain form in the same order as the thumbnail dispatchers.
        /// </summary>
        public GroupThreadsResult GetGroupThreads(Newsgroup group, string mode,
            long index, int count, bool sortDate)
        {
            if (group.IsSystemCategory)
                return GetGroupThreadsSystem(group.GetSystemCategory(), mode, index, count, sortDate);
            else if (group.IsUserCategory)
                return GetGroupThreadsVirtual(group.GetUserCategoryNewsgroups(), mode, index,
                    count, sortDate);
            else
                return GetGroupThreads(group.Name, mode, index, count, sortDate);
        }

        public GroupThreadsResult GetGroupThreads(string groupname, string mode,
            long index, int count, bool sortDate)
        {
            Call("group_threads");
            str.SendStringA(groupname);
            return _GetGroupThreads(mode, index, count, sortDate);
        }

        public GroupThreadsResult GetGroupThreadsVirtual(List<string> groupnames, string mode,
            long index, int count, bool sortDate)
        {
            Call("group_threads_v");
            SendGroupNamesVirtual(groupnames);
            return _GetGroupThreads(mode, index, count, sortDate);
        }

        public GroupThreadsResult GetGroupThreadsSystem(SystemCategory cat, string mode,
            long index, int count, bool sortDate)
        {
            Call("group_threads_s");
            SendSystemCategory(cat);
            return _GetGroupThreads(mode, index, count, sortDate);
        }

        /// <summary>
        /// Writes the mode, start index, count and sort flag. After CheckError it reads the total
        /// thread count, the last thread ID and the thread list through GetThreads.
        /// </summary>
        private GroupThreadsResult _GetGroupThreads(string mode, long index,
            int count, bool sortDate)
        {
            str.SendStringA(mode);
            str.SendLong(index);
            str.SendInt(count);
            str.SendBool(sortDate);
            CheckError();
            GroupThreadsResult result = new GroupThreadsResult();
            result.NumThreads = str.GetInt();
            result.LastThreadID = str.GetLong();
            result.Threads = GetThreads();
            return result;
        }

        /// <summary>
        /// Empty gives zero counters and a non-null empty list, so callers can iterate over Threads
        /// without a null check.
        /// </summary>
        public class GroupThreadsResult
        {
            public int NumThreads;
            public long LastThreadID;
            public List<Filegroup> Threads;

            public static GroupThreadsResult Empty()
            {
                GroupThreadsResult result = new GroupThreadsResult();
                result.NumThreads = 0;
                result.LastThreadID = 0;
                result.Threads = new List<Filegroup>();
                return result;
            }
        }

        /// <summary>
        /// Requests a window of the group's files. totalCount is the server's total, which can
        /// exceed the number of articles returned.
        /// </summary>
        public List<Article> GetGroupFiles(string newsgroup, int index, int count, out int totalCount)
        {
            totalCount = 0;
            Call("group_files");
            str.SendStringA(newsgroup);
            str.SendInt(index);
            str.SendInt(count);
            CheckError();
            totalCount = str.GetInt();
            return GetArticleList();
        }

        private List<Article> GetArticleList()
        {
            List<Article> articles = new List<Article>();
            while (str.GetBool())
                articles.Add(GetArticle());
            return articles;
        }

        /// <summary>
        /// Virtual group lists are capped at 50 names per request.
        /// </summary>
        private void SendGroupNamesVirtual(List<string> groupnames)
        {
            SendGroupNames(groupnames, 50);
        }

        /// <summary>
        /// Each name is sent preceded by true, and a false ends the list. The names pass through
        /// ListUtil.First with max_groups.
        /// </summary>
        private void SendGroupNames(List<string> groupnames, int max_groups)
        {
            foreach (string name in ListUtil.First(max_groups, groupnames))
            {
                str.SendBool(true);
                str.SendStringA(name);
            }

            str.SendBool(false);
        }

        /// <summary>
        /// Only the preset category's numeric ID goes over the wire.
        /// </summary>
        private void SendSystemCategory(SystemCategory sysCat)
        {
            str.SendInt(sysCat.PresetCategory.ID);
        }

        /// <summary>
        /// Each matching group is read by GetNewsgroup after a true flag, until false.
        /// </summary>
        public List<ServerGroup> SearchNewsgroups(string search)
        {
            Call("search_newsgroup");
            str.SendString(search);
            CheckError();
            List<ServerGroup> newsgroups = new List<ServerGroup>();
            while (str.GetBool())
                newsgroups.Add(GetNewsgroup());

            return newsgroups;
        }

        /// <summary>
        /// Uses the same true/false framing as SendGroupNames, but with no limit on how many names
        /// are sent.
        /// </summary>
        public List<ServerGroup> GetNewsgroupInfo(List<string> groupnames)
        {
            Call("newsgroup_info");
            foreach (string name in groupnames)
            {
                str.SendBool(true);
                str.SendStringA(name);
            }
            str.SendBool(false);

            CheckError();
            List<ServerGroup> newsgroups = new List<ServerGroup>();
            while (str.GetBool())
                newsgroups.Add(GetNewsgroup());

            return newsgroups;
        }

        /// <summary>
        /// Field order is the wire layout. The category count is read with GetWord. A count of zero
        /// leaves PresetCategoryIDs null rather than an empty array, so readers of that field must
        /// handle null.
        /// </summary>
        private ServerGroup GetNewsgroup()
        {
            ServerGroup nwsgrp = new ServerGroup();
            nwsgrp.Name = str.GetStringA();
            nwsgrp.ID = str.GetLong();
            nwsgrp.NumFiles = str.GetInt();
            nwsgrp.NumThreads = str.GetInt();
            nwsgrp.NumArticles = str.GetInt();
            nwsgrp.Thumbnails = str.GetBool();
            nwsgrp.Search = str.GetBool();
            nwsgrp.LastUpdated = str.GetDate();
            nwsgrp.NewsgroupType = str.GetStringA();

            int[] categories = null;
            int numCategories = str.GetWord();
            if (numCategories > 0)
                categories = new int[numCategories];

            for (int i = 0; i < numCategories; i++)
                categories[i] = str.GetWord();

            nwsgrp.PresetCategoryIDs = categories;
            return nwsgrp;
        }

        /// <summary>
        /// The thread header is optional, so thread stays null when its flag is false. Articles are
        /// tied to theStore and reduced to unique entries, and MarkFilegroupAsSeen then receives
        /// thread, which may be null.
        /// </summary>
        public List<Article> GetThreadFiles(long threadID, out Filegroup thread,
            ArticleStatusStore theStore)
        {
            Call("thread_files");
            str.SendLong(threadID);
            CheckError();

            thread = null;
            if (str.GetBool())
            {
                thread = GetThread();
                ServerFilegroupRename.CheckThread(thread);
            }

            List<Article> articles = new List<Article>();
            while (str.GetBool())
                articles.Add(GetArticle(theStore));

            articles = RemoveDuplicateArticles(articles);
            NntpApp.util.NntpUtil.MarkFilegroupAsSeen(thread);

            return articles;
        }

        /// <summary>
        /// Keeps the first article for each MessageID|Size key and preserves order. For example,
        /// "&lt;a&gt;" with size 100 appears twice and only the first copy is kept, while
        /// "&lt;a&gt;" with size 200 counts as a separate article.
        /// </summary>
        private List<Article> RemoveDuplicateArticles(List<Article> articles)
        {
            List<Article> result = new List<Article>();
            Set<string> temp = new Set<string>();
            foreach (Article article in articles)
                if (temp.Add(article.MessageID + "|" + article.Size))
                    result.Add(article);
            return result;
        }

        public List<Comment> GetComments(long threadID)
        {
            Call("get_comments");
            str.SendLong(threadID);
            CheckError();
            List<Comment> comments = new List<Comment>();
            while (str.GetBool())
                comments.Add(GetComment());
            return comments;
        }

        /// <summary>
        /// Fixed fields are read first, then partner-name-to-filegroup links, where a repeated
        /// partner name overwrites the earlier link. The spam-link strings come last; both loops
        /// are ended by false.
        /// </summary>
        private Comment GetComment()
        {
            Comment comment = new Comment();
            comment.CommentID = str.GetLong();
            comment.ThreadID = str.GetLong();
            comment.Author = str.GetString();
            comment.Text = str.GetString();
            comment.Language = str.GetString();
            comment.Rating = str.GetInt();
            comment.Created = str.GetDate();
            comment.UserColor = str.GetInt();
            comment.RatingImage = str.GetInt();
            comment.RatingAudio = str.GetInt();

            while (str.GetBool())
            {
                string partnerName = str.GetString();
                Filegroup link = GetThread();
                comment.Filegroups[partnerName] = link;
            }

            while (str.GetBool())
            {
                comment.SpamLinks.Add(str.GetString());
            }

            return comment;
        }

        /// <summary>
        /// CommentID and Created are not sent. The server receives thread ID, text, author,
        /// language, rating, chat flag, colour and the two extra ratings, in that order.
        /// </summary>
        public void CreateComment(Comment comment, bool sendChat)
        {
            Call("create_comment");
            str.SendLong(comment.ThreadID);
            str.SendString(comment.Text);
            str.SendString(comment.Author);
            str.SendString(comment.Language);
            str.SendInt(comment.Rating);
            str.SendBool(sendChat);
            str.SendInt(comment.UserColor);
            str.SendInt(comment.RatingImage);
            str.SendInt(comment.RatingAudio);

            CheckError();
        }

        /// <summary>
        /// An empty list returns before Call, so no request is written at all.
        /// </summary>
        public void DeleteFiles(List<long> fileIDs)
        {
            if (fileIDs.Count == 0)
                return;

            Call("delete_files");
            str.SendLongList(fileIDs);
            CheckError();
        }

        /// <summary>
        /// Runs without compression. Unlike most lists here, the reply is count-prefixed, and
        /// exactly that many filegroups are read.
        /// </summary>
        public List<Filegroup> SearchThreadsContainingfile(long fileID)
        {
            Call("search_filegroups_abuse", false);
            str.SendLong(fileID);
            CheckError();
            List<Filegroup> filegroups = new List<Filegroup>();
            int numFilegroups = str.GetInt();
            for (int i = 0; i < numFilegroups; i++)
            {
                Filegroup thread = GetThread();
                filegroups.Add(thread);
            }
            return filegroups;
        }

        /// <summary>
        /// Deletes one thread by ID. Only the status is read back.
        /// </summary>
        public void DeleteThread(long threadID)
        {
            Call("delete_thread");
            str.SendLong(threadID);
            CheckError();
        }

        /// <summary>
        /// Sends the IDs with SendLongList in one request.
        /// </summary>
        public void BatchDeleteThread(long[] threadIDs)
        {
            Call("batch_delete_thread");
            str.SendLongList(threadIDs);
            CheckError();
        }

        /// <summary>
        /// Sends an explicit count, then the IDs and the name for the joined thread.
        /// </summary>
        public void JoinThreads(long[] threadIDs, string threadName)
        {
            Call("join_threads");
            str.SendInt(threadIDs.Length);
            foreach (long id in threadIDs)
                str.SendLong(id);
            str.SendString(threadName);
            CheckError();
        }

        /// <summary>
        /// Sends the source thread, a count-prefixed list of file IDs and the name for the new
        /// thread.
        /// </summary>
        public void SplitThread(long threadID, long[] fileIDs, string threadName)
        {
            Call("split_thread");
            str.SendLong(threadID);
            str.SendInt(fileIDs.Length);
            foreach (long id in fileIDs)
                str.SendLong(id);
            str.SendString(threadName);
            CheckError();
        }

        /// <summary>
        /// An empty array returns a new empty list without contacting the server. Otherwise each ID
        /// is preceded by true and the list ends with false.
        /// </summary>
        public List<Article> GetArticles(long[] fileIDs)
        {
            if (fileIDs.Length == 0)
                return new List<Article>();

            Call("get_files");
            foreach (long fileID in fileIDs)
            {
                str.SendBool(true);
                str.SendLong(fileID);
            }
            str.SendBool(false);
            CheckError();

            List<Article> articles = new List<Article>();
            while (str.GetBool())
                articles.Add(GetArticle());

            return articles;
        }

        /// <summary>
        /// Builds a local filegroup from the first article's subject and thread ID. Its MessageID
        /// uses the same ID-as-string form that GetThread produces. The cast holds because
        /// GetArticle always creates ServerArticle. The result is null when no articles come back.
        /// </summary>
        public Filegroup GetThreadFromArticles(long[] fileIDs)
        {
            List<Article> articles = GetArticles(fileIDs);
            if (articles.Count > 0)
            {
                Filegroup group = new Filegroup();
                ServerArticle art = (ServerArticle)articles[0];
                string title = art.Subject;
                group.Title = title;
                group.MessageID = art.ThreadID.ToString();
                group.Articles = articles;
                return group;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the server reports no NFO; otherwise the bytes are read with
        /// GetByteArray.
        /// </summary>
        public byte[] GetNfoFile(long threadID)
        {
            Call("get_nfo");
            str.SendLong(threadID);
            CheckError();
            if (!str.GetBool())
                return null;
            return str.GetByteArray(102400);
        }

        public delegate void ProgressEventHandler(int progress, string message);
        /// <summary>
        /// Adds and removes handlers without a lock. Each attempt builds a new delegate from the
        /// current value, and Interlocked.CompareExchange stores it only if the field still holds
        /// that value; otherwise the loop retries with the newer delegate. CheckError invokes the
        /// handlers.
        /// </summary>
        public event ProgressEventHandler Progress
        {
            add
            {
                ProgressEventHandler current = progressHandler;
                ProgressEventHandler original;
                do
                {
                    original = current;
                    ProgressEventHandler combined = (ProgressEventHandler)Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref progressHandler, combined, original);
                }
                while (current != original);
            }
            remove
            {
                ProgressEventHandler current = progressHandler;
                ProgressEventHandler original;
                do
                {
                    original = current;
                    ProgressEventHandler reduced = (ProgressEventHandler)Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref progressHandler, reduced, original);
                }
                while (current != original);
            }
        }
        /// <summary>
        /// Holds the combined Progress handlers. It is null when none are attached, and CheckError
        /// checks for that before invoking.
        /// </summary>
        private ProgressEventHandler progressHandler;

        /// <summary>
        /// Returns the nickname the server reports, which callers should use instead of the one
        /// they asked for.
        /// </summary>
        public string ChatSetNickname(string nickname)
        {
            Call("chat_setnickname");
            str.SendString(nickname);
            str.SendBool(AppConfig.Instance.GetChatRegisterNickname());
            CheckError();
            return str.GetString();
        }

        #region ChatReceive

        public delegate bool ChatMessageReceivedDlg(ChatMessage msg);

        /// <summary>
        /// A long-lived, uncompressed read loop. It sends the stored nickname, room, registration
        /// flag, invisibility (only for a chat admin with that option set) and colour. If the
        /// server reports a different nickname, that nickname is stored. Messages then stream in
        /// until false is read or the callback returns false.
        /// </summary>
        public void ChatReceive(ChatMessageReceivedDlg received)
        {
            Call("chat_receive", false);
            string oldname = ChatUtil.GetNickname();
            str.SendString(oldname);
            str.SendLong(ChatUtil.GetRoomID());
            str.SendBool(AppConfig.Instance.GetChatRegisterNickname());
            str.SendBool(Program.IsChatAdmin && AppConfig.Instance.GetChatAdminInvisible());
            str.SendInt(XColor.EncodeChatColor(AppConfig.Instance.GetChatColor()));
            CheckError();
            string curname = str.GetString();
            if (curname != oldname)
                ChatUtil.SetNickname(curname);

            while (str.GetBool())
            {
                ChatMessage msg = GetChatMessage();

                // A ping is answered immediately with "pong", and the stream is flushed so the
                // reply is not held in the buffer. The message still reaches the callback
                // afterwards.
                if (msg.MessageType == ChatMessage.MessageTypeEnum.PingPong)
                {
                    // send PONG 
                    str.SendString("pong");
                    str.Flush();
                }

                if (!received(msg))
                    return;
            }
        }

        /// <summary>
        /// Reads a common header and then a tail chosen by MessageType. A type not handled below
        /// has no tail, so the next message starts right after the spam links.
        /// </summary>
        private ChatMessage GetChatMessage()
        {
            ChatMessage msg = new ChatMessage();
            msg.MessageType = (ChatMessage.MessageTypeEnum)str.GetInt();
            msg.Message = str.GetString();
            msg.User = str.GetString();
            msg.UserIsAdmin = str.GetBool();
            msg.RoomID = str.GetLong();
            // The three colour ints are always read so the stream stays aligned. They are applied
            // only when chat colours are enabled; otherwise IsColor and Color keep their initial
            // values.
            int r = str.GetInt();
            int g = str.GetInt();
            int b = str.GetInt();
            if (AppConfig.Instance.GetUseChatColors())
            {
                msg.IsColor = true;
                msg.Color = XColor.FromArgb(r, g, b);
            }

            // The set is created only when at least one link arrives, so SpamLinks is null for
            // messages without links.
            while (str.GetBool())
            {
                if (msg.SpamLinks == null)
                    msg.SpamLinks = new Set<string>();
                msg.SpamLinks.Add(str.GetString());
            }

            if (msg.MessageType == ChatMessage.MessageTypeEnum.UserList)
            {
                List<ChatUser> users = new List<ChatUser>();
                while (str.GetBool())
                {
                    // Reading stops with an exception once the list already holds more than 100000
                    // users, instead of growing without limit.
                    if (users.Count > 100000)
                        throw new Exception("Invalid number of users.");
                    string name = str.GetString();
                    bool isAdmin = str.GetBool();
                    users.Add(new ChatUser(name, isAdmin));
                }
                msg.UserList = users.ToArray();
            }
            else if (msg.MessageType == ChatMessage.MessageTypeEnum.BanVote)
            {
                // A ban vote carries its ID, the user, the time value and a history of complete
                // messages, each read by a recursive call.
                msg.VoteID = str.GetLong();
                msg.VoteBanUser = str.GetString();
                msg.VoteTime = str.GetInt();

                List<ChatMessage> history = new List<ChatMessage>();
                while (str.GetBool())
                    history.Add(GetChatMessage());
                msg.VoteMessageHistory = history.ToArray();
            }
            else if (msg.MessageType == ChatMessage.MessageTypeEnum.Comment)
            {
                // A comment notice carries the thread ID and title, author, rating and text,
                // followed by a full thread record.
                msg.CommentThreadID = str.GetLong();
                msg.CommentThreadTitle = str.GetString();
                msg.CommentUser = str.GetString();
                msg.CommentRating = str.GetInt();
                msg.CommentText = str.GetString();
                msg.CommentThread = GetThread();
            }
            else if (msg.MessageType == ChatMessage.MessageTypeEnum.Message)
            {
                // URL-to-thread links are created lazily, so LinkToThread stays null for a message
                // without links, and a repeated URL keeps its last thread.
                while (str.GetBool())
                {
                    string url = str.GetString();
                    Filegroup filegroup = GetThread();
                    if (msg.LinkToThread == null)
                        msg.LinkToThread = new Map<string, Filegroup>();
                    msg.LinkToThread[url] = filegroup;
                }
            }
            else if (msg.MessageType == ChatMessage.MessageTypeEnum.RenameFilegroup)
            {
                msg.RenameFilegroup = GetThread();
            }

            return msg;
        }
        #endregion

        /// <summary>
        /// ServerFilegroupRename.CheckThreadList runs once over the whole list, not per item as in
        /// the search readers.
        /// </summary>
        private List<Filegroup> GetThreads()
        {
            List<Filegroup> threads = new List<Filegroup>();
            while (str.GetBool())
                threads.Add(GetThread());

            ServerFilegroupRename.CheckThreadList(threads);
            return threads;
        }

        /// <summary>
        /// MessageID is the filegroup ID as a string, and Title and NiceTitle start out as the same
        /// server title. The field order is the wire layout shared by every reader that calls this.
        /// </summary>
        private Filegroup GetThread()
        {
            Filegroup thread = new Filegroup();
            thread.FilegroupID = str.GetLong();
            thread.MessageID = thread.FilegroupID.ToString();
            string title = str.GetString();
            thread.Title = title;
            thread.NiceTitle = title;
            thread.Size = str.GetLong();
            thread.CountFiles = str.GetInt();
            thread.LastDate = str.GetDate();
            thread.Newsgroup = str.GetStringA();
            thread.IsIndex = str.GetBool();
            thread.IsNfo = str.GetBool();
            thread.ThreadType = str.GetInt();
            thread.NumComments = str.GetInt();
            thread.AvgRating = str.GetInt();
            thread.Flags = str.GetInt();
            return thread;
        }

        private Article GetArticle()
        {
            return GetArticle(null);
        }

        /// <summary>
        /// Always creates a ServerArticle, which GetThreadFromArticles relies on. The subject goes
        /// through CleanupArticleSubject.Filter. The size arrives as a long and is cast to int.
        /// </summary>
        private Article GetArticle(ArticleStatusStore theStore)
        {
            ServerArticle article = new ServerArticle();
            article.ArticleStatusStore = theStore;
            article.FileID = str.GetLong();
            article.Subject = CleanupArticleSubject.Filter(str.GetString());
            article.Author = str.GetString();
            article.Size = (int)str.GetLong();
            article.Date = str.GetDate();
            article.TotalParts = str.GetInt();
            article.MessageID = str.GetStringA();
            article.Newsgroup = str.GetStringA();
            article.ThreadID = str.GetLong();
            article.SetIsComplete(str.GetBool());
            article.IsUploadFile = str.GetBool();
            return article;
        }

        public class LogMsg
        {
            public string Message;
            public string Error;
        };

        public delegate void LogMsgListener(LogMsg log);

        public delegate void ReceiveResult(Article article);

        /// <summary>
        /// The Err fields are filled only when IsError is true and stay null otherwise.
        /// </summary>
        public class LogEntry
        {
            public string Message;
            public bool IsError;
            public string ErrMessage;
            public string ErrStacktrace;
            public string ErrType;
        }

        public delegate bool LogEntryDlg(LogEntry entry);
        public void GetLog(LogEntryDlg logListener)
        {
            // Sets the receive timeout to 60000 before the call and keeps it for the rest of the
            // connection's life.
            client.SetReceiveTimeout(60000);
            Call("log", false);
            CheckError();

            // The stream has no end marker. The loop stops only when the callback returns false or
            // a read throws.
            while (true)
            {
                LogEntry entry = new LogEntry();
                entry.Message = str.GetString();
                entry.IsError = str.GetBool();

                if (entry.IsError)
                {
                    entry.ErrMessage = str.GetString();
                    entry.ErrType = str.GetString();
                    entry.ErrStacktrace = str.GetString();
                }

                if (!logListener(entry))
                    return;
            }
        }

        /// <summary>
        /// The partner value is read once and passed along with every group, after each group is
        /// converted with ToNewsgroup.
        /// </summary>
        public void GetGroupList(NntpProtocol.GroupReceiver getGroup)
        {
            Call("group_list");
            CheckError();
            int partner = str.GetInt();
            while (str.GetBool())
            {
                ServerGroup snewsgroup = GetNewsgroup();
                getGroup(snewsgroup.ToNewsgroup(), partner);
            }
        }

        /// <summary>
        /// Reads four sections in order: server time, provider records, address records, and the
        /// closing NNTP settings. nntpConfig is assigned only after the last section has been read.
        /// </summary>
        public List<NewsServer> GetServerList(out RpcNntpConfig nntpConfig)
        {
            nntpConfig = null;
            Call("server_list");
            CheckError();
            // The server's clock, not the local one, is the base for each provider's retention
            // cutoff.
            DateTime currentTime = str.GetDate();
            List<NewsServer> result = new List<NewsServer>();
            while (str.GetBool())
            {
                NewsServer provider = GetNewsServer(currentTime);
                result.Add(provider);
            }

            Map<long, NewsServer> providerIDToProvider = new Map<long, NewsServer>();
            foreach (NewsServer provider in result)
                providerIDToProvider[provider.ID] = provider;

            // Addresses are matched to providers by ID. An address is attached only when the
            // lookup yields a provider, and UpdateConnectionID then runs after each addition.
            while (str.GetBool())
            {
                // address
                string name = str.GetString();
                long providerID = str.GetLong();
                str.GetInt();
                int port = str.GetInt();
                bool ssl = str.GetBool();
                string sslName = str.GetString();
                SSLFlagsEnum sslFlags = (SSLFlagsEnum)str.GetInt();
                bool isTimeZone = str.GetBool();
                int timeZoneStart = str.GetInt();
                int timeZoneEnd = str.GetInt();
                long addressID = str.GetLong();

                NewsServer provider = providerIDToProvider[providerID];
                if (provider != null)
                {
                    NewsServerAddress address = new NewsServerAddress(addressID, name, port);
                    address.SSL = ssl;
                    address.SSLName = sslName;
                    address.SSLFlags = sslFlags;
                    address.IsTimeZone = isTimeZone;
                    address.TimeZoneStart = timeZoneStart;
                    address.TimeZoneEnd = timeZoneEnd;

                    provider.Addresses.Add(address);
                    provider.UpdateConnectionID();
                }
            }

            nntpConfig = new RpcNntpConfig();
            nntpConfig.AdjustSpeedParam = str.GetInt();
            nntpConfig.MinSpeedParam = str.GetInt();
            nntpConfig.MinSpeedTimeoutSeconds = str.GetInt();
            nntpConfig.ReceiveTimeoutSeconds = str.GetInt();
            nntpConfig.SendTimeoutSeconds = str.GetInt();

            return result;
        }

        public long GetServerForNewsgroup(string newsgroup)
        {
            Call("server_for_newsgroup");
            str.SendString(newsgroup);
            CheckError();
            return str.GetLong();
        }

        /// <summary>
        /// A negative weight becomes 0 through Math.Max. Field order is the wire layout.
        /// </summary>
        private NewsServer GetNewsServer(DateTime currentTime)
        {
            NewsServer provider = new NewsServer();
            provider.ID = str.GetLong();
            provider.Name = str.GetString();
            provider.AccountTest = str.GetBool();
            provider.LimitError = str.GetBool();
            provider.LoginAvi = str.GetBool();
            provider.LoginPrefix = str.GetString();
            provider.LoginPostfix = str.GetString();
            provider.Weight = Math.Max(0, str.GetInt());
            provider.SelectGroup = str.GetBool();
            provider.Flatrate = str.GetBool();
            provider.ClientHeaders = str.GetBool();
            provider.ClientPosting = str.GetBool();
            provider.UploadServer = str.GetBool();
            provider.ClientStreaming = str.GetBool();
            int retentionDays = str.GetInt();
            // With 30 retention days, MaxRetention is currentTime minus 30 days. Zero or a
            // negative value gives DateTime.MinValue.
            provider.MaxRetention = (retentionDays <= 0) ? DateTime.MinValue : currentTime.AddDays(-retentionDays);
            provider.UpdateConnectionID();
            return provider;
        }

        /// <summary>
        /// Each requested category ID is sent preceded by true, followed by the per-category group
        /// limit. The reply maps each category ID to its groups, and a repeated ID keeps its last
        /// list.
        /// </summary>
        public Map<int, List<ServerGroup>> GetPresetGroups(List<int> categoryIDs, int numNewsgroups)
        {
            Call("preset_groups");
            foreach (int categID in categoryIDs)
            {
                str.SendBool(true);
                str.SendInt(categID);
            }
            str.SendBool(false);
            str.SendInt(numNewsgroups);
            CheckError();

            Map<int, List<ServerGroup>> result = new Map<int, List<ServerGroup>>();
            while (str.GetBool())
            {
                int categID = str.GetInt();
                List<ServerGroup> groups = new List<ServerGroup>();
                while (str.GetBool())
                {
                    ServerGroup group = GetNewsgroup();
                    groups.Add(group);
                }
                result[categID] = groups;
            }

            return result;
        }

        /// <summary>
        /// Reads the status, remaining bytes, rename right, flatrate, mode and partner link fields.
        /// Test overrides from ClientTest are applied next. Changes are then written to AppConfig
        /// with their events, and AppConfig is saved once at the end only if something changed.
        /// </summary>
        public AccountStatusEnum GetAccountStatus(out long bytesLeft, out bool canRename)
        {
            bytesLeft = -1;
            Call("account_status");
            str.SendString(Settings.PartnerID);
            str.SendString(Settings.PartnerType.ToString());
            CheckError();
            AccountStatusEnum status = (AccountStatusEnum)str.GetInt();
            bytesLeft = str.GetLong();
            canRename = str.GetBool();

            bool flatrate = str.GetBool();
            string mode = str.GetString();
            string linkTitle = str.GetString();
            string linkURL = str.GetString();
            string windowTitle = str.GetString();

            ClientTest tester = ClientTest.Instance;
            // When test overrides are on, a forced DownloadLimit status also forces bytesLeft to 0
            // to match it.
            if (tester.TestAccountStatus)
            {
                status = tester.AccountStatus;
                if (status == AccountStatusEnum.DownloadLimit)
                    bytesLeft = 0;
            }
            if (tester.TestNoFlatrate)
                flatrate = false;
            if (tester.TestNoAdmin)
                mode = "user";
            if (tester.TestFreezoneAdmin)
                mode = "freezone_admin";
            if (tester.TestNoRename)
                canRename = false;

            // Collects whether any setting changed, so the four checks below share a single Save.
            bool needSave = false;

            if (flatrate != AppConfig.Instance.GetFlatrateEnabled())
            {
                AppConfig.Instance.SetFlatrateEnabled(flatrate);
                AppEvents.FireFlatrateChanged();
                needSave = true;
            }

            if (linkTitle != AppConfig.Instance.GetPartnerLinkTitle() ||
                linkURL != AppConfig.Instance.GetPartnerLinkURL() ||
                windowTitle != AppConfig.Instance.GetPartnerWindowTitle())
            {
                AppConfig.Instance.SetPartnerLinkTitle(linkTitle);
                AppConfig.Instance.SetPartnerLinkURL(linkURL);
                AppConfig.Instance.SetPartnerWindowTitle(windowTitle);
                AppEvents.FirePartnerInfoChanged();
                needSave = true;
            }

            if (AppConfig.Instance.GetMode() != mode)
            {
                AppConfig.Instance.SetMode(mode);
                // A change of mode also updates admin permissions right away through
                // Program.SetAdminPermissions.
                Program.SetAdminPermissions(mode);
                needSave = true;
            }

            // Only TrialExpired counts as expired. Any other status clears the stored flag.
            bool trialExpired = status == AccountStatusEnum.TrialExpired;

            if (AppConfig.Instance.IsTrialExpired() != trialExpired)
            {
                AppConfig.Instance.SetTrialExpired(trialExpired);
                needSave = true;
            }

            if (needSave)
                AppConfig.Instance.Save();

            return status;
        }

        /// <summary>
        /// Stores the partner link fields only when one differs. The config is saved before
        /// FirePartnerInfoChanged runs, so handlers read persisted values.
        /// </summary>
        public void GetPartnerInfo()
        {
            Call("pp_info");
            str.SendString(Settings.PartnerID);
            str.SendString(Settings.PartnerType.ToString());
            CheckError();
            string linkTitle = str.GetString();
            string linkURL = str.GetString();
            string windowTitle = str.GetString();

            if (linkTitle != AppConfig.Instance.GetPartnerLinkTitle() ||
                linkURL != AppConfig.Instance.GetPartnerLinkURL() ||
                windowTitle != AppConfig.Instance.GetPartnerWindowTitle())
            {
                AppConfig.Instance.SetPartnerLinkTitle(linkTitle);
                AppConfig.Instance.SetPartnerLinkURL(linkURL);
                AppConfig.Instance.SetPartnerWindowTitle(windowTitle);
                AppConfig.Instance.Save();
                AppEvents.FirePartnerInfoChanged();
            }
        }

        /// <summary>
        /// Returns the single string the server replies with.
        /// </summary>
        public string GetServerVersion()
        {
            Call("about");
            CheckError();
            return str.GetString();
        }

        public void DeleteComment(long commentID)
        {
            Call("delete_comment");
            str.SendLong(commentID);
            CheckError();
        }

        public void BanComment(long commentID)
        {
            Call("ban_comment");
            str.SendLong(commentID);
            CheckError();
        }

        public class ChatBannedStatus
        {
            public DateTime BannedUntil;
            public string Comment;
        }

        /// <summary>
        /// Runs uncompressed for the configured chat room and returns the server's count.
        /// </summary>
        public int GetNumChatUsers()
        {
            Call("chat_num_users", false);
            str.SendLong(Settings.ChatRoomID);
            CheckError();
            return str.GetInt();
        }

        /// <summary>
        /// Each ID is preceded by true and the list ends with false. Only the status is read back.
        /// </summary>
        public void NotifyFileNotFound(List<long> fileIDs)
        {
            Call("notify_file_not_found");
            foreach (long fileID in fileIDs)
            {
                str.SendBool(true);
                str.SendLong(fileID);
            }
            str.SendBool(false);
            CheckError();
        }

        /// <summary>
        /// Sends a fixed text that the server must echo back. An altered echo means Failed
        /// regardless of the validity flag, which is read anyway so the stream stays in step.
        /// </summary>
        public TestResultEnum Test()
        {
            Call("test");
            str.SendString("hello world");
            CheckError();
            string reply = str.GetString();
            bool valid = str.GetBool();
            if (reply != "hello world")
                return TestResultEnum.Failed;
            else if (!valid)
                return TestResultEnum.AccountInvalid;
            else
                return TestResultEnum.Success;
        }


        /// <summary>
        /// Each reply record sorts an ID into one set. IDs that the server leaves out appear in
        /// neither set.
        /// </summary>
        public void FilegroupExists(long[] filegroupIDs, out Set<long> missingIDs,
            out Set<long> existingIDs)
        {
            missingIDs = new Set<long>();
            existingIDs = new Set<long>();

            Call("filegroup_exists");
            foreach (long filegroupID in filegroupIDs)
            {
                str.SendBool(true);
                str.SendLong(filegroupID);
            }
            str.SendBool(false);

            CheckError();
            while (str.GetBool())
            {
                long filegroupID = str.GetLong();
                bool exists = str.GetBool();
                if (exists)
                    existingIDs.Add(filegroupID);
                else
                    missingIDs.Add(filegroupID);
            }
        }

        /// <summary>
        /// Can be called more than once. The stream is closed before the socket, errors from either
        /// are ignored, and both fields are set to null.
        /// </summary>
        public void Close()
        {
            if (str != null)
            {
                try
                {
                    str.Close();
                }
                catch (Exception)
                {
                    // ignore
                }
                str = null;
            }

            if (client != null)
            {
                try
                {
                    client.Close();
                }
                catch (Exception)
                {
                    // ignore
                }
                client = null;
            }
        }

        /// <summary>
        /// Makes using-blocks, such as the key fetch in Connect, close the connection.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Reads action records, each preceded by true, until false.
        /// </summary>
        public List<ActionLog> GetLogEntries()
        {
            Call("log_entries");
            CheckError();
            List<ActionLog> result = new List<ActionLog>();
            while (str.GetBool())
                result.Add(GetLogEntry());

            return result;
        }

        /// <summary>
        /// Field order is the wire layout: ID, action, creation date, three parameters, then
        /// thread, file, group and user IDs.
        /// </summary>
        private ActionLog GetLogEntry()
        {
            ActionLog log = new ActionLog();
            log.ID = str.GetLong();
            log.Action = str.GetStringA();
            log.Created = str.GetDate();
            log.Param1 = str.GetString();
            log.Param2 = str.GetString();
            log.Param3 = str.GetString();
            log.ThreadID = str.GetLong();
            log.FileID = str.GetLong();
            log.GroupID = str.GetLong();
            log.UserID = str.GetLong();
            return log;
        }

        /// <summary>
        /// Each action ID is preceded by true and the list ends with false.
        /// </summary>
        public void UndoActions(List<long> actionIDs)
        {
            Call("undo_actions");
            foreach (long actionID in actionIDs)
            {
                str.SendBool(true);
                str.SendLong(actionID);
            }
            str.SendBool(false);
            CheckError();
        }

        public void UndoActionsForUser(long userID)
        {
            Call("undo_actions_user");
            str.SendLong(userID);
            CheckError();
        }

        public void SetAllowRename(long userID, bool allowRename)
        {
            Call("set_allow_rename");
            str.SendLong(userID);
            str.SendBool(allowRename);
            CheckError();
        }

        public void DeleteActionLog()
        {
            Call("delete_action_log");
            CheckError();
        }

        // returns information about the last version released.

        public UpdateVersionInfo UpdateCheck(UpdateCheckMode mode)
        {
            // Runs uncompressed and returns null when the server offers no version.
            Call("update_check", false);
            SendUpdateClientInfo(mode);
            CheckError();
            if (!str.GetBool())
                return null;
            return GetUpdateVersionInfo();
        }

        /// <summary>
        /// Reads the version, release type, per-language change texts, URL, setup size,
        /// only-if-older text, two dates and variant. UpdateDownload checks the downloaded byte
        /// count against SetupSize.
        /// </summary>
        private UpdateVersionInfo GetUpdateVersionInfo()
        {
            UpdateVersionInfo info = new UpdateVersionInfo();
            info.Version = str.GetString();
            info.ReleaseType = (ReleaseType)str.GetInt();
            while (str.GetBool())
            {
                string lang = str.GetString();
                string changes = str.GetString();
                info.SetChangesForLanguage(lang, changes);
            }
            info.UpdateURL = str.GetString();
            info.SetupSize = str.GetInt();
            info.UpdateOnlyIfOlder = str.GetString();
            info.Created = str.GetDate();
            info.LastModified = str.GetDate();
            info.Variant = (ProgramVariant)str.GetInt();
            return info;
        }

        /// <summary>
        /// For UpdateTest, UserRequest and Forced, the string "1.00" is sent in place of the real
        /// program version. Beta is requested when the config allows it or when the mode is
        /// UserRequest or Forced.
        /// </summary>
        private void SendUpdateClientInfo(UpdateCheckMode mode)
        {
            string progVersion = PlatformSpecific.Instance.GetProgramVersion();
            switch (mode)
            {
                case UpdateCheckMode.UpdateTest:
                case UpdateCheckMode.UserRequest:
                case UpdateCheckMode.Forced:
                    progVersion = "1.00";
                    break;
            }

            bool beta = AppConfig.Instance.GetInstallBetaVersions()
                || mode == UpdateCheckMode.UserRequest || mode == UpdateCheckMode.Forced;

            str.SendString(progVersion);
            str.SendBool(beta);
            str.SendBool(Program.IsAdmin);
            str.SendString(Settings.Language);
            str.SendInt((int)PlatformSpecific.Instance.GetProgramVariant());
        }

        /// <summary>
        /// Returns null, with info null, when nothing is offered. Otherwise the installer arrives
        /// as true-prefixed chunks until false, progress is reported from 0 to 100, and the result
        /// must match SetupSize exactly or an exception is thrown.
        /// </summary>
        public byte[] UpdateDownload(UpdateProgressDlg progress, UpdateCheckMode mode,
            out UpdateVersionInfo info)
        {
            info = null;
            Call("update_download", false);
            SendUpdateClientInfo(mode);
            CheckError();

            if (!str.GetBool())
                return null;

            info = GetUpdateVersionInfo();

            if (progress != null)
                progress(info, 0);
            MemoryStream stream = new MemoryStream();
            int numDownloaded = 0;
            // load data
            while (str.GetBool())
            {
                byte[] data = str.GetByteArray(1000000);
                stream.Write(data, 0, data.Length);
                numDownloaded += data.Length;
                if (progress != null)
                {
                    // With SetupSize 2000000 and 500000 bytes received, this gives 25. Math.Max
                    // avoids division by zero when SetupSize is 0, and Math.Min stops reports
                    // above 100.
                    int percentDone = numDownloaded * 100 / Math.Max(info.SetupSize, 1);
                    percentDone = Math.Min(percentDone, 100);
                    progress(info, percentDone);
                }
            }
            if (progress != null)
                progress(info, 100);

            stream.Close();

            byte[] installer = stream.ToArray();
            if (installer.Length != info.SetupSize)
                throw new Exception("File is incomplete");

            return installer;
        }

        /// <summary>
        /// The password is sent as the first argument. Version records are read, each preceded by
        /// true, until false.
        /// </summary>
        public List<UpdateVersionInfo> ReleaseList(string password)
        {
            Call("release_list");
            str.SendString(password);
            CheckError();
            List<UpdateVersionInfo> infos = new List<UpdateVersionInfo>();
            while (str.GetBool())
                infos.Add(GetUpdateVersionInfo());

            return infos;
        }

        public void ReleaseDelete(string password, string version, ProgramVariant variant)
        {
            Call("release_delete");
            str.SendString(password);
            str.SendString(version);
            str.SendInt((int)variant);
            CheckError();
        }

        /// <summary>
        /// Sends the version metadata with per-language change texts. Then comes either true, the
        /// setup length and true-prefixed chunks of up to 64000 bytes ended by false, or a single
        /// false when there is no setup.
        /// </summary>
        public void ReleaseUpdate(string password, UpdateVersionInfo inf, byte[] setup)
        {
            Call("release_update");
            str.SendString(password);
            str.SendString(inf.Version);
            str.SendInt((int)inf.ReleaseType);

            foreach (string lang in inf.GetLanguages())
            {
                str.SendBool(true);
                str.SendString(lang);
                str.SendString(inf.GetChangesForLanguage(lang));
            }
            str.SendBool(false);
            str.SendString(inf.UpdateURL);
            str.SendString(inf.UpdateOnlyIfOlder);
            str.SendInt((int)inf.Variant);

            const int BUFLEN = 64000;

            if (setup != null)
            {
                str.SendBool(true);
                str.SendInt(setup.Length);
                for (int i = 0; ; i += BUFLEN)
                {
                    // For a 150000-byte setup, the chunks are 64000, 64000 and 22000 bytes. The
                    // next offset leaves rem at or below zero, which ends the loop. A zero-length
                    // setup breaks before the percentage division.
                    int rem = Math.Min(BUFLEN, setup.Length - i);
                    if (rem <= 0)
                        break;

                    // Logs only when the percentage at a chunk start is a multiple of 5. For
                    // 150000 bytes the chunk starts give 0, 42 and 85, so only 0 is logged.
                    int percent = i * 100 / setup.Length;
                    if (percent % 5 == 0)
                        AppLog.Log("sent " + percent + "%");
                    str.SendBool(true);
                    str.SendByteArray(setup, i, rem);
                }
                str.SendBool(false);
            }
            else
            {
                str.SendBool(false);
            }

            CheckError();
        }

        /// <summary>
        /// Returns the list of strings that the server holds for the hash, which may be empty.
        /// </summary>
        public string[] QueryRarPassword(string fileHash)
        {
            Call("rarpwd_query_list");
            str.SendString(fileHash);
            CheckError();
            List<string> list = new List<string>();
            while (str.GetBool())
                list.Add(str.GetString());
            return list.ToArray();
        }

        public void SendRarPassword(string fileHash, string pwd)
        {
            Call("rarpwd_send");
            str.SendString(fileHash);
            str.SendString(pwd);
            CheckError();
        }

        public List<UpdateStat> GetUpdateStat()
        {
            Call("update_stat");
            CheckError();

            List<UpdateStat> list = new List<UpdateStat>();
            while (str.GetBool())
            {
                UpdateStat stat = new UpdateStat();
                stat.Version = str.GetString();
                stat.Count = str.GetInt();
                list.Add(stat);
            }
            return list;
        }

        /// <summary>
        /// Returns the server's boolean reply for the nickname.
        /// </summary>
        public bool SetChatAdmin(string nickname)
        {
            Call("chat_set_admin");
            str.SendString(nickname);
            CheckError();
            return str.GetBool();
        }

        /// <summary>
        /// Returns null when the server reports no account for the login. Otherwise the fields are
        /// read in the order listed.
        /// </summary>
        public AdminAccountInfo GetAccount(string login)
        {
            Call("get_account");
            str.SendString(login);
            CheckError();

            if (!str.GetBool())
                return null;

            AdminAccountInfo info = new AdminAccountInfo();
            info.Login = str.GetString();
            info.FoundDatabase = str.GetBool();
            info.AllowRenameFilegroups = str.GetBool();
            info.AllowThumbnails = str.GetBool();
            info.ChatBanned = str.GetBool();
            info.Role = str.GetString();
            info.PPType = str.GetString();
            info.PP = str.GetString();
            info.OS = str.GetString();
            info.Version = str.GetString();
            info.TrialExpired = str.GetBool();
            info.FoundRadius = str.GetBool();
            info.RadiusEnabled = str.GetBool();
            info.Flatrate = str.GetBool();
            info.BytesDownloaded = str.GetLong();
            info.BytesRemaining = str.GetLong();
            info.BytesUploaded = str.GetLong();
            info.UploadEnabled = str.GetBool();
            info.Flags = str.GetInt();
            return info;
        }

        /// <summary>
        /// A generic account change used by the helpers below, with the action and value passed as
        /// strings.
        /// </summary>
        public void SetAccount(string login, string action, string value)
        {
            Call("set_account");
            str.SendString(login);
            str.SendString(action);
            str.SendString(value);
            CheckError();
        }

        public void SetAccountAllowRename(string login, bool allowRename)
        {
            // Booleans are sent as the strings "true" and "false".
            SetAccount(login, "allow_rename", allowRename ? "true" : "false");
        }

        public void SetAccountRemoveChatBan(string login)
        {
            // This action is sent with a null value.
            SetAccount(login, "remove_chat_ban", null);
        }

        public void SetAccountUploadEnabled(string login, bool uploadEnabled)
        {
            SetAccount(login, "upload_enabled", uploadEnabled ? "true" : "false");
        }

        /// <summary>
        /// Per-address statistics are sent as true-prefixed records. The total speed is cast to
        /// int, and the SSL setting follows it.
        /// </summary>
        public void SendServerStatistics(List<ServerStatistics> statsList)
        {
            Call("server_statistics");
            foreach (ServerStatistics stats in statsList)
            {
                str.SendBool(true);
                str.SendLong(stats.ProviderID);
                str.SendLong(stats.AddressID);
                str.SendLong(stats.BytesDownloaded);
                str.SendLong(stats.Speed);
            }
            str.SendBool(false);

            // total speed
            str.SendInt((int)ServerStatus.Instance.GetStatistics().Speed);
            str.SendBool(AppConfig.Instance.GetEnableSSL());

            CheckError();
        }

        public string DeleteUploader(string uploader)
        {
            Call("delete_uploader");
            str.SendString(uploader);
            CheckError();
            return str.GetString();
        }

        /// <summary>
        /// Results pass through GetThreads, so the rename check is applied to the whole list.
        /// </summary>
        public List<Filegroup> GetSimilarFilegroups(long filegroupID, int maxCount, int minScore)
        {
            Call("similar_filegroups");
            str.SendLong(filegroupID);
            str.SendInt(maxCount);
            str.SendInt(minScore);
            CheckError();
            return GetThreads();
        }

        /// <summary>
        /// Reads the image bytes with GetByteArray, then the challenge hash.
        /// </summary>
        public CaptchaChallenge GetCaptcha(string key)
        {
            Call("get_captcha");
            str.SendString(key);
            CheckError();
            CaptchaChallenge result = new CaptchaChallenge();

            result.ImageDataPNG = str.GetByteArray(1048576);
            result.ChallengeHash = str.GetString();
            return result;
        }

        /// <summary>
        /// Connect calls this through an anonymous client on first run and stores the returned key
        /// in AppConfig.
        /// </summary>
        public string GetPublicKey()
        {
            Call("get_publickey");
            CheckError();
            return str.GetString();
        }
    }
}
