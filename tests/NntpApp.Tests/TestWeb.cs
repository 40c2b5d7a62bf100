using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using NntpApp.nntp;
using NntpApp.web;

namespace NntpApp.Tests
{
	/// <summary>
	/// The program's web server (WebServer with all its servlets) started once in this process on a
	/// free loopback port, signed in as a local user of the sample account; raw HTTP requests to it.
	/// </summary>
	internal static class TestWeb
	{
		private static readonly object sync = new object();
		private static bool started;

		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public static int Port
		{
			get
			{
				lock (sync)
				{
					if (!started)
					{
						started = true;
						TestEnv.StandIn.ToString();
						AppConfig.Instance.SetLogin("sample", "sample-pass");
						// One call first: it fetches the RPC public key, which concurrent first calls
						// could otherwise see half set.
						using (new NntpApp.nntp.server.RpcClient()) { }
						if (NewsServerList.Instance == null) NewsServerList.Initialize();
						LinkFactory.Instance = new ZalraDor.nntp.LinkFactoryZalraDor();
						if (NntpApp.nntp.server.ServerStatus.Instance == null) NntpApp.nntp.server.ServerStatus.Initialize();
						AppConfig.Instance.SetWebserverPort(FreePort());
						StartWebServer();
					}
				}
				return WaitForPort(AppConfig.Instance.GetWebserverPort());
			}
		}

		// Apart, so that the WebServer singleton (which starts on the configured port as it is
		// created) is not set up before the port is chosen.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void StartWebServer()
		{
			WebServer.Instance.Init();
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

		public static string Get(string path)
		{
			return Get(Port, path);
		}

		public static string Get(int port, string path)
		{
			return Request(port, "GET " + path + " HTTP/1.0\r\nHost: 127.0.0.1:" + port + "\r\n\r\n");
		}

		public static string Post(string path, string form)
		{
			int port = Port;
			return Request(port, "POST " + path + " HTTP/1.0\r\nHost: 127.0.0.1:" + port + "\r\nContent-Type: application/x-www-form-urlencoded\r\n"
				+ "Content-Length: " + Encoding.UTF8.GetByteCount(form) + "\r\n\r\n" + form);
		}
	}
}
