using System;
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.nntp.proxy;
using NntpApp.nntp.server;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// NNTP and RPC through the proxies .ci/run starts (stubs/proxy: dante on 11080 for
	/// SOCKS4/5, tinyproxy on 11888 for HTTP CONNECT), NNTP over TLS to INN's nnrpd, the speed limit.
	/// </summary>
	public class NetworkPathTests
	{
		/// <summary>
		/// Apart from the tests: Mono runs the type initializers of a method's classes as it
		/// compiles it, and they need the resources TestEnv loads.
		/// </summary>
		public NetworkPathTests()
		{
			TestEnv.Init();
		}

		static void SetProxy(ProxyType type, int port)
		{
			// As the proxy settings page saves it.
			AppConfig.Instance.ProxyConfig.ProxyType = type;
			AppConfig.Instance.ProxyConfig.ProxyServer = "127.0.0.1";
			AppConfig.Instance.ProxyConfig.ProxyPort = port;
			AppConfig.Instance.SaveProxyConfig();
		}

		/// <summary>
		/// The news server of the stand-in's server_list, its addresses chosen by the SSL setting.
		/// </summary>
		static NewsServer GetServer()
		{
			RpcNntpConfig config;
			List<NewsServer> servers;
			using (RpcClient rpc = new RpcClient())
				servers = rpc.GetServerList(out config);
			NewsServerList list = new NewsServerList();
			list.SetServers(servers, config);
			return list.GetList(false, false, false)[0];
		}

		[Fact]
		public void NntpAndRpcGoThroughEachProxyAndNntpOverTls()
		{
			TestWeb.Start();
			try
			{
				foreach (bool ssl in new bool[] { false, true })
				{
					AppConfig.Instance.SetEnableSSL(ssl);
					foreach (KeyValuePair<ProxyType, int> proxy in new Dictionary<ProxyType, int> { { ProxyType.Socks4, 11080 }, { ProxyType.Socks5, 11080 }, { ProxyType.Http, 11888 } })
					{
						SetProxy(proxy.Key, proxy.Value);
						NewsServer server = GetServer();
						Assert.Equal(ssl ? 563 : 119, server.GetConfig().Port);
						// Connects, reads the greeting and signs in.
						using (NntpProtocol nntp = new NntpProtocol(server)) { }
					}
				}
				SetProxy(ProxyType.Socks5, TestWeb.FreePort());
				Assert.ThrowsAny<Exception>(() => GetServer());
			}
			finally
			{
				SetProxy(ProxyType.NoProxy, 1080);
				AppConfig.Instance.SetEnableSSL(false);
			}
		}

		[Fact]
		public void SelfSignedCertificateIsTakenOnlyWithTheFlagsThatAllowIt()
		{
			SocketFactory.Instance.Connect("127.0.0.1", 563, false, 10, true, "127.0.0.1", SSLFlagsEnum.IgnoreName | SSLFlagsEnum.IgnoreRoot).Close();
			Assert.ThrowsAny<Exception>(() => SocketFactory.Instance.Connect("127.0.0.1", 563, false, 10, true, "127.0.0.1", SSLFlagsEnum.None));
			Assert.ThrowsAny<Exception>(() => SocketFactory.Instance.Connect("127.0.0.1", 563, false, 10, true, "127.0.0.1", SSLFlagsEnum.IgnoreName));
		}

		[Fact]
		public void SpeedLimitMakesReadersWaitForTheBytesAboveTheRate()
		{
			try
			{
				// 800 kbit/s = 102400 bytes/s: a burst of one second's bytes waits about a second.
				AppConfig.Instance.SetSpeedLimitEnabled(true);
				AppConfig.Instance.SetSpeedLimitValue(800);
				AppConfig.Instance.SetSpeedLimitUnit(0);
				AppConfig.Instance.InitDownloadSpeed();
				int wait = SpeedLimitController.Instance.GetWaitTime(102400);
				Assert.InRange(wait, 800, 1000);

				// 50 kbyte/s: the same burst waits two seconds.
				AppConfig.Instance.SetSpeedLimitUnit(1);
				AppConfig.Instance.SetSpeedLimitValue(50);
				AppConfig.Instance.InitDownloadSpeed();
				Assert.InRange(SpeedLimitController.Instance.GetWaitTime(102400), 1800, 2000);

				AppConfig.Instance.SetSpeedLimitValue(0);
				AppConfig.Instance.InitDownloadSpeed();
				Assert.False(SpeedLimitController.Instance.IsEnabled());
				Assert.Equal(0, SpeedLimitController.Instance.GetWaitTime(102400));
			}
			finally
			{
				AppConfig.Instance.SetSpeedLimitEnabled(false);
				AppConfig.Instance.InitDownloadSpeed();
			}
		}
	}
}
