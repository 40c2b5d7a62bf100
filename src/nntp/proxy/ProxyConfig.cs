/*
 * Proxy settings read by SocketFactory and the proxy connectors; the port defaults to 1080.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.proxy
{
	public class ProxyConfig
	{
		public ProxyType ProxyType;
		public string ProxyServer = String.Empty;
		public int ProxyPort = 1080;
		public string ProxyLogin = String.Empty;
		public string ProxyPassword = String.Empty;
	}
}
