/*
 * Socks 4 implementation
 */

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using NntpApp.util;

namespace NntpApp.nntp.proxy
{
	/// <summary>
	/// Creates a TCP connection to a remote host using Socks4 protocol
	/// </summary>
	public class Socks4
	{
		private static XResource resources = new XResource("Socks4");

		public static TcpClient Connect(ProxyConfig cfg,
			string remoteServer,
			int remotePort,
			int connectTimeout
			)
		{
			// The name is resolved locally and the first IPv4 address preferred, because the
			// request carries exactly four address bytes.
			IPAddress[] addresses = Dns.GetHostEntry(remoteServer).AddressList;
			IPAddress remoteAddress = addresses[0];
			foreach (IPAddress a in addresses)
			{
				if (a.AddressFamily == AddressFamily.InterNetwork)
				{
					remoteAddress = a;
					break;
				}
			}

			TcpClient client = null;
			NetworkStream stream = null;
			try
			{
				client = SocketFactory.NewTcpClient(cfg.ProxyServer, cfg.ProxyPort, connectTimeout);
				stream = client.GetStream();

				// Request layout: version 4, command 1 (connect), port big-endian (119 becomes
				// 0x00 0x77), four address bytes, the login as user id, and a terminating zero,
				// hence 9 plus the login length.
				byte[] buf = new byte[9 + cfg.ProxyLogin.Length];
				buf[0] = 0x04;
				buf[1] = 0x01;
				buf[2] = (byte)(remotePort >> 8);
				buf[3] = (byte)(remotePort);

				byte[] addr = remoteAddress.GetAddressBytes();
				buf[4] = addr[0];
				buf[5] = addr[1];
				buf[6] = addr[2];
				buf[7] = addr[3];

				int idx = 8;
				foreach (char c in cfg.ProxyLogin) {
					buf[idx++] = (byte)c;
				}
				buf[idx++] = 0;

				stream.Write(buf, 0, buf.Length);
				stream.Flush();

				//wait for reply from server
				buf = new byte[8];
				stream.Read(buf, 0, buf.Length);

				// The second reply byte is the status; 0x5A means granted, anything else fails the
				// connection.
				int status = buf[1] & 0xFF;
				if (status != 0x5A)
					throw new IOException(resources.GetString("err_rejected"));

				return client;
			}
			catch
			{
				// On any failure both stream and client are closed before rethrowing.
				if (stream != null)
				{
					try
					{
						stream.Close();
					}
					catch {}
				}
				if (client != null)
				{
					try
					{
						client.Close();
					}
					catch {}
				}
				throw;
			}
		}
	}
}
