/*
 * Connection wrapper NntpProtocol uses: one stream for I/O, timeouts in milliseconds, and Close.
 */
using System.IO;
using System.Net.Sockets;
using NntpApp.util;

namespace NntpApp.nntp.proxy
{
	public abstract class Socket
	{
		public abstract void Close();
		public abstract Stream GetStream();
		public abstract void SetSendTimeout(int timeout);
		public abstract void SetReceiveTimeout(int timeout);
	}
}
