using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.autodl;
using NntpApp.nntp.server;
using NntpApp.task;
using NntpApp.util.httpd;
using NntpApp.web;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The download jobs as a user runs them in the browser, against the local INN and the RPC
	/// stand-in (account unpaid): each test uses sample files of its own.
	/// </summary>
	public class DownloadJobsTests
	{
		[Fact]
		public void CheckedFilesAreDownloadedIntoTheirNewsgroupFolders()
		{
			WebJobs.Init();
			string bin = WebJobs.FileID("alt.binaries.sample", "sample-data.bin");
			string png = WebJobs.FileID("alt.binaries.sample.pictures", "sample-picture.png");

			// as the toolbar posts the checked boxes; an ID that does not exist is passed over
			WebJobs.Page("/newsgroup/alt.binaries.sample?view=files", "cmd=article.download&ID=" + bin + "&ID=u1&ID=" + png);

			string binPath = Path.Combine(WebJobs.GroupFolder("alt.binaries.sample"), "sample-data.bin");
			string pngPath = Path.Combine(WebJobs.GroupFolder("alt.binaries.sample.pictures"), "sample-picture.png");
			Assert.True(WebJobs.WaitFor(() => File.Exists(binPath) && File.Exists(pngPath), 60));
			// three yEnc parts joined, CRCs checked
			Assert.Equal(600000, new FileInfo(binPath).Length);
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(pngPath).Take(4));
			Assert.True(WebJobs.WaitFor(() => WebNntpUtil.FindArticleByID(bin).DownloadFile == binPath, 10));
		}

		[Fact]
		public void AMissingPartGivesTheIncompleteName()
		{
			WebJobs.Init();
			ServerArticle article = (ServerArticle)WebNntpUtil.FindArticleByID(WebJobs.FileID("alt.binaries.sample", "sample-archive.part2.rar"));
			Assert.Equal(2, article.CountParts());
			// the same file as the server would list it with its part 2 expired
			ServerArticle expired = new ServerArticle { FileID = article.FileID, TotalParts = 2, Subject = article.Subject,
				Newsgroup = article.Newsgroup, Size = article.Size, Author = article.Author, Date = article.Date };
			List<ServerPart> parts = new List<ServerPart>();
			foreach (int i in new int[] { 1 })
				parts.Add(new ServerPart { PartNum = i, MessageID = article.GetPart(i).MessageID, Size = (int)article.GetPart(i).Size });
			expired.InitMessageIDs(parts);

			// forced, as the wizard test may have downloaded the set already
			new TaskDownload(null, null, null, new List<Article> { expired }, true).Run();

			string path = Path.Combine(WebJobs.GroupFolder("alt.binaries.sample"), "sample-archive.part2.(incomplete).rar");
			Assert.True(WebJobs.WaitFor(() => File.Exists(path), 60));
			Assert.False(File.Exists(Path.Combine(WebJobs.GroupFolder("alt.binaries.sample"), "sample-archive.part2.rar")));
		}

		[Fact]
		public void TransferListMovesCancelsAndResumesQueuedDownloads()
		{
			WebJobs.Init();
			List<Article> vols = WebNntpUtil.FindArticlesByID(new List<string> {
				WebJobs.FileID("alt.binaries.sample", "sample-archive.vol00+08.par2"),
				WebJobs.FileID("alt.binaries.sample", "sample-archive.vol08+10.par2") });
			WebJobs.Page("/cmd/pause_on?r=/transferlist");
			try
			{
				// forced, as the wizard test may have fetched these par2 files already
				new TaskDownload(null, null, null, vols, true).Run();
				string list = null;
				// the servlet hands the download on to a pool thread
				Assert.True(WebJobs.WaitFor(() => TaskIDs(list = WebJobs.Page("/transferlist")).Count == 2, 20));
				List<string> ids = TaskIDs(list);
				Assert.True(list.IndexOf("vol00+08") < list.IndexOf("vol08+10"));

				list = WebJobs.Page("/transferlist", "cmd=move_up&ID=" + ids[1]);
				Assert.True(list.IndexOf("vol08+10") < list.IndexOf("vol00+08"));
				list = WebJobs.Page("/transferlist", "cmd=cancel&ID=" + ids[1]);
			}
			finally
			{
				WebJobs.Page("/cmd/pause_off?r=/transferlist");
			}

			string folder = WebJobs.GroupFolder("alt.binaries.sample");
			Assert.True(WebJobs.WaitFor(() => File.Exists(Path.Combine(folder, "sample-archive.vol00+08.par2")), 60));
			Assert.True(WebJobs.WaitFor(() => TaskIDs(WebJobs.Page("/transferlist")).Count == 0, 10));
			Assert.False(File.Exists(Path.Combine(folder, "sample-archive.vol08+10.par2")));
		}

		static List<string> TaskIDs(string transferList)
		{
			List<string> ids = new List<string>();
			foreach (Match m in Regex.Matches(transferList, "name=\"ID\" id=\"(\\d+)\""))
				ids.Add(m.Groups[1].Value);
			return ids;
		}

		[Fact]
		public void PauseHoldsDownloadsAndFlatrateNeedsAnAccountThatHasIt()
		{
			WebJobs.Init();
			string mp3 = WebJobs.FileID("alt.binaries.sample.music", "sample-music.mp3");
			string path = Path.Combine(WebJobs.GroupFolder("alt.binaries.sample.music"), "sample-music.mp3");
			int status;
			string contentType;
			WebJobs.Request("/cmd/pause_on?r=/transferlist", null, out status, out contentType);
			Assert.Equal(301, status);
			try
			{
				WebJobs.Page("/newsgroup/alt.binaries.sample.music?view=files", "cmd=article.download&ID=" + mp3);
				Assert.True(WebJobs.WaitFor(() => WebJobs.Page("/transferlist").Contains("sample-music.mp3"), 20));
				Thread.Sleep(3000);
				Assert.False(File.Exists(path));
				Assert.Contains(">paused<", WebJobs.Page("/transferlist"));
			}
			finally
			{
				WebJobs.Page("/cmd/pause_off?r=/");
			}
			Assert.True(WebJobs.WaitFor(() => File.Exists(path), 60));

			// the stand-in's account has no flatrate: the toggle stays off
			WebJobs.Page("/cmd/flatrate_on?r=/");
			Assert.False(AppConfig.Instance.GetFlatrateActivated());
		}

		[Fact]
		public void ArticlesAreViewedByTheirType()
		{
			WebJobs.Init();
			string nfo = WebJobs.Page("/view/" + WebJobs.FileID("alt.binaries.sample", "sample-archive.nfo"));
			Assert.Contains("Sample&nbsp;release", nfo);
			string par = WebJobs.Page("/view/" + WebJobs.FileID("alt.binaries.sample", "sample-archive.par2"));
			Assert.Contains("sample-archive.part3.rar", par);

			int status;
			string contentType;
			byte[] jpg = WebJobs.Request("/view/" + WebJobs.FileID("alt.binaries.sample.pictures", "sample-photo.jpg"), null, out status, out contentType);
			Assert.Equal("image/jpeg", contentType);
			Assert.Equal(1050, jpg.Length);

			// a file of two parts not yet downloaded is streamed while it decodes
			byte[] rar = WebJobs.Request("/view/" + WebJobs.FileID("alt.binaries.sample", "sample-archive.part1.rar") + "?dl", null, out status, out contentType);
			Assert.Equal(200, status);
			Assert.Equal(300075, rar.Length);
			Assert.Equal("Rar!", Encoding.ASCII.GetString(rar, 0, 4));

			WebJobs.Request("/view/u1", null, out status, out contentType);
			Assert.Equal(404, status);
		}

		[Fact]
		public void FilesPageNamesTheDownloadFolderSettings()
		{
			WebJobs.Init();
			string page = WebJobs.Page("/files");
			Assert.Contains("<title>Files - ", page);
			Assert.Contains("href=\"/settings?page=download\"", page);
		}
	}

	/// <summary>
	/// The program as Main starts it for the download jobs: its services, signed in with the sample
	/// account (INN through the stand-in's server_list), and the web server's page and view
	/// servlets on a free loopback port. Requests come from 127.0.0.1, so WebSession lets them in.
	/// </summary>
	internal static class WebJobs
	{
		private static readonly object sync = new object();
		private static int port;

		public static void Init()
		{
			lock (sync)
			{
				if (port != 0) return;
				TestEnv.StandIn.ToString();
				StartServices();

				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int free = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				HttpServer server = new HttpServer();
				server.AddServlet("/view/", new ViewServlet());
				server.AddServlet("/", new ZalraDorServlet());
				server.Bind(IPAddress.Loopback, free);
				Thread thread = new Thread(server.Run);
				thread.IsBackground = true;
				thread.Start();
				port = free;
			}
		}

		/// <summary>
		/// Main's init functions (those other tests may have set up already are kept). Apart from Init: Mono runs the type initializers of these classes
		/// when it compiles the method, and they need the resources that TestEnv loads.
		/// </summary>
		private static void StartServices()
		{
			LinkFactory.Instance = new ZalraDor.nntp.LinkFactoryZalraDor();
			// unrar is run from PATH: the stubs/ wrapper over unrar-free, as the program is started
			string unrar = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/unrar"));
			Environment.SetEnvironmentVariable("PATH", unrar + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			AppConfig.Instance.SetLogin("sample", "sample-pass");
			// signed in as the login page does it, before the services' threads make their own calls
			using (RpcClient client = new RpcClient())
				Assert.Equal(RpcClient.TestResultEnum.Success, client.Test());
			TaskManager.Initialize();
			TaskDownloadScheduler.Initialize();
			if (NewsServerList.Instance == null)
				NewsServerList.Initialize();
			// (one RPC call after the other: a server_list call beside account_status's now and then
			// fails with "Login failed" and is retried only a minute later)
			Assert.True(WaitFor(() => NewsServerList.Instance.GetList(false, false, false).Count > 0, 30));
			if (ArticleStatusStore.Instance == null)
				ArticleStatusStore.Initialize(new ArticleStatusStore(Program.CfgPath, true));
			AutoDownloadManager.Create();
			AutoDownloadManager.Instance.Initialize();
			DownloadHistory.Instance.Init();
			AccountStatusUpdater.Instance.Start();
			if (ServerStatus.Instance == null)
				ServerStatus.Initialize();
		}

		/// <summary>
		/// The stand-in's account paid or unpaid again, and the program told to ask for its status
		/// (a paid account is unlimited: unpaid again, the config is set back as the status poll
		/// only checks again much later).
		/// </summary>
		public static void SetPaid(bool paid)
		{
			if (paid)
				TestEnv.StandIn.MarkPaid("sample");
			else
				TestEnv.StandIn.MarkUnpaid("sample");
			AccountStatusUpdater.Instance.UpdateStatusNow();
			WaitFor(() => paid ? AccountManager.Instance.MainAccount.IsAccountOK : AccountManager.Instance.MainAccount.DownloadLimitReached, 30);
			if (!paid)
				AppConfig.Instance.SetUnlimitedAccount(false);
		}

		/// <summary>
		/// GET (form null) or POST; gives the status code, the Content-Type and the body.
		/// </summary>
		public static byte[] Request(string path, string form, out int status, out string contentType)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
			req.AllowAutoRedirect = false;
			req.Timeout = 60000;
			if (form != null)
			{
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				byte[] data = Encoding.ASCII.GetBytes(form);
				using (Stream s = req.GetRequestStream())
					s.Write(data, 0, data.Length);
			}
			HttpWebResponse res;
			try
			{
				res = (HttpWebResponse)req.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				res = (HttpWebResponse)e.Response;
			}
			using (res)
			{
				status = (int)res.StatusCode;
				contentType = res.ContentType;
				MemoryStream body = new MemoryStream();
				res.GetResponseStream().CopyTo(body);
				return body.ToArray();
			}
		}

		public static string Page(string path, string form = null)
		{
			int status;
			string contentType;
			return Encoding.UTF8.GetString(Request(path, form, out status, out contentType));
		}

		/// <summary>
		/// The ID ("u...") of a file as the files view of its newsgroup links it.
		/// </summary>
		public static string FileID(string group, string fileName)
		{
			Match m = Regex.Match(Page("/newsgroup/" + group + "?view=files"),
				"href=\"/view/(u\\d+)\">[^<]*&quot;" + Regex.Escape(fileName) + "&quot;");
			if (!m.Success) throw new Exception(fileName + " is not listed in " + group);
			return m.Groups[1].Value;
		}

		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
				if (condition()) return true;
			return condition();
		}

		public static string GroupFolder(string group)
		{
			return Path.Combine(AppConfig.Instance.GetDownloadFolder(), group);
		}
	}
}
