/*
 * Starts the Linux build as a console process whose interface is the web GUI. Main sets up, in a
 * fixed order, the exception hook, paths, partner data, the file log, the platform object and the
 * configuration, then picks the language. It takes the mutex, queues the service initializers with
 * AppEvents, runs the web GUI and shuts down once that returns. Any exception thrown along the way
 * is logged and printed to the console, and Main then ends.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using NntpApp.util;
using NntpApp.web;


namespace NntpAppLinux
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			try
			{
				// Hooked first so that failures in every later setup step also reach the shared
				// handler.
				AppDomain.CurrentDomain.UnhandledException += NntpApp.Program.CurrentDomain_UnhandledException;

				NntpApp.Program.AppPath = AppDomain.CurrentDomain.BaseDirectory;

				// Runs before the next line, which builds CfgPath from the name returned by
				// Partner.Instance.
				NntpApp.nntp.ZalraDorPartner.InitPartner('u', string.Empty);

				NntpApp.Program.CfgPath = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NntpApp.nntp.server.Partner.Instance.GetAppNameLink())).FullName;
				// The log file sits inside CfgPath, so the folder is created first.
				if (!Directory.Exists(NntpApp.Program.CfgPath))
					Directory.CreateDirectory(NntpApp.Program.CfgPath);
				// From here on, AppLog output also goes to log.txt inside CfgPath.
				NntpApp.nntp.AppLog.Writers.Add(new NntpApp.nntp.AppLogWriterToFile(Path.Combine(NntpApp.Program.CfgPath, "log.txt")));
				// Must be set before the queued AccountManager constructor runs, because it reads
				// the username and password from PlatformSpecific.Instance.
				PlatformSpecific.Instance = new PlatformSpecificLinux();

				// Initialized before the language is read and before AccountManager reads
				// AppConfig.Instance.PublicKey.
				NntpApp.nntp.AppConfig.Initialize(new NntpApp.nntp.NntpConfigAccessor());
				NntpApp.nntp.LinkFactory.Instance = new ZalraDor.nntp.LinkFactoryZalraDor();


				string language = NntpApp.nntp.AppConfig.Instance.GetLanguage();
				// A missing or empty configured language falls back to en-US.
				if (StringUtil.IsEmpty(language))
					language = "en-US";

				NntpApp.nntp.Settings.InitLanguage(language);
				NntpApp.nntp.Settings.MaxConnections = NntpApp.nntp.AppConfig.Instance.GetNntpConnections();

				NntpApp.nntp.AppLog.Log("Language: " + NntpApp.nntp.Settings.Language);

				NntpApp.Program.SetLanguage();

				// When CreateMutex returns false, Main returns before any initializer is queued or
				// the web GUI starts, and the mutex is not released.
				if (!NntpApp.Program.CreateMutex())
					return;

				NntpApp.nntp.ZalraDorSettings.Initialize();
				// The lambdas only register work here; none of these singletons, including
				// AccountManager.Instance and AppCommands.Instance, exists until AppEvents runs
				// them.
				NntpApp.nntp.AppEvents.AddInitFunctions(
					new ThreadStart(() => NntpApp.nntp.AccountManager.Instance = new NntpApp.nntp.AccountManager()),
					new ThreadStart(() =>
					{
						NntpApp.util.ResourceData.Initialize();
						NntpApp.util.XResourceLoader.Initialize();
					}),
					new ThreadStart(() => NntpApp.nntp.AppEvents.AppError += OnAppError),
					new ThreadStart(() => NntpApp.nntp.AppCommands.Instance = new AppCommandsLinux()),
					new ThreadStart(() => NntpApp.task.TaskManager.Initialize()),
					new ThreadStart(() => NntpApp.task.TaskDownloadScheduler.Initialize()),
					new ThreadStart(() => NntpApp.nntp.NewsServerList.Initialize()),
					new ThreadStart(() => NntpApp.nntp.ArticleStatusStore.Initialize(new NntpApp.nntp.ArticleStatusStore(NntpApp.Program.CfgPath, true))),
					new ThreadStart(() =>
					{
						NntpApp.nntp.autodl.AutoDownloadManager.Create();
						NntpApp.nntp.autodl.AutoDownloadManager.Instance.Initialize();
					}),
					new ThreadStart(() => NntpApp.util.DeleteEmptyFoldersThread.Instance.Init()),
					new ThreadStart(() => NntpApp.web.WebServer.Instance.Init()),
					new ThreadStart(() => NntpApp.nntp.api.APIServer.Instance.Init()),
					new ThreadStart(() => NntpApp.nntp.DownloadHistory.Instance.Init()),
					new ThreadStart(() => NntpApp.nntp.AccountStatusUpdater.Instance.Start()),
          new ThreadStart(() => NntpApp.nntp.server.ServerStatus.Initialize()));

				NntpApp.nntp.AppEvents.Init();

				// The shutdown steps below are reached only after RunWebGUI returns.
				NntpApp.Program.RunWebGUI();

				NntpApp.nntp.AppEvents.Exit();
				NntpApp.Program.ReleaseMutex();

				// Runs last, after AppEvents.Exit and after the mutex is released.
				ThreadUtil.StopAllThreads();
			}
			catch (Exception e)
			{
				// Written to the log and the console; if the failure came before the file writer
				// was added, only the console copy reaches a file-less log.
				NntpApp.nntp.AppLog.Log(e);
				Console.WriteLine(e);
			}
		}

		/// <summary>
		/// Ignores notifyUser and only logs the exception, since this build has no dialogs to
		/// notify through.
		/// </summary>
		private static void OnAppError(Exception e, bool notifyUser)
		{
			NntpApp.nntp.AppLog.Log(e);
		}
	}
}
