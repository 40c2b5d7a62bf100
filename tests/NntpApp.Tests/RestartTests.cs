/*
 * Runs the built program twice against one temporary home folder, driving its web interface with
 * raw HTTP/1.0 requests. The first run logs in, changes settings, adds a category, downloads one
 * article and queues another while paused. The second run checks that the settings, category,
 * article state and queue survived. Both runs find the web port and a control token in a file the
 * program writes to its config folder. Send keeps the session cookie in a static field across
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The program run twice on one config folder; what the first run changed comes back
	/// in the second.
	/// </summary>
	public class RestartTests
	{
		/// <summary>
		/// The session cookie header line, empty until a reply sets one, then added to every later
		/// request.
		/// </summary>
		static string cookie = string.Empty;

		static string Send(int port, string method, string path, string form)
		{
			// The cookie line, when present, ends in CRLF and so completes a header line on its
			// own.
			string request = method + " " + path + " HTTP/1.0\r\nHost: 127.0.0.1:" + port + "\r\n" + cookie;
			if (form != null)
				request += "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + form.Length + "\r\n\r\n" + form;
			else
				request += "\r\n";
			string reply = TestWeb.Request(port, request);
			// A reply that sets a new session cookie replaces the stored one, so the login's
			// cookie carries through the later requests.
			Match set = Regex.Match(reply, "Set-Cookie: (zalrador=[a-z]+)");
			if (set.Success) cookie = "Cookie: " + set.Groups[1].Value + "\r\n";
			return reply;
		}

		static Process Start(string bin, string home, out string[] portAndMagic)
		{
			// The file the program writes with its web port and control token. It is deleted first
			// so that waiting for it detects this run and not a stale file.
			string info = Path.Combine(home, ".config", "ZalraDor", "webserver.dat");
			File.Delete(info);
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "NntpAppLinux.exe") + "\"");
			psi.UseShellExecute = false;
			// HOME and XDG_CONFIG_HOME point both runs at the same temporary config folder.
			psi.EnvironmentVariables["HOME"] = home;
			psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
			Process program = Process.Start(psi);
			// Polls every 100 ms for up to 30 seconds. If the file never appears, ReadAllText
			// below throws.
			for (int i = 0; i < 300 && !File.Exists(info); i++) Thread.Sleep(100);
			Thread.Sleep(200);
			// Tab-separated: the port, then the token used in the /ctl exit path.
			portAndMagic = File.ReadAllText(info).Split('\t');
			return program;
		}

		static void Exit(Process program, string[] portAndMagic)
		{
			// The token is trimmed because it is the file's last field and may carry a trailing
			// line break.
			Send(int.Parse(portAndMagic[0]), "GET", "/ctl/" + portAndMagic[1].Trim() + "/exit", null);
			Assert.True(program.WaitForExit(30000));
		}

		[Fact]
		public void ConfigCategoriesArticleStatesAndQueuedDownloadsComeBackAfterARestart()
		{
			TestEnv.StandIn.ToString();
			string home = TestEnv.NewTempDir();
			string downloads = Directory.CreateDirectory(Path.Combine(home, "dl")).FullName;
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			// Before the first run, ZalraDorServer.exe writes its mappings for TestEnv.StandInHost
			// into the shared config folder.
			ProcessStartInfo mappings = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ZalraDorServer.exe") + "\" --set host=" + TestEnv.StandInHost + " --write-mappings \"" + Path.Combine(home, ".config", "ZalraDor") + "\"");
			mappings.UseShellExecute = false;
			using (Process p = Process.Start(mappings)) p.WaitForExit();

			string[] web;
			Process program = Start(bin, home, out web);
			try
			{
				int port = int.Parse(web[0]);
				Send(port, "POST", "/login", "username=sample&password=sample-pass&r=%2F");
				Send(port, "POST", "/settings?page=misc", "save=Save&thumbsPerPage=17");
				Send(port, "POST", "/settings?page=download", "save=Save&folder=" + Uri.EscapeDataString(downloads) + "&speedLimitValue=0&connections=5");
				string picture = Regex.Match(Send(port, "GET", "/newsgroup/alt.binaries.sample.pictures?view=files", null), "value=\"(u\\d+)\"").Groups[1].Value;
				Send(port, "GET", "/transferlist?cmd=article.download&ID=" + picture, null);
				for (int i = 0; i < 300 && Directory.GetFiles(downloads, "*", SearchOption.AllDirectories).Length == 0; i++) Thread.Sleep(100);
				Assert.NotEmpty(Directory.GetFiles(downloads, "*", SearchOption.AllDirectories));
				// The files of the first download are removed, so any file found later comes from
				// the queued article.
				foreach (string file in Directory.GetFiles(downloads, "*", SearchOption.AllDirectories)) File.Delete(file);
				Send(port, "GET", "/cmd/pause_on", null);
				Send(port, "GET", "/newsgroup_manager?cmd=new_category", null);
				string files = Send(port, "GET", "/newsgroup/alt.binaries.sample.music?view=files", null);
				string id = Regex.Match(files, "value=\"(u\\d+)\"").Groups[1].Value;
				Send(port, "GET", "/transferlist?cmd=article.download&ID=" + id, null);
				// The queued article is added after pause_on and is reported as paused.
				Assert.Contains("paused", Send(port, "GET", "/transferlist", null));
				Exit(program, web);
				// Nothing arrives while paused, including during the exit.
				Assert.Empty(Directory.GetFiles(downloads, "*", SearchOption.AllDirectories));

				program = Start(bin, home, out web);
				port = int.Parse(web[0]);
				// The thumbsPerPage value of 17 saved in the first run is shown again.
				Assert.Contains("value=\"17\"", Send(port, "GET", "/settings?page=misc", null));
				Assert.Contains(">New category<", Send(port, "GET", "/newsgroup_manager", null));
				// The article state: the picture of the first run is shown as downloaded.
				Assert.Matches("value=\"" + picture + "\".{0,200}/downloaded\\.png", Send(port, "GET", "/newsgroup/alt.binaries.sample.pictures?view=files", null));
				// The download queue is back; not paused any more (pausing lasts one run), it completes.
				for (int i = 0; i < 300 && Directory.GetFiles(downloads, "*", SearchOption.AllDirectories).Length == 0; i++) Thread.Sleep(100);
				// The second run resumes the queue without another request: up to 30 seconds for a
				// file to appear.
				Assert.NotEmpty(Directory.GetFiles(downloads, "*", SearchOption.AllDirectories));
				Exit(program, web);
			}
			finally
			{
				// program is the latest process started, so a failed assertion cannot leave either
				// run alive.
				if (!program.HasExited) program.Kill();
			}
		}
	}
}
