/*
 * Acts as a static hub for application-wide notifications and lifecycle control. Each Fire method
 * raises its event only when a handler is attached, and some also keep state: the current group,
 * download-folder availability, and per-message error throttling. Downloads are paused through a
 * monitor on syncPause, which worker threads block on and which unpausing pulses. Init runs the
 * registered init functions under syncInit. Exit runs the caller's shutdown steps and then a fixed
 * list, at most once, with each step isolated so one failure does not stop the rest.
 */
using NntpApp.nntp;
using NntpApp.nntp.autodl;
using NntpApp.nntp.server;
using NntpApp.task;
using NntpApp.util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NntpApp.nntp
{
	public static class AppEvents
	{
		/// <summary>
		/// Volatile so that threads polling it without a lock see the value Exit sets before its
		/// shutdown steps start.
		/// </summary>
		public static volatile bool ClosingApp = false;
		public static bool MainWindowHasShown = false;

		public static event GroupSelectedHandler GroupSelected;
		public static event GroupUnselectedHandler GroupUnselected;
		public static event FileDownloadedHandler FileDownloaded;
		public static event ThreadSelectedHandler ThreadSelected;
		public static event ThreadSelectedInfoHandler ThreadSelectedInfo;
		public static event ThreadUpdatedHandler ThreadUpdated;
		public static event QueueUpdatedHandler QueueUpdated;
		public static event StatusChangedHandler StatusChanged;
		public static event ServerListChangedHandler ServerListChanged;
		public static event SubscribedChangedHandler SubscribedChanged;
		public static event FailedDownloadHandler FailedDownload;
		public static event HeaderDownloadChangedHandler HeaderDownloadChanged;
		public static event ConfigChangedHandler ConfigChanged;
		public static event FileDeletedHandler FileDeleted;
		public static event ClientUpdatedHandler ClientUpdated;
		public static event GroupCategoriesChangedHandler GroupCategoriesChanged;
		public static event DownloadFolderChangedHandler DownloadFolderChanged;
		public static event AccountChangedHandler AccountChanged;
		public static event PauseChangedHandler PauseChanged;
		public static event FlatrateChangedHandler FlatrateChanged;
		public static event PartnerInfoChangedHandler PartnerInfoChanged;
		public static event WebserverSettingsChangedHandler WebserverSettingsChanged;
		public static event AccountStatusChangedHandler AccountStatusChanged;
		public static event AppStatusChangedHandler AppStatusChanged;
		public static event StatisticsUpdatedHandler StatisticsUpdated;
		public static event AppErrorHandler AppError;
		public static event RpcServerConnectFailedHandler RpcServerConnectFailed;

		public static void FireStatisticsUpdated()
		{
			// Besides needing a handler, this event is also switched off entirely by
			// Settings.StatisticsUpdatedEventEnabled.
			if (StatisticsUpdated != null && Settings.StatisticsUpdatedEventEnabled)
				StatisticsUpdated();
		}

		/// <summary>
		/// Maps an exception message to the last time FireAppError passed it on, so repeats can be
		/// throttled.
		/// </summary>
		public static Map<string, DateTime> EventsFired = new Map<string, DateTime>();

		/// <summary>
		/// Despite its name, this flag gates FireQueueUpdated, not FireThreadUpdated.
		/// </summary>
		public static bool EnableThreadUpdated = true;

		public static Newsgroup CurrentGroup = null;

		static object syncInit = new object();
		
		public static List<Type> SingletonsInitialized = new List<Type>();

		/// <summary>
		/// Keyed on the runtime type, so a second instance of the same class throws, while a
		/// subclass counts as a different type. Returns its argument so it can be used inline in an
		/// assignment.
		/// </summary>
		public static T InitSingleton<T>(T singleton)
		{
			Type type = singleton.GetType();
			AppLog.Log("Init singleton " + type.FullName);
			if (SingletonsInitialized.Contains(type))
				throw new Exception("duplicate initialization of singleton: " + type.FullName);
			SingletonsInitialized.Add(type);
			return singleton;
		}

		public static void FireGroupSelected(Newsgroup group)
		{
			if (GroupSelected != null) GroupSelected(group);
			// CurrentGroup changes only after the handlers return, so handlers still see the
			// previously selected group.
			CurrentGroup = group;
		}

		public static void FireGroupUnselected()
		{
			if (GroupUnselected != null) GroupUnselected();
			// Cleared after the handlers run, so they can still read the group being unselected.
			CurrentGroup = null;
		}

		public static void FireFileDownloaded(String path)
		{
			if (FileDownloaded != null) FileDownloaded(path);
		}

		public static void FireThreadUpdated(String threadID)
		{
			if (ThreadUpdated != null) ThreadUpdated(threadID);
		}

		public static void FireQueueUpdated()
		{
			if (QueueUpdated != null && EnableThreadUpdated) QueueUpdated();
		}

		public static void FireThreadSelected(String groupName, Filegroup thread)
		{
			if (ThreadSelected != null) ThreadSelected(groupName, thread);
		}

		public static void FireThreadSelectedInfo(String groupName, Filegroup thread, ThreadAnalyser info)
		{
			if (ThreadSelectedInfo != null) ThreadSelectedInfo(groupName, thread, info);
		}

		public static void FireHeaderDownloadChanged()
		{
			if (HeaderDownloadChanged != null) HeaderDownloadChanged();
		}

		public static void FireStatusChanged()
		{
			if (StatusChanged != null) StatusChanged();
		}

		public static void FireServerListChanged()
		{
			if (ServerListChanged != null) ServerListChanged();
		}

		public static void FireSubscribedChanged()
		{
			if (SubscribedChanged != null) SubscribedChanged();
		}

		public static void FireFailedDownload(TaskDownload task)
		{
			if (FailedDownload != null) FailedDownload(task);
		}

		public static void FireConfigChanged()
		{
			if (ConfigChanged != null) ConfigChanged();
		}

		public static void FireFileDeleted(String path)
		{
			if (FileDeleted != null) FileDeleted(path);
		}

		public static void FireClientUpdated(String newsgroup)
		{
			if (ClientUpdated != null) ClientUpdated(newsgroup);
		}

		public static void FireGroupCategoriesChanged()
		{
			if (GroupCategoriesChanged != null) GroupCategoriesChanged();
		}

		/// <summary>
		/// Three states: 0 means nothing is known yet after start, 1 means available, and -1 means
		/// unavailable.
		/// </summary>
		static int downloadFolderAvailable = 0;

		public static void FireDownloadFolderChanged(DownloadFolderMessage message)
		{
			AppLog.Log("AppEvents.FireDownloadFolderChanged(" + message + ")");
			// Repeated Available or Unavailable messages are swallowed. For example, Available
			// then Available raises the event once. Available, Unavailable, Available raises it
			// three times. Any other message value passes through without touching the state.
			if (message == DownloadFolderMessage.DownloadFolderBecameAvailable)
			{
				if (downloadFolderAvailable > 0)
					return;
				downloadFolderAvailable = 1;
			}
			if (message == DownloadFolderMessage.DownloadFolderBecameUnavailable)
			{
				if (downloadFolderAvailable < 0)
					return;
				downloadFolderAvailable = -1;
			}
			if (DownloadFolderChanged != null)
				DownloadFolderChanged(message);
		}

		public static void FireAccountChanged()
		{
			if (AccountChanged != null) AccountChanged();
		}

		public static void FireFlatrateChanged()
		{
			if (FlatrateChanged != null) FlatrateChanged();
		}

		public static void FirePartnerInfoChanged()
		{
			if (PartnerInfoChanged != null) PartnerInfoChanged();
		}

		public static void FireWebserverSettingsChanged()
		{
			if (WebserverSettingsChanged != null) WebserverSettingsChanged();
		}

		public static void FireAccountStatusChanged(AccountStatusEnum status, long bytesLeft, bool canRename)
		{
			if (AccountStatusChanged != null)
				AccountStatusChanged(status, bytesLeft, canRename);
		}

		public static void FireAppStatusChanged(object sender, string text)
		{
			if (AppStatusChanged != null)
				AppStatusChanged(sender, text);
		}

		public static void FireRpcServerConnectFailed(string server, int port)
		{
			if (RpcServerConnectFailed != null)
				RpcServerConnectFailed(server, port);
		}

		public static void FireAppError(Exception e, bool notifyUser, bool firedFromUser = false)
		{
			// When no handler is attached, nothing is recorded in EventsFired either.
			if (AppError != null)
			{
				if (!firedFromUser)
				{
					if (EventsFired.ContainsKey(e.Message))
					{
						// Throttled per message text, and only for calls not fired from the user.
						// For example, the same message at 0s is raised, at 30s is dropped, and at
						// 65s is raised again with its time reset. A user-fired error neither
						// checks nor updates the stored time.
						if (DateTime.Now - EventsFired.Get(e.Message) < new TimeSpan(0, 1, 0)) // single exception event max every minute
							return;
						else
							EventsFired[e.Message] = DateTime.Now;
					}
					else
						EventsFired.Add(e.Message, DateTime.Now);
				}
				AppError(e, notifyUser);
			}
		}

		public static void Error(Exception e)
		{
			FireAppError(e, false);
		}

		public static void ErrorWithNotification(Exception e, bool firedFromUser = false)
		{
			FireAppError(e, true, firedFromUser);
		}

		static bool pauseDownloads = false;
		static object syncPause = new object();

		public static void SetPauseDownloads(bool pause)
		{
			lock (syncPause)
			{
				// Setting the current value again does nothing and raises no event.
				if (pause == pauseDownloads)
					return;
				pauseDownloads = pause;
				// Only unpausing needs a pulse, because it wakes threads waiting in
				// BlockWhenDownloadsPaused.
				if (pause == false)
					Monitor.PulseAll(syncPause);
			}
			// Raised after the lock is released, so handlers don't run while syncPause is held.
			if (PauseChanged != null)
				PauseChanged(pause);
		}

		public static bool TogglePauseDownloads() // returns new value
		{
			bool pause = !IsPaused;
			SetPauseDownloads(pause);
			return pause;
		}

		public static bool IsPaused
		{
			get
			{
				lock (syncPause)
				{
					return pauseDownloads;
				}
			}
		}

		public static void BlockWhenDownloadsPaused()
		{
			lock (syncPause)
			{
				// Wait releases syncPause while sleeping. The 1000 ms timeout rechecks the flag at
				// least once a second, even if no pulse arrives.
				while (pauseDownloads)
					Monitor.Wait(syncPause, 1000);
			}
		}

		public static void CleanupCacheFolder()
		{
			try
			{
				// The cache folder lives under Program.CfgPath. A missing folder is just created,
				// and an existing one is pruned. Any exception is only logged.
				var cacheDir = new DirectoryInfo(Path.Combine(Program.CfgPath, "cache"));
				if (!cacheDir.Exists)
					cacheDir.Create();
				else
					_CleanupCacheFolder(cacheDir, true);
			}
			catch (Exception e)
			{
				AppLog.Log("Cleanup cache folder", e);
			}
		}

		static void _CleanupCacheFolder(DirectoryInfo dir, bool isRoot)
		{
			// Deletes files last written 30 or more days ago, so a 45-day-old file goes and a
			// 29-day-old one stays. A file that fails to delete is skipped silently.
			foreach (var file in dir.GetFiles())
				if ((DateTime.Now - file.LastWriteTime).TotalDays >= 30)
				{
					try
					{
						file.Delete();
					}
					catch { }
				}
			foreach (var d in dir.GetDirectories())
				_CleanupCacheFolder(d, false);
			// Subfolders are pruned first, so a folder emptied by that pruning is removed on the
			// same pass. The root cache folder itself is never deleted.
			if (!isRoot && dir.GetFiles().Length == 0 && dir.GetDirectories().Length == 0)
				dir.Delete();
		}

		/// <summary>
		/// Functions only accumulate here. Init runs them in the order they were added, so they
		/// must be registered before Init is called.
		/// </summary>
		public static void AddInitFunctions(params ThreadStart[] functions)
		{
			initFunctions.AddRange(functions);
		}

		static List<ThreadStart> initFunctions = new List<ThreadStart>();

		static bool isExit = false;

		/// <summary>
		/// Always returns true: Run logs each failing function and moves on. The lock on syncInit
		/// keeps Init and Exit from overlapping.
		/// </summary>
		public static bool Init()
		{
			try
			{
				lock (syncInit)
				{
					Run(initFunctions);
				}
			}
			catch (Exception e)
			{
				AppLog.Log("Init", e);
			}
			return true;
		}

		public static bool Exit(params ThreadStart[] exitFunctions)
		{
			AppLog.Log("AppEvents.Exit()");
			lock (syncInit)
			{
				try
				{
					// Only the first call performs shutdown. Any later call returns false without
					// running anything.
					if (isExit)
						return false;
					isExit = true;
					ClosingApp = true;

					var functions = new List<ThreadStart>();

					if (exitFunctions != null)
						functions.AddRange(exitFunctions);

					// Caller-supplied steps run first, then these in order. Schedulers and
					// auto-download stop before the subscribed list and config are saved, and the
					// connection pool and folder-cleanup thread are shut down last.
					functions.AddRange(
					  new ThreadStart[] {
						() => DelayedTask.ApplicationExit(),
						() => TaskDownloadScheduler.Instance.Exit(),
						() => AutoDownloadManager.Instance.Exit(),
						() => NewsgroupList.Subscribed.Save(),
						() => AppConfig.Instance.Save(),
						() => NntpConnectionPool.Instance.Exit(),
            () => DeleteEmptyFoldersThread.Instance.Exit()
					  }
					);

					Run(functions);
				}
				catch (Exception e)
				{
					AppLog.Log(e);
				} // ignore, app is closing
			}
			return true;
		}

		/// <summary>
		/// Null entries are skipped, and an exception from one function is logged so the next one
		/// still runs.
		/// </summary>
		static void Run(List<ThreadStart> functions)
		{
			foreach (var func in functions)
			{
				try
				{
					if (func != null)
						func();
				}
				catch (Exception e)
				{
					AppLog.Log(e);
				}
			}
		}
	}
}
