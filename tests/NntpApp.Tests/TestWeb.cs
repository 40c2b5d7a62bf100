using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.server;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The program as Main starts it, once in this process: TestEnv's config, signed in with the
	/// sample account (TestEnv.StandIn, INN through its server_list), Main's init functions and the
	/// web server with all its servlets on a free loopback port. Requests come from 127.0.0.1, so
	/// WebSession lets them in.
	/// </summary>
	internal static class TestWeb
	{
		private static readonly object sync = new object();
		private static bool started;

		public static void Start()
		{
			lock (sync)
			{
				if (started) return;
				started = true;
				TestEnv.StandIn.ToString();
				StartProgram();
			}
		}

		// Apart from Start: Mono runs the type initializers of a method's classes as it compiles
		// it, and they need the resources TestEnv loads.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void StartProgram()
		{
			// unrar is run from PATH: the stubs/ wrapper over unrar-free, as the program is started
			string unrar = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/unrar"));
			Environment.SetEnvironmentVariable("PATH", unrar + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			// Signed in as the login page does it, before the services' threads make their own
			// calls: the first call fetches the RPC public key, which concurrent first calls
			// could otherwise see half set.
			AppConfig.Instance.SetLogin("sample", "sample-pass");
			using (RpcClient client = new RpcClient())
				Assert.Equal(RpcClient.TestResultEnum.Success, client.Test());
			AppConfig.Instance.SetWebserverPort(FreePort());
			// Main's init functions after those TestEnv.Init ran, without the API server (a
			// running program holds its port) and the empty folder sweeper.
			AppEvents.AddInitFunctions(
				() => LinkFactory.Instance = new ZalraDor.nntp.LinkFactoryZalraDor(),
				() => NntpApp.task.TaskManager.Initialize(),
				() => NntpApp.task.TaskDownloadScheduler.Initialize(),
				() => NewsServerList.Initialize(),
				() => ArticleStatusStore.Initialize(new ArticleStatusStore(Program.CfgPath, true)),
				() =>
				{
					NntpApp.nntp.autodl.AutoDownloadManager.Create();
					NntpApp.nntp.autodl.AutoDownloadManager.Instance.Initialize();
				},
				() => NntpApp.web.WebServer.Instance.Init(),
				() => DownloadHistory.Instance.Init(),
				() => AccountStatusUpdater.Instance.Start(),
				() => ServerStatus.Initialize());
			AppEvents.Init();
			Assert.True(WaitFor(() => NewsServerList.Instance.GetList(false, false, false).Count > 0, 30));
		}

		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// The web server's port (the settings page may move it), once it answers there.
		/// </summary>
		public static int Port
		{
			get
			{
				Start();
				return WaitForPort(AppConfig.Instance.GetWebserverPort());
			}
		}

		/// <summary>
		/// Waits until the web server answers on the port and returns it.
		/// </summary>
		public static int WaitForPort(int port)
		{
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (TcpClient client = new TcpClient())
					{
						client.Connect(IPAddress.Loopback, port);
						return port;
					}
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			return port;
		}

		/// <summary>
		/// A raw HTTP request; the raw response.
		/// </summary>
		public static string Request(int port, string request)
		{
			using (TcpClient client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, port);
				NetworkStream stream = client.GetStream();
				byte[] data = Encoding.UTF8.GetBytes(request);
				stream.Write(data, 0, data.Length);
				client.ReceiveTimeout = 30000;
				return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
			}
		}

		public static string Get(string path, string cookie = null)
		{
			return Get(Port, path, cookie);
		}

		public static string Get(int port, string path, string cookie = null)
		{
			return Request(port, "GET " + path + " HTTP/1.0\r\nHost: 127.0.0.1:" + port + "\r\n"
				+ (cookie == null ? string.Empty : "Cookie: " + cookie + "\r\n") + "\r\n");
		}

		public static string Post(string path, string form)
		{
			int port = Port;
			return Request(port, "POST " + path + " HTTP/1.0\r\nHost: 127.0.0.1:" + port + "\r\nContent-Type: application/x-www-form-urlencoded\r\n"
				+ "Content-Length: " + Encoding.UTF8.GetByteCount(form) + "\r\n\r\n" + form);
		}

		/// <summary>
		/// GET (form null) or POST, as a browser sends it; gives the status code, the Content-Type
		/// and the body.
		/// </summary>
		public static byte[] Request(string path, string form, out int status, out string contentType)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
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
	}
}
