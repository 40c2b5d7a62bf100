using System;
using System.Collections.Generic;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.proxy;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// /settings?page=... saved through the program's web server.
	/// </summary>
	public class SettingsTests
	{
		static int NewsServerPort(int expected)
		{
			int port = 0;
			for (int i = 0; i < 100 && port != expected; i++)
			{
				Thread.Sleep(100);
				List<NewsServer> servers = NewsServerList.Instance.GetList(false, false, false);
				if (servers.Count > 0) port = servers[0].GetConfig().Port;
			}
			return port;
		}

		[Fact]
		public void SavedSettingsReachTheConfigAndWhatActsOnThem()
		{
			// The download folder (with its newsgroup subfolders) and the settings the other tests run
			// with come back at the end, as the page saves them.
			TestWeb.Start();
			string folderBefore = AppConfig.Instance.GetDownloadFolder();
			string newsgroupBefore = AppConfig.Instance.GetDownloadFolderNewsgroup() ? "&checkBoxDownloadNewsgroup=on" : string.Empty;
			try
			{
				string folder = TestEnv.NewTempDir();
				string reply = TestWeb.Post("/settings?page=download", "save=Save&folder=" + Uri.EscapeDataString(folder)
					+ "&checkBoxEnableSSL=on&checkBoxLimitSpeed=on&speedLimitValue=300&speedLimitUnit=1&connections=3");
				Assert.Contains("class=\"info\"", reply);
				Assert.Equal(folder, AppConfig.Instance.GetDownloadFolder());
				Assert.Equal(3, Settings.MaxConnections);
				Assert.True(SpeedLimitController.Instance.IsEnabled());

				// The news server list is fetched again, with the TLS address of the server.
				Assert.Equal(563, NewsServerPort(563));

				TestWeb.Post("/settings?page=download", "save=Save&folder=" + Uri.EscapeDataString(folder) + "&speedLimitValue=300&speedLimitUnit=1&connections=5");
				Assert.Equal(119, NewsServerPort(119));
				Assert.False(SpeedLimitController.Instance.IsEnabled());
				Assert.Equal(5, AppConfig.Instance.GetNntpConnections());

				reply = TestWeb.Post("/settings?page=proxyserver", "save=Save&proxytype=http&server=127.0.0.1&port=3128&username=user&password=secret");
				Assert.Contains("class=\"info\"", reply);
				// the page shows the stored password as stars, and saving the stars keeps it
				Assert.DoesNotContain("secret", reply);
				TestWeb.Post("/settings?page=proxyserver", "save=Save&proxytype=http&server=127.0.0.1&port=3128&username=user&password=******");
				Assert.Equal("secret", AppConfig.Instance.ProxyConfig.ProxyPassword);
				Assert.Equal(ProxyType.Http, SocketFactory.Instance.ProxyConfig.ProxyType);
				Assert.Equal(3128, SocketFactory.Instance.ProxyConfig.ProxyPort);
				TestWeb.Post("/settings?page=proxyserver", "save=Save&proxytype=proxy_none&server=&port=1080");
				Assert.Equal(ProxyType.NoProxy, SocketFactory.Instance.ProxyConfig.ProxyType);

				// Unchecked boxes are saved as off.
				reply = TestWeb.Post("/settings?page=misc", "save=Save&thumbsPerPage=24&checkBoxRecycleBin=on&checkBoxDLWizardUnrar=on&checkBoxFlatrateOptional=on");
				Assert.Equal(24, AppConfig.Instance.GetThumbnailsPerPageWeb());
				Assert.False(AppConfig.Instance.GetFilterErotic());
				Assert.True(AppConfig.Instance.GetFlatrateOptional());

				// The nickname goes to the chat server over RPC (chat_setnickname) on a thread of its own.
				reply = TestWeb.Post("/settings?page=chat", "save=Save&nickname=Settler");
				Assert.Contains("class=\"info\"", reply);
				Assert.Equal("Settler", AppConfig.Instance.GetString("Chat.Nickname"));
				for (int i = 0; i < 100 && !TestEnv.StandIn.Nicknames.ContainsKey("settler"); i++) Thread.Sleep(100);
				Assert.Equal("sample", TestEnv.StandIn.Nicknames["settler"]);

				// The web server restarts on the new port.
				int oldPort = TestWeb.Port;
				int newPort = TestWeb.FreePort();
				reply = TestWeb.Post("/settings?page=web", "save=Save&enableServer=on&port=" + newPort + "&theme=1");
				Assert.Contains("Location: /settings?page=web&saved", reply);
				Assert.Contains("The settings have been saved.", TestWeb.Get(TestWeb.WaitForPort(newPort), "/settings?page=web&saved"));
				Assert.Equal(newPort, AppConfig.Instance.GetWebserverPort());
			}
			finally
			{
				TestWeb.Post("/settings?page=download", "save=Save&folder=" + Uri.EscapeDataString(folderBefore) + newsgroupBefore + "&speedLimitValue=0&connections=5");
				TestWeb.Post("/settings?page=proxyserver", "save=Save&proxytype=proxy_none&server=&port=1080");
			}
		}

		[Fact]
		public void RejectedValuesShowTheErrorBlock()
		{
			string reply = TestWeb.Post("/settings?page=proxyserver", "save=Save&proxytype=proxy5&server=&port=1080");
			Assert.Contains("<p class=\"error\">", reply);
			Assert.DoesNotContain("class=\"info\"", reply);
			TestWeb.Post("/settings?page=proxyserver", "save=Save&proxytype=proxy_none&server=&port=1080");

			string before = NntpApp.nntp.chat.ChatUtil.GetNickname();
			reply = TestWeb.Post("/settings?page=chat", "save=Save&nickname=" + Uri.EscapeDataString("the admin"));
			Assert.Contains("<p class=\"error\">", reply);
			Assert.Equal(before, NntpApp.nntp.chat.ChatUtil.GetNickname());

			// An out-of-range port keeps the current one.
			int port = TestWeb.Port;
			TestWeb.Post("/settings?page=web", "save=Save&enableServer=on&port=70000&theme=1");
			Assert.Equal(port, AppConfig.Instance.GetWebserverPort());
		}
	}
}
