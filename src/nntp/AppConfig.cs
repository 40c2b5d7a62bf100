/*
 * Keeps application settings as string values in an IAppConfigAccessor and converts them to and
 * from bools, ints, longs, dates, lists, colors and small indexed records. Initialize must run
 * once before Instance is non-null; the constructor loads the accessor, pushes proxy settings into
 * SocketFactory and the speed limit into SpeedLimitController, then raises the config-changed
 * event. Every typed setter funnels into Set(string, string), which logs, writes under a lock and
 * fires AppEvents.FireConfigChanged; writing out the store is a separate Save call. Download
 * folders are resolved from a base folder, an optional per-category override and optional
 * newsgroup and thread subfolders, which are created on disk as they are resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using NntpApp.nntp;
using NntpApp.nntp.proxy;
using NntpApp.nntp.chat;
using NntpApp.nntp.autodl;
using NntpApp.nntp.server;
using NntpApp.nntp.config;
using NntpApp.nntp.scheduler;

using NntpApp.util;


/// <summary>
/// Store and load application configuration, including 
/// proxy setup and login/password for communications.
/// </summary>
namespace NntpApp.nntp
{
	/// <summary>
	/// Configuration Accessor.
	/// </summary>
	public class AppConfig
	{
		/// <summary>
		/// Each constant is the key its value is stored under, so renaming one makes reads miss
		/// values already saved under the old name.
		/// </summary>
		private const string Login = "login";
		private const string DownloadFolder = "download_folder";
		private const string LogFilePath = "log_file";

		public const string WindowSizeWidth = "window.size.width";

		public const string WindowSizeHeight = "window.size.height";

		private const string WindowMaximized = "window.maximized";

		public const string UserName = "user.name";

		public const string UserEmail = "user.email";

		public const string DisclaimerHeight = "Disclaimer.height";

		public const string ProxyCfgType = "Proxy.Type";

		public const string ProxyServer = "Proxy.Server";

		public const string ProxyPort = "Proxy.Port";

		public const string ProxyLogin = "Proxy.Login";

		public const string ProxyPwd = "Proxy.Pwd";

		public const string SpeedLimitEnabled = "SpeedLimit.Enabled";

		public const string SpeedLimitUnit = "SpeedLimit.Unit";

		public const string SpeedLimitValue = "SpeedLimit.Value";

		/// <summary>
		/// Also used as a prefix: the per-category flag lives under this key plus "." plus the
		/// category name.
		/// </summary>
		private const string DownloadFolderFilegroup = "DownloadFolder.Thread";

		private const string DownloadFolderNewsgroup = "DownloadFolder.Newsgroup";

		public const string ChatNickname = "Chat.Nickname";

		public const string ChatShowEnterLeaves = "Chat.ShowEntersLeaves";

		public const string ChatShowRenameFilegroup = "Chat.ShowRenameFilegroup";		

		public const string IgnoreNoVLCPlayer = "Ignore.NoVLCPlayer.a";

		public const string IgnorePlaylist = "Ignore.Playlist";

		public const string IgnoreOldVLCVersion = "Ignore.OldVLCVersion";

		public const string IgnoreNoParFiles = "Ignore.NoParFiles";

		public const string IgnoreAutoDLInfo = "Ignore.AutoDLInfo";

		public const string AudioPlayerPosX = "AudioPlayer.X";

		public const string AudioPlayerPosY = "AudioPlayer.Y";

		public const string AudioPlayerW = "AudioPlayer.W";

		public const string AudioPlayerH = "AudioPlayer.H";

		public const string DontShowConfirmDeleteThumbnail = "confirm.delete.thumbnail";

		private const string ChatComments = "ChatComments";

		public const string PresetGroups = "NGWizard.Inital";

		public const string PresetGroupsImported = "NGWizard.Imported";

		public const string FilterSubscribe = "FilterSubscribe.3";

		public const string NzbFolder = "NzbFolder";

		private const string ChatRegisterNickname = "ChatRegisterNickname";

		private const string NntpConnections = "NntpConnections";

		public const string FilterErotic = "FilterErotic";

		public const string MinimizeTray = "MinimizeTray";

		public const string ShutdownModeC = "ShutdownMode";

		public const string ThumbnailsPerPage = "ThumbnailsPerPage";

		public const string ThumbnailsPerPageWeb = "ThumbnailsPerPageWeb";

		public const string UseRecycleBin = "UseRecycleBin";

		private const string ChatAdminInvisible = "ChatAdminInvisible";

		private const string UseChatColors = "UseChatColors";

		private const string ChatColorR = "UserColor.R";

		private const string ChatColorG = "UserColor.G";

		private const string ChatColorB = "UserColor.B";

		private const string SlideshowWaitTime = "SlideshowWaitTime";

		private const string ConnectionSpeed = "ConnectionSpeed";

		/// <summary>
		/// Ends with a dot because the nickname is appended to it, giving one boolean key per known
		/// user.
		/// </summary>
		private const string ChatKnownUser = "Chat.KnownUser.";

		private const string LastBookmarkCheck = "LastBookmarkCheck";

		private const string PrivateMessageSound = "PrivateMsgSound";

		private const string ChatTimestamp = "ChatTimestamp";

		private const string InstallBetaVersions = "InstallBetaVersions";

		private const string NntpPort = "NntpPort";

		private const string ImageFullscreen = "Image.Fullscreen";

		private const string AutoDLUnrar = "AutoDLUnrar";

		private const string ConfirmExit = "ConfirmExit";

		private const string FlatrateEnabled = "Flatrate.Enabled";

		private const string FlatrateActivated = "Flatrate.Active";

		private const string FlatrateOptional = "Flatrate.Optional";

		public const string NotifyMailAddress = "Notify.MailAddress";

		public const string NotifyMailTime = "Notify.MailTime";

		public const string NotifyDaily = "Notify.Daily";

		public const string NotifyMail = "Notify.Mail";

		private const string ThumbScaleFactor = "Thumb.ScaleFactor";

		public const string FlatrateInfoSeen = "FlatrateInfo.Seen";

		private const string PartnerLinkTitle = "PartnerLinkTitle";

		private const string PartnerLinkURL = "PartnerLinkURL";

		private const string PartnerWindowTitle = "PartnerWindowTitle";

		private const string ShowVisitedFilegroups = "ShowVisitedFilegroups";

		private const string WebserverEnabled = "Webserver.Enabled";

		private const string WebserverPort = "Webserver.Port";

		private const string WebserverNetwork = "Webserver.Network";

		private const string Language = "registry.language";

		private const string Mode = "registry.mode";

		public const string WebCtlMagic = "WebCtlMagic";

		private const string FilterInfoSeen = "FilterInfoSeen";

		private const string TrialExpired = "TrialExpired";

		private const string NewsgroupWizardSeen = "NewsgroupWizardSeen";

		private const string DeleteEmptyFolders = "DeleteEmptyFolders";

		private const string EnableSSL = "EnableSSL";

		private const string PrivateMsgMinimized = "PrivateMsgMinimized";

		private const string ShowCommentsInOtherLanguages = "CommentsInOtherLanguages";

		private const string AudioPlayerVolume = "AudioPlayerVolume";

		private const string ServerList = "ServerList";

		private const string ShowThumbnailSizeInfo = "ShowThumbnailSizeInfo";

		private const string UnlimitedAccount = "Unlimited";

		private const string DeletedNewsgroupWizardCategories = "DeletedNewsgroupWizardCategories";

		private const string MaxParallelDownloads = "MaxParallelDownloads";

		private const string MaxParallelSearches = "MaxParallelSearches";

		private const string SetupCommandsExecutedKey = "SetupCommandsExecuted";

		private const string DownloadIdKey = "DownloadId";
		
		private const string ClientIdKey = "ClientId";

		private const string AllowTrackingKey = "AllowTracking";

		private const string FinishTrackingDateKey = "FinishTrackingDateKey";

		private const string TrackingSendIntervalKey = "TrackingSendIntervalKey";

		private const string PublicKeyKey = "PublicKey";

		/// <summary>
		/// Assigned only by Initialize; null until that succeeds.
		/// </summary>
		private static AppConfig _Instance;


		/// <summary>
		/// Every read and write goes through this accessor, and GetString and Set lock on this
		/// object around each access.
		/// </summary>
		private IAppConfigAccessor configAccessor;

		/// <summary>
		/// Contains the info required to use a proxy server
		/// </summary>
		public ProxyConfig ProxyConfig = new ProxyConfig();

		/// <summary>
		/// Cache of scheduler entries; null until the first GetSchedulerActions or
		/// SetSchedulerActions call, and kept in sync by SetSchedulerActions.
		/// </summary>
		private List<SchedulerAction> schedulerActions;

		private DateTime finishTrackingDate = DateTime.MinValue;
		

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="configAccessor"></param>
		private AppConfig(IAppConfigAccessor configAccessor)
		{
			// The accessor is stored and loaded before LoadProxyConfig and InitDownloadSpeed run,
			// because both read through GetString and would otherwise see an unloaded store.
			this.configAccessor = configAccessor;
			this.configAccessor.Load();
			LoadProxyConfig();
			InitDownloadSpeed();

			// Fired last, after proxy and speed settings are applied, so listeners see a fully
			// initialized object.
			AppEvents.FireConfigChanged();

		}


		static AppConfig()
		{
		}


		/// <summary>
		/// Singleton instance. Before using it the Initialize() method must be called.
		/// </summary>
		public static AppConfig Instance
		{
			get { return _Instance; }
		}


		/// <summary>
		/// Initializes the Singleton object, must be done once before
		/// using Instance.
		/// </summary>
		/// <param name="configAccessor"></param>
		public static void Initialize(IAppConfigAccessor configAccessor)
		{
			// Every exception is caught and logged, including the one thrown on a second call. A
			// repeated call keeps the first instance, and a failing constructor leaves Instance
			// null.
			try
			{
				AppLog.Log("AppConfig.Initialize() ");
				if (_Instance != null) throw new Exception("AppConfig already initialized");

				_Instance = new AppConfig(configAccessor);

			}
			catch (Exception ex)
			{
				AppLog.Log("Init config", ex);
			}
		}


		/// <summary>
		/// Returns false without consulting any stored key.
		/// </summary>
		public bool GetRetryDownloads()
		{
			return false;
		}


		public string GetString(string key)
		{
			// The lock serializes accessor access between threads; the trace line logs the value
			// through StringUtil.Dump.
			lock (this)
			{
				string value = configAccessor.GetString(key);
				AppLog.Trace("config", "AppConfig.GetString(" + key + ")= " + StringUtil.Dump(value));

				return value;
			}
		}


		public string GetString(string key, string def)
		{
			string ret = GetString(key);
			// Only a null result falls back to def; an empty string that was stored is returned
			// unchanged.
			return ret == null ? def : ret;
		}


		public int GetInt(string key, int def)
		{
			// Parsing and the choice of fallback for missing or non-numeric text are left to
			// StringUtil.ToInt, which receives def.
			return StringUtil.ToInt(GetString(key), def);
		}


		public long GetLong(string key, long def)
		{
			return StringUtil.ToLong(GetString(key), def);
		}


		public bool GetBool(string key, bool def)
		{
			// Only the exact lowercase texts count, so a stored "True", "1" or a missing key all
			// return def.
			string t = GetString(key);
			if (t == "false") return false;
			if (t == "true") return true;
			return def;
		}

		public void SetBool(string key, bool value)
		{
			Set(key, !value ? "false" : "true");
		}


		public void Set(string key, string value)
		{
			// The lock covers only the write; the change event is raised after it is released, so
			// other threads can keep reading while listeners run.
			lock (this)
			{
				AppLog.Trace("config", "AppConfig.Set(" + key + ", " + StringUtil.Dump(value) + ")");
				configAccessor.Set(key, value);
			}

			AppEvents.FireConfigChanged();
		}


		public void Set(string key, int value)
		{
			Set(key, Convert.ToString(value));
		}


		public void Set(string key, long value)
		{
			Set(key, Convert.ToString(value));
		}

		public DateTime GetDate(string key, DateTime def)
		{
			// Dates are stored as a tick count. A missing key reads as 0, and 0 or a negative
			// count returns def.
			long dateI = GetLong(key, 0);
			if (dateI <= 0) return def;

			// A count larger than DateTime.MaxValue.Ticks makes the constructor throw, which also
			// yields def. The stored value carries no DateTimeKind, so it comes back as
			// Unspecified.
			try
			{
				DateTime date = new DateTime(dateI);
				return date;
			}
			catch (Exception)
			{
				return def;
			}
		}

		public void SetDate(string key, DateTime date)
		{
			// Both sentinels are written as 0, which GetDate reads back as its def argument, so
			// MinValue and MaxValue do not round-trip as themselves.
			if (date == DateTime.MinValue || date == DateTime.MaxValue)
				Set(key, 0L);
			else
				Set(key, date.Ticks);
		}


		public void SetList(string key, List<string> list)
		{
			// A null list is treated as empty, which clears every element and sets the length to
			// 0.
			if (list == null) list = new List<string>();

			// The old length is read first so that surplus entries from a longer previous list can
			// be cleared. Example: old length 5, new list of 3 writes key.0 to key.2, sets key.3
			// and key.4 to null, then writes key.len = 3. Each Set raises its own change event.
			int cnt = GetInt(key + ".len", 0);

			for (int i = 0; i < list.Count; i++)
			{
				Set(key + "." + i, list[i]);
			}
			for (int i = list.Count; i < cnt; i++)
			{
				Set(key + "." + i, null);
			}

			Set(key + ".len", list.Count);
		}


		public List<string> GetList(string key)
		{
			List<string> list = new List<string>();

			// Exactly key.len entries are returned; an element key with no value adds whatever
			// GetString returns for it.
			int cnt = GetInt(key + ".len", 0);

			for (int i = 0; i < cnt; i++)
			{
				list.Add(GetString(key + "." + i));
			}

			return list;
		}


		public void Save()
		{
			// Not locked, and nothing else in this class calls it except SetChatKnownUser, so
			// other setters leave saving to their callers.
			configAccessor.Save();
		}


		public void LoadProxyConfig()
		{
            // Defaults when unset: proxy type 0, empty server, port 1080, empty login and
            // password. The loaded object is then handed to SocketFactory.
            this.ProxyConfig.ProxyType = (ProxyType)this.GetInt(ProxyCfgType, 0);
			this.ProxyConfig.ProxyServer = this.GetString(ProxyServer, string.Empty);
			this.ProxyConfig.ProxyPort = this.GetInt(ProxyPort, 1080);
			this.ProxyConfig.ProxyLogin = this.GetString(ProxyLogin, string.Empty);
			this.ProxyConfig.ProxyPassword = this.GetString(ProxyPwd, string.Empty);

			SocketFactory.Instance.ProxyConfig = this.ProxyConfig;
		}


		public void SaveProxyConfig()
		{
			// Writes five keys, each raising its own change event, then hands ProxyConfig to
			// SocketFactory. It does not call Save.
			Set(ProxyCfgType, (int)this.ProxyConfig.ProxyType);
			Set(ProxyServer, ProxyConfig.ProxyServer);
			Set(ProxyPort, ProxyConfig.ProxyPort.ToString());
			Set(ProxyLogin, ProxyConfig.ProxyLogin);
			Set(ProxyPwd, ProxyConfig.ProxyPassword);

			SocketFactory.Instance.ProxyConfig = ProxyConfig;
		}

		public void InitDownloadSpeed()
		{
			// Unlike GetSpeedLimitValue, which defaults to 2000, this reads the value with a
			// default of 0, so a missing value ends up disabling the limit below.
			bool enabled = GetBool(SpeedLimitEnabled, false);
			int speed = GetInt(SpeedLimitValue, 0);
			int unit = GetInt(SpeedLimitUnit, 0);
			AppLog.Log("Init Download Speed: " + (enabled ? "enabled" : "disabled") +
				" value(" + speed + ") unit(" + unit + ")");
			
            // Unit 0 scales by 1024 and then divides by 8; any other unit scales by 1024 only.
            // Multiplying first keeps small values exact: 2000 with unit 0 gives 2000*1024/8 =
            // 256000, and 250 with unit 1 gives 256000 as well.
            if (unit == 0)
               	speed = speed * 1024 / 8;
            else
               	speed *= 1024;
			
			// A zero or negative result turns the limit off even when the enabled flag is stored
			// as true.
			if (speed <= 0) enabled = false;
			
			SpeedLimitController.Instance.SetConfig(enabled, speed);
		}


		public bool GetDownloadFolderFilegroup()
		{
			return GetBool(DownloadFolderFilegroup, false);
		}

		public int GetMaxParallelDownloads()
		{
			return GetInt(MaxParallelDownloads, 1);
		}

		public int GetMaxParallelSearches()
		{
			return GetInt(MaxParallelSearches, 1);
		}

		public bool SetupCommandsExecuted
		{
			get { return GetBool(SetupCommandsExecutedKey, false); }
			set { this.SetBool(SetupCommandsExecutedKey, value); }
		}
		
		public DateTime TrackingExpiryDate
		{
			get
			{
				// Stored through DateTime.ToBinary, which keeps the Kind and is a different
				// encoding from the plain ticks used by GetDate and SetDate. A missing key
				// defaults to MinValue's binary form, while stored text that is not an integer
				// makes Int64.Parse throw to the caller.
				string dateStr = GetString(FinishTrackingDateKey, DateTime.MinValue.ToBinary().ToString());
				return DateTime.FromBinary(Int64.Parse(dateStr));
			}
			set
			{
				this.Set(FinishTrackingDateKey, value.ToBinary().ToString());
			}
		}

		public int TrackingSendInterval
		{
			get
			{
				// -1 is returned when no interval has been stored.
				return GetInt(TrackingSendIntervalKey, -1);
			}
			set
			{
				this.Set(TrackingSendIntervalKey, value.ToString());
			}
		}

		public string SetupDownloadId
		{
			get
			{
				return GetString(DownloadIdKey);
			}
			set
			{
				this.Set(DownloadIdKey, value);
			}
		}
		
		public void SetDownloadFolderFilegroup(bool value)
		{
			SetBool(DownloadFolderFilegroup, value);
		}


		/// <summary>
		/// Per-category filegroup flag, stored as "DownloadFolder.Thread.&lt;type&gt;" and false
		/// when unset.
		/// </summary>
		public bool GetDownloadFolderFilegroupType(string type)
		{
			return GetBool(DownloadFolderFilegroup + "." + type, false);
		}


		public void SetDownloadFolderFilegroupType(string type, bool value)
		{
			SetBool(DownloadFolderFilegroup + "." + type, value);
		}


		public bool GetDownloadFolderNewsgroup()
		{
			return GetBool(DownloadFolderNewsgroup, true);
		}


		public void SetDownloadFolderNewsgroup(bool value)
		{
			SetBool(DownloadFolderNewsgroup, value);
		}


		public bool GetDownloadFolderNewsgroupType(string type)
		{
			// Per-category newsgroup flag; unlike the filegroup flag it defaults to true.
			return GetBool(DownloadFolderNewsgroup + "." + type, true);
		}


		public void SetDownloadFolderNewsgroupType(string type, bool value)
		{
			SetBool(DownloadFolderNewsgroup + "." + type, value);
		}

		/// <summary>
		/// The login comes from PlatformSpecific, not from this store.
		/// </summary>
		public string GetLogin()
		{
			return PlatformSpecific.Instance.GetUsername();
		}

		public void SetLogin(string login, string password)
		{
			// A null argument leaves that credential unchanged, so either part can be updated
			// alone.
			if (login != null)
				PlatformSpecific.Instance.SetUsername(login);
			if (password != null)
				PlatformSpecific.Instance.SetPassword(password);

			// The main account is refreshed from what PlatformSpecific returns, not from the
			// arguments. AccountStatusUpdated is reset to DateTime.MinValue, and the
			// account-changed event is raised after every field is set.
			AccountManager.Instance.MainAccount.Login = PlatformSpecific.Instance.GetUsername();
			AccountManager.Instance.MainAccount.Password = PlatformSpecific.Instance.GetPassword();
			AccountManager.Instance.MainAccount.SetPublicKey(this.PublicKey);
			AccountManager.Instance.MainAccount.AccountStatusUpdated = DateTime.MinValue;
			AppEvents.FireAccountChanged();
		}


		public void SetDownloadFolder(string downloadFolder)
		{
			Set(DownloadFolder, downloadFolder);
		}


		public void SetDownloadFolderType(string type, string downloadFolder)
		{
			Set(DownloadFolder + "." + type, downloadFolder);
		}


		public string GetDownloadFolder()
		{
			string folder = this.GetString(DownloadFolder);
			// When no folder is stored, a default is computed and written back. Later calls then
			// return that same path, and this getter raises a change event on its first call.
			if (StringUtil.IsEmpty(folder))
			{
				folder = FindInitialDownloadFolder();
				this.SetDownloadFolder(folder);
			}
			return folder;
		}
		

		public string GetLogFilePath()
		{
			return GetString(LogFilePath, "log.txt");
		}


		public string GetDownloadFolderType(string type)
		{
			string folder = this.GetString(DownloadFolder + "." + type);
			// Empty and missing values both become null, so callers only need to test for null.
			if (StringUtil.IsEmpty(folder)) return null;

			return folder;
		}


		private string FindInitialDownloadFolder()
		{
			try
			{
				// Tries the user's Personal (Documents) folder plus a subfolder named by
				// Partner.Instance.GetAppNameLink(). If that folder does not exist or the lookup
				// throws, Downloads under Program.AppPath is used. No folder is created here.
				string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				if (Directory.Exists(folder))
					return Path.Combine(folder, Partner.Instance.GetAppNameLink());
			}
			catch (Exception ex)
			{
				AppLog.Log("Getting path to Documents folder failed", ex);
			}
			return Path.Combine(Program.AppPath, "Downloads");
		}


		/// <summary>
		/// Download folder depends (optionally) on the newsgroup and the filegroup (thread).
		/// </summary>
		/// <param name="article"></param>
		/// <returns></returns>
		public string GetDownloadFolder(Article article, string groupName, string threadName)
		{
			// When an article is given, its GetNewsgroup result replaces groupName before any
			// lookup.
			if (article != null)
				groupName = article.GetNewsgroup(groupName);
			
			// Start from the global base folder and flags; AppConfig.Instance is this same object
			// once Initialize has run.
			string downloadFolder = this.GetDownloadFolder();
			bool byGroup = AppConfig.Instance.GetDownloadFolderFilegroup();
			bool byNews = AppConfig.Instance.GetDownloadFolderNewsgroup();

			// The category's folder and its two flags replace the global ones only when that
			// category has a non-empty folder configured; otherwise the global settings stay in
			// effect.
			string type = GetCategoryForNewsgroup(groupName);
			if (type != null)
			{
				string folder = GetDownloadFolderType(type);
				if (StringUtil.IsNotEmpty(folder))
				{
					downloadFolder = folder;
					byGroup = AppConfig.Instance.GetDownloadFolderFilegroupType(type);
					byNews = AppConfig.Instance.GetDownloadFolderNewsgroupType(type);
				}
			}

			// Newsgroup first, then thread, giving base/group/thread. Example: base D, group
			// alt.x, thread Foo with both flags on gives D/alt.x/Foo, and each level is created on
			// disk as it is added.
			if (byNews && StringUtil.IsNotEmpty(groupName))
			{
				downloadFolder = Path.Combine(downloadFolder,
					SecurityUtil.CheckFilename(groupName, false));
                FileUtil.CreateFolder(downloadFolder);
			}

			if (byGroup && StringUtil.IsNotEmpty(threadName))
			{
				// The thread name is sanitized before the emptiness test, because CheckFilename
				// may reduce it to an empty string, in which case no thread folder is added.
				threadName = SecurityUtil.CheckFilename(threadName, false);
				if (StringUtil.IsNotEmpty(threadName))
				{
					downloadFolder = Path.Combine(downloadFolder, threadName);
					FileUtil.CreateFolder(downloadFolder);
				}
			}

			return downloadFolder;
		}


		private string GetCategoryForNewsgroup(string groupName)
		{
			// Returns the name of the subscribed-list category holding the group, or null for an
			// empty name or a group with no category.
			if (StringUtil.IsEmpty(groupName)) return null;

			NewsgroupList.Category category = NewsgroupList.Subscribed.FindCategoryByNewsgroup(groupName);

			if (category == null) return null;

			return category.Name;
		}


		private bool IsCategory(string str)
		{
			// True for any non-empty code other than the UNKNOWN and ALL server category codes.
			return StringUtil.IsNotEmpty(str)
				&& str != ServerCategory.UNKNOWN.Code
				&& str != ServerCategory.ALL.Code
				;
		}

		public string GetDownloadFolder(string groupName)
		{
			// Same resolution as the three-argument overload, without an article or thread, so at
			// most a newsgroup subfolder is added.
			return GetDownloadFolder(null, groupName, null);
		}


		public string GetCacheFolder()
		{
			// Kept under the configuration path, not under the download folder.
			return Path.Combine(Program.CfgPath, "cache");
		}

		public bool IsAccountConfigured
		{
			get
			{
				return AccountManager.Instance.MainAccount.IsConfigured;
			}
		}

		public bool IsTrialAccount
		{
			get
			{
				return AccountManager.Instance.MainAccount.IsTrialAccount();
			}
		}

		public bool IsExtraAccount()
		{
			return AccountManager.Instance.MainAccount.IsExtraAccount();
		}


		public int GetNntpConnections()
		{
			// Defaults to 5 connections when unset.
			return GetInt(NntpConnections, 5);
		}


		public void SetNntpConnections(int num)
		{
			// Settings.MaxConnections is updated at once as well as stored; GetNntpConnections
			// only reads the stored value.
			Settings.MaxConnections = num;
			Set(NntpConnections, num);
		}


		public bool GetChatShowEnterLeaves()
		{
			return GetBool(ChatShowEnterLeaves, false);
		}


		public void SetChatShowEnterLeaves(bool value)
		{
			SetBool(ChatShowEnterLeaves, value);
		}

		
		public bool GetChatShowRenameFilegroup()
		{
			return GetBool(ChatShowRenameFilegroup, true);
		}


		public void SetChatShowRenameFilegroup(bool value)
		{
			SetBool(ChatShowRenameFilegroup, value);
		}


		public void SetFilterErotic(bool value)
		{
			SetBool(FilterErotic, value);
		}

		public bool GetFilterErotic()
		{
			return GetBool(FilterErotic, false);
		}

		public string PublicKey
		{
			get
			{
				return this.GetString(PublicKeyKey, string.Empty);
			}
			set
			{
				this.Set(PublicKeyKey, value);
			}
		}


		public void SetMinimizeTray(bool value)
		{
			SetBool(MinimizeTray, value);
		}


		public bool GetMinimizeTray()
		{
			return GetBool(MinimizeTray, false);
		}

		public int GetThumbnailsPerPage()
		{
			int num = GetInt(ThumbnailsPerPage, 200);
			// Clamped to 10..1000, for example 5 becomes 10 and 5000 becomes 1000; the default is
			// 200, and the setter stores values unclamped.
			return Math.Min(1000, Math.Max(10, num));
		}


		public void SetThumbnailsPerPage(int num)
		{
			Set(ThumbnailsPerPage, num);
		}


		public int GetThumbnailsPerPageWeb()
		{
			int num = GetInt(ThumbnailsPerPageWeb, 50);
			// Same clamp as the desktop page size, but with a default of 50.
			return Math.Min(1000, Math.Max(10, num));
		}


		public void SetThumbnailsPerPageWeb(int num)
		{
			Set(ThumbnailsPerPageWeb, num);
		}


		public bool GetUseRecycleBin()
		{
			return GetBool(UseRecycleBin, true);
		}


		public void SetUseRecycleBin(bool value)
		{
			SetBool(UseRecycleBin, value);
		}


		public XColor GetChatColor()
		{
			XColor defColor = ChatUtil.DefaultUserColor;

			// Each channel falls back to the matching channel of ChatUtil.DefaultUserColor on its
			// own, so a partly stored color mixes stored and default channels.
			int r = GetInt(ChatColorR, defColor.R);
			int g = GetInt(ChatColorG, defColor.G);
			int b = GetInt(ChatColorB, defColor.B);

			return XColor.FromArgb(r, g, b);
		}


		public void SetChatColor(XColor color)
		{
			Set(ChatColorR, color.R);
			Set(ChatColorG, color.G);
			Set(ChatColorB, color.B);
		}


		public bool GetUseChatColors()
		{
			return GetBool(UseChatColors, true);
		}


		public void SetUseChatColors(bool val)
		{
			SetBool(UseChatColors, val);
		}


		public bool GetChatAdminInvisible()
		{
			return GetBool(ChatAdminInvisible, false);
		}


		public void SetChatAdminInvisible(bool val)
		{
			SetBool(ChatAdminInvisible, val);
		}


		public int GetSlideshowWaitTime()
		{
			return GetInt(SlideshowWaitTime, 1500);
		}


		public void SetSlideshowWaitTime(int val)
		{
			Set(SlideshowWaitTime, val);
		}


		public int GetConnectionSpeed()
		{
			return GetInt(ConnectionSpeed, 0);
		}


		public void SetConnectionSpeed(int val)
		{
			Set(ConnectionSpeed, val);
		}


		public bool IsChatKnownUser(string nickname)
		{
			// An empty nickname is never looked up and counts as unknown.
			if (StringUtil.IsEmpty(nickname)) return false;

			return GetBool(ChatKnownUser + nickname, false);
		}


		public void SetChatKnownUser(string nickname, bool isKnown)
		{
			if (StringUtil.IsEmpty(nickname)) return;
			// Returns early when the value is unchanged, which avoids the change event and the
			// save. Unlike most setters, this one saves the store immediately.
			if (IsChatKnownUser(nickname) == isKnown) return;

            SetBool(ChatKnownUser + nickname, isKnown);
			Instance.Save();
		}


		public DateTime GetLastBookmarkCheck()
		{
			return GetDate(LastBookmarkCheck, DateTime.MinValue);
		}


		public void SetLastBookmarkCheck()
		{
			// Stores the local current time as ticks through SetDate.
			SetDate(LastBookmarkCheck, DateTime.Now);
		}


		public bool GetPrivateMessageSound()
		{
			return GetBool(PrivateMessageSound, true);
		}


		public void SetPrivateMessageSound(bool val)
		{
			SetBool(PrivateMessageSound, val);
		}

	 
		public bool GetChatTimestamp()
		{
			return GetBool(ChatTimestamp, false);
		}
	 

		public void SetChatTimestamp(bool enabled)
		{
			SetBool(ChatTimestamp, enabled);
		}
	

		public bool GetInstallBetaVersions()
		{
			return GetBool(InstallBetaVersions, false);
		}


		public void SetInstallBetaVersions(bool val)
		{
			SetBool(InstallBetaVersions, val);
		}


		public int GetNntpPort()
		{
			// 119 is the standard NNTP port and is used when no port is stored.
			return Instance.GetInt(NntpPort, 119);
		}


		public void SetNntpPort(int port)
		{
			Instance.Set(NntpPort, port);
		}

		public bool GetImageFullscreen()
		{
			return Instance.GetBool(ImageFullscreen, false);
		}

		public void SetImageFullscreen(bool fullscreen)
		{
			Instance.SetBool(ImageFullscreen, fullscreen);
		}

		public bool GetAutoDLUnrar()
		{
			return GetBool(AutoDLUnrar, true);
		}


		public void SetAutoDLUnrar(bool val)
		{
			SetBool(AutoDLUnrar, val);
		}

		public bool GetConfirmExit()
		{
			return this.GetBool(ConfirmExit, false);
		}

		public void SetConfirmExit(bool val)
		{
			this.SetBool(ConfirmExit, val);
		}
		

		public bool GetFlatrateEnabled()
		{
			// A test trial account or an unlimited account reports flatrate disabled whatever is
			// stored.
			if (ClientTest.Instance.TestTrialAccount) return false;
			if (IsUnlimitedAccount()) return false;
			return GetBool(FlatrateEnabled, false);
		}


		public void SetFlatrateEnabled(bool val)
		{
			SetBool(FlatrateEnabled, val);
		}


		public bool GetFlatrateActivated()
		{
			// Activation counts only while flatrate is also enabled, so the same overrides apply.
			return GetBool(FlatrateActivated, false) && GetFlatrateEnabled();
		}


		public void SetFlatrateActivated(bool val)
		{
			SetBool(FlatrateActivated, val);
		}


		public bool GetFlatrateOptional()
		{
			return GetBool(FlatrateOptional, true);
		}


		public void SetFlatrateOptional(bool val)
		{
			SetBool(FlatrateOptional, val);
		}


		public bool GetWindowMaximized()
		{
			return GetBool(WindowMaximized, false);
		}


		public void SetWindowMaximized(bool val)
		{
			SetBool(WindowMaximized, val);
		}


		public string GetPartnerLinkTitle()
		{
			return GetString(PartnerLinkTitle, string.Empty);
		}


		public void SetPartnerLinkTitle(string val)
		{
			Set(PartnerLinkTitle, val);
		}


		public string GetPartnerLinkURL()
		{
			return GetString(PartnerLinkURL, string.Empty);
		}


		public void SetPartnerLinkURL(string val)
		{
			Set(PartnerLinkURL, val);
		}


		public string GetPartnerWindowTitle()
		{
			return GetString(PartnerWindowTitle, string.Empty);
		}


		public void SetPartnerWindowTitle(string val)
		{
			Set(PartnerWindowTitle, val);
		}


		public List<FolderTarget> GetFolderTargets()
		{
			List<FolderTarget> targets = new List<FolderTarget>();

			// The count is capped at 1000. Entries with an empty name or path are skipped, so the
			// result can be shorter than the count and its positions can differ from the stored
			// indices.
			int num = GetInt("folders.count", 0);
			num = Math.Min(1000, num);

			for (int i = 0; i < num; i++)
			{
				string name = GetString("folders." + i + ".name");
				string path = GetString("folders." + i + ".path");
				if (StringUtil.IsNotEmpty(name) && StringUtil.IsNotEmpty(path))
				{
					FolderTarget target = new FolderTarget();
					target.Name = name;
					target.Path = path;

					targets.Add(target);
				}
			}

			return targets;
		}


		public void SetFolderTargets(List<FolderTarget> targets)
		{
			// Entries above the new count are not removed, but readers stop at folders.count and
			// so never see them.
			Set("folders.count", targets.Count);

			for (int i = 0; i < targets.Count; i++)
			{
				FolderTarget target = targets[i];

				Set("folders." + i + ".name", target.Name);
				Set("folders." + i + ".path", target.Path);
			}
		}


		public bool GetWebserverEnabled()
		{
			// Without a GUI the web server is always reported as enabled, ignoring the stored
			// flag.
			if (!PlatformSpecific.Instance.IsGUI) return true;

			return GetBool(WebserverEnabled, false);
		}


		public void SetWebserverEnabled(bool value)
		{
			SetBool(WebserverEnabled, value);
		}


		public int GetWebserverPort()
		{
			return GetInt(WebserverPort, 8080);
		}


		public void SetWebserverPort(int port)
		{
			Set(WebserverPort, port);
		}


		public bool GetWebserverNetwork()
		{
			return GetBool(WebserverNetwork, false);
		}


		public void SetWebserverNetwork(bool value)
		{
			SetBool(WebserverNetwork, value);
		}


		public bool GetShowVisitedFilegroups()
		{
			return GetBool(ShowVisitedFilegroups, true);
		}


		public void SetShowVisitedFilegroups(bool show)
		{
			SetBool(ShowVisitedFilegroups, show);
		}

		public bool GetSpeedLimitEnabled()
		{
			return GetBool(SpeedLimitEnabled, false);
		}


		public void SetSpeedLimitEnabled(bool value)
		{
			SetBool(SpeedLimitEnabled, value);
		}


		public int GetSpeedLimitUnit()
		{
			return GetInt(SpeedLimitUnit, 0);
		}


		public void SetSpeedLimitUnit(int value)
		{
			Set(SpeedLimitUnit, value);
		}


		public int GetSpeedLimitValue()
		{
			// Defaults to 2000, which differs from the 0 default used by InitDownloadSpeed.
			return GetInt(SpeedLimitValue, 2000);
		}


		public void SetSpeedLimitValue(int value)
		{
			Set(SpeedLimitValue, value);
		}


		public bool GetChatRegisterNickname()
		{
			return GetBool(ChatRegisterNickname, false);
		}


		public void SetChatRegisterNickname(bool value)
		{
			SetBool(ChatRegisterNickname, value);
		}


		public bool GetChatComments()
		{
			return GetBool(ChatComments, true);
		}


		public void SetChatComments(bool value)
		{
			SetBool(ChatComments, value);
		}

		public string GetWebNewsgroupView(Newsgroup ng)
		{
			if (ng == null) return null;
			// One key per newsgroup name, prefixed "web.ng.view:"; a null newsgroup returns null.
			return GetString("web.ng.view:" + ng.Name);
		}

		public void SetWebNewsgroupView(Newsgroup ng, string view)
		{
			if (ng == null) return;
			// A null view is ignored, so this method cannot clear a stored view.
			if (view == null) return;

			Set("web.ng.view:" + ng.Name, view);
		}

		public string GetLanguage()
		{
			// Falls back to Settings.Language when no language is stored.
			return GetString(Language, Settings.Language);
		}

		public void SetLanguage(string value)
		{
			Set(Language, value);
		}

		public string GetMode()
		{
			return GetString(Mode, "user");
		}

		public void SetMode(string mode)
		{
			Set(Mode, mode);
		}


		public bool IsFilterInfoSeen()
		{
			return GetBool(FilterInfoSeen, false);
		}


		public void SetFilterInfoSeen(bool value)
		{
			SetBool(FilterInfoSeen, value);
		}


		public bool IsTrialExpired()
		{
			return GetBool(TrialExpired, false);
		}


		public void SetTrialExpired(bool value)
		{
			SetBool(TrialExpired, value);
		}


		public bool GetNewsgroupWizardSeen()
		{
			return GetBool(NewsgroupWizardSeen, false);
		}


		public void SetNewsgroupWizardSeen(bool value)
		{
			SetBool(NewsgroupWizardSeen, value);
		}

		public List<string> GetDeleteEmptyFolders()
		{
			return GetList(DeleteEmptyFolders);
		}

		public void SetDeleteEmptyFolders(List<string> list)
		{
			SetList(DeleteEmptyFolders, list);
		}

		public bool GetEnableSSL()
		{
			return GetBool(EnableSSL, false);
		}

		public void SetEnableSSL(bool value)
		{
			SetBool(EnableSSL, value);
		}


		public bool GetPrivateMsgMimimized()
		{
			return GetBool(PrivateMsgMinimized, false);
		}


		public void SetPrivateMsgMinimized(bool value)
		{
			SetBool(PrivateMsgMinimized, value);
		}


		public bool GetShowCommentsInOtherLanguages()
		{
			return GetBool(ShowCommentsInOtherLanguages, false);
		}


		public void SetShowCommentsInOtherLanguages(bool value)
		{
			SetBool(ShowCommentsInOtherLanguages, value);
		}

		public int GetAudioPlayerVolume()
		{
			return GetInt(AudioPlayerVolume, 75);
		}


		public void SetAudioPlayerVolume(int volume)
		{
			Set(AudioPlayerVolume, volume);
		}


		public ShutdownMode GetShutdownMode()
		{
			// The stored int is cast to ShutdownMode without a range check; 0 is used when unset.
			return (ShutdownMode)GetInt(ShutdownModeC, 0);
		}

		public void SetShutdownMode(ShutdownMode mode)
		{
			Set(ShutdownModeC, (int)mode);
		}


		public void SetSchedulerActions(List<SchedulerAction> actions)
		{
			// The cache is replaced with the caller's list before the entries are written. Each
			// entry is stored as action, time and enabled keys under "scheduler.<i>", and keys
			// beyond the new count are left in place but not read.
			this.schedulerActions = actions;

			Set("scheduler.num_actions", actions.Count);
			for (int i = 0; i < actions.Count; ++i)
			{
				SchedulerAction action = actions[i];
				Set("scheduler." + i + ".action", action.Action);
				Set("scheduler." + i + ".time", action.Time);
				SetBool("scheduler." + i + ".enabled", action.Enabled);
			}
		}

		public List<SchedulerAction> GetSchedulerActions()
		{
			// Loaded from the store only once; afterwards only SetSchedulerActions changes the
			// cache.
			if (schedulerActions == null)
			{
				List<SchedulerAction> actions = new List<SchedulerAction>();

				int cnt = GetInt("scheduler.num_actions", 0);
				for (int i = 0; i < cnt; ++i)
				{
					SchedulerAction action = new SchedulerAction();
					action.Action = GetString("scheduler." + i + ".action");
					action.Time = GetInt("scheduler." + i + ".time", 0);
					action.Enabled = GetBool("scheduler." + i + ".enabled", false);

					actions.Add(action);
				}

				schedulerActions = actions;
			}

			// A new list is returned, so adding or removing items does not change the cache.
			return new List<SchedulerAction>(schedulerActions);
		}


		public bool GetSchedulerEnabled()
		{
			// Defaults to enabled.
			return GetBool("scheduler.enabled", true);
		}


		public void SetSchedulerEnabled(bool enabled)
		{
			SetBool("scheduler.enabled", enabled);
		}


		public bool GetShowThumbnailSizeInfo()
		{
			return GetBool(ShowThumbnailSizeInfo, false);
		}


		public void SetShowThumbnailSizeInfo(bool value)
		{
			SetBool(ShowThumbnailSizeInfo, value);
		}
		

		/// <summary>
		/// Returns premium account status.
		/// </summary>
		/// <returns></returns>
		public bool IsUnlimitedAccount()
		{
			// Read from the store only; GetFlatrateEnabled relies on it to force flatrate off.
			return GetBool(UnlimitedAccount, false);
		}


		/// <summary>
		/// Sets premium account status.
		/// </summary>
		/// <param name="value"></param>
		public void SetUnlimitedAccount(bool value)
		{
			SetBool(UnlimitedAccount, value);
		}

		/// <summary>	
		/// If set, newsgroups will be removed from the subscribed list that also occur
		/// in the need-to-delete wizard category list.
		/// After this the user can still start an immediate update to subscribe a newsgroup
		/// from the delete list.
		/// It makes no sense after this started update to now have another try with the delete list.
		/// </summary>
		public bool GetDeletedNewsgroupCategories()
		{
			return GetBool(DeletedNewsgroupWizardCategories, false);
		}

		public void SetDeletedNewsgroupCategories(bool value)
		{
			SetBool(DeletedNewsgroupWizardCategories, value);
		}
		

		/// <summary>
		/// Append user name and md5 pwd to URL. Used for authentication to host.
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		public string AppendWebsiteAuthParameters(string url)
		{
			// Only a configured account gets parameters; otherwise the URL is returned unchanged.
			if (Instance.IsAccountConfigured == true)
			{
				// Uses "?" when the URL has no query yet and "&" otherwise, so "page" becomes
				// "page?user=...&pass=...". The password is lowercased before its MD5 hash is
				// taken.
				url += (url.Contains("?") == false ? "?" : "&")
					+ "user=" + AppConfig.Instance.GetLogin()
					+ "&pass=" + MD5Util.GetMD5String(PlatformSpecific.Instance.GetPassword().ToLower());
			}

			return url;
		}
	}
}
