namespace NntpApp.nntp.proxy
{
	/// <summary>
	/// Stored as an int in the config; 0 connects directly.
	/// </summary>
	public enum ProxyType
	{
		NoProxy = 0,
		Socks4,
		Socks5,
		Http
	}
}
