using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NntpApp.util
{
	public static class NetworkUtil
	{
		/// <summary>
		/// First IPv4 address of an active network interface other than loopback, null if there is
		/// none. Read from the interfaces, without a name lookup.
		/// </summary>
		public static string GetIPAddress()
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up)
					continue;
				foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
				{
					IPAddress address = info.Address;
					if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
						return address.ToString();
				}
			}
			return null;
		}
	}
}
