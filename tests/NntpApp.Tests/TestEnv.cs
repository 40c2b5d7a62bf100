using System;
using System.IO;
using NntpApp.nntp;
using NntpApp.util;
using Xunit;
using ZalraDorStub;

// The program's singletons (AppConfig, ResourceData, ...) are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NntpApp.Tests
{
	/// <summary>
	/// Sets up the singletons the program's Main sets up, once per test run, in a fresh config folder
	/// with an empty download folder.
	/// </summary>
	internal static class TestEnv
	{
		private static readonly object sync = new object();
		private static bool done;

		public static void Init()
		{
			lock (sync)
			{
				if (done) return;
				done = true;
				string dir = NewTempDir();
				Program.CfgPath = dir;
				AppLog.Writers.Add(new AppLogWriterToFile(Path.Combine(dir, "log.txt")));
				ZalraDorPartner.InitPartner('u', string.Empty);
				PlatformSpecific.Instance = new PlatformSpecificLinux();
				AppConfig.Initialize(new NntpConfigAccessor());
				AppConfig.Instance.SetDownloadFolder(Directory.CreateDirectory(Path.Combine(dir, "downloads")).FullName);
				AccountManager.Instance = new AccountManager();
				ResourceData.Initialize();
				XResourceLoader.Initialize();
			}
		}

		/// <summary>
		/// The RPC stand-in, started once in this process on a loopback address of its own (so that
		/// a stand-in started by hand on 127.0.0.1 does not collide), and the program's server
		/// mappings pointed at it, as servermappings.txt does for the running program. It indexes
		/// the local INN that .ci/run sets up.
		/// </summary>
		public static ZalraDorServer StandIn
		{
			get
			{
				lock (sync)
				{
					if (standIn == null)
					{
						Init();
						ServerSettings settings = ServerSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalrador.conf"));
						settings.Set("host = " + StandInHost);
						standIn = new ZalraDorServer(settings);
						standIn.Start();
						ZalraDorSettings.Initialize();
						foreach (string key in new string[] { "searchserver", "editserver", "chatserver", "pixserver", "uploadserver", "updateserver" })
							UrlMapping.Instance.OverrideServerAddress(key, StandInHost);
					}
					return standIn;
				}
			}
		}
		private static ZalraDorServer standIn;
		public const string StandInHost = "127.0.0.5";

		public static string NewTempDir()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nntpapp-test-" + Guid.NewGuid().ToString("N"))).FullName;
		}
	}
}
