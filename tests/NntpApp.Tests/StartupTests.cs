/*
 * Starts the real program under Mono as its own process, with a fresh home folder so no existing
 * user config is read, and checks it from outside. The test first runs the server executable once
 * to write its mappings into the program's config folder. It then waits for the program's
 * webserver.dat to learn the web port and the control path segment. It checks the login page and
 * the JSON status endpoint, then calls the exit URL. Finally it checks the exit code, that
 * config.dat exists only after exit, and that the startup part of log.txt has no exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The program as a user starts it: Main under Mono with an empty home folder.
	/// </summary>
	public class StartupTests
	{
		/// <summary>
		/// WebClient throws WebException while nothing listens yet, which the status loop below
		/// relies on to retry.
		/// </summary>
		static string Get(string url)
		{
			using (WebClient client = new WebClient())
				return client.DownloadString(url);
		}

		[Fact]
		public void StartsServesWebAndApiAndSavesConfigOnExit()
		{
			// Reading the property starts the RPC server once in this test process; the string
			// itself is discarded.
			TestEnv.StandIn.ToString();
			string home = TestEnv.NewTempDir();
			string cfg = Path.Combine(home, ".config", "ZalraDor");
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo mappings = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ZalraDorServer.exe") + "\" --set host=" + TestEnv.StandInHost + " --write-mappings \"" + cfg + "\"");
			mappings.UseShellExecute = false;
			// Runs to completion first, so its files are in cfg before the program reads that
			// folder.
			using (Process p = Process.Start(mappings)) p.WaitForExit();

			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "NntpAppLinux.exe") + "\"");
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["HOME"] = home;
			// Both variables point into the empty temp home, so the program's config folder
			// resolves to cfg.
			psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
			using (Process program = Process.Start(psi))
			{
				try
				{
					string info = Path.Combine(cfg, "webserver.dat");
					// Up to 300 × 100 ms, about 30 s, for the web server to write its port file.
					for (int i = 0; i < 300 && !File.Exists(info); i++) Thread.Sleep(100);
					string[] portAndMagic = File.ReadAllText(info).Split('\t');
					string web = "http://127.0.0.1:" + portAndMagic[0];

					Assert.Contains("name=\"password\"", Get(web + "/login"));
					string status = null;
					// Up to 50 tries with 200 ms pauses; status stays null if the endpoint never
					// answers, and the next assert then fails.
					for (int i = 0; i < 50 && status == null; i++)
					{
						try { status = Get("http://127.0.0.1:42444/api/json/status"); }
						catch (WebException) { Thread.Sleep(200); }
					}
					Assert.Contains("\"Pause\" : false", status);
					Assert.False(File.Exists(Path.Combine(cfg, "config.dat")));

					// The second tab-separated field is the control segment; Trim drops any
					// trailing line break.
					Get(web + "/ctl/" + portAndMagic[1].Trim() + "/exit");
					Assert.True(program.WaitForExit(30000));
					Assert.Equal(0, program.ExitCode);
					Assert.True(File.Exists(Path.Combine(cfg, "config.dat")));
					// No init function logs an error (a port taken by another program only moves the web server on).
					string startLog = File.ReadAllText(Path.Combine(cfg, "log.txt")).Split(new string[] { "Exit" }, StringSplitOptions.None)[0];
					Assert.DoesNotContain("Exception", startLog.Replace("SocketException (0x80004005): Address already in use", ""));
				}
				finally
				{
					// Kills the process if an assert failed before exit, so it does not keep its
					// ports.
					if (!program.HasExited) program.Kill();
				}
			}
		}
	}
}
