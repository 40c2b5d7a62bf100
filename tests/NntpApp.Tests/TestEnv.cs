using System;
using System.IO;
using NntpApp.nntp;
using NntpApp.util;
using Xunit;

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
				ZalraDorPartner.InitPartner('u', string.Empty);
				PlatformSpecific.Instance = new PlatformSpecificLinux();
				AppConfig.Initialize(new NntpConfigAccessor());
				AppConfig.Instance.SetDownloadFolder(Directory.CreateDirectory(Path.Combine(dir, "downloads")).FullName);
				AccountManager.Instance = new AccountManager();
				ResourceData.Initialize();
				XResourceLoader.Initialize();
			}
		}

		public static string NewTempDir()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nntpapp-test-" + Guid.NewGuid().ToString("N"))).FullName;
		}
	}
}
