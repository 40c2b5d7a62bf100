using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace NntpApp.nntp
{
	/// <summary>
	/// Measures how long a TCP connect to a host takes.
	/// </summary>
	public static class TcpPing
	{
		const int TimeoutMs = 5000;

		/// <summary>
		/// Returns the connect time in ms, or -1 if the host could not be reached within the timeout.
		/// </summary>
		public static int Ping(string host, int port)
		{
			try
			{
				using (TcpClient client = new TcpClient())
				{
					Stopwatch watch = Stopwatch.StartNew();
					IAsyncResult result = client.BeginConnect(host, port, null, null);
					if (!result.AsyncWaitHandle.WaitOne(TimeoutMs))
						return -1;
					client.EndConnect(result);
					return (int)watch.ElapsedMilliseconds;
				}
			}
			catch (SocketException)
			{
				return -1;
			}
		}
	}
}
