/*
 * Opens the TCP connection for NntpProtocol, directly or through the SOCKS4, SOCKS5 or HTTP proxy
 * chosen in ProxyConfig, then layers the stream: optional TLS, a 32 KB read/write buffer, and an
 * optional speed limiter. Certificate acceptance is decided by SSLCertificateCallback from the
 * policy errors and per-server SSLFlags. Each failing step closes what was already opened and
 * rethrows.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp.proxy
{
	public sealed class SocketFactory
	{
		public ProxyConfig ProxyConfig = new ProxyConfig();

		private SocketFactory()
		{
		}

		/// <summary>
		/// Single shared instance; its ProxyConfig applies to every connection made afterwards.
		/// </summary>
		public static	readonly SocketFactory		Instance = new SocketFactory();

		// throws an IOException with the detailed connection detail error message
		public Socket Connect(string server, int port, bool speedLimit, int connectTimeout, bool ssl, string sslName, SSLFlagsEnum sslFlags)
		{
			try {
				// Test switch that simulates having no network.
				if (ClientTest.Instance.TestNoNet)
					throw new IOException("Test: No network");

				if (ProxyConfig.ProxyType == ProxyType.NoProxy)
					return NewSocket(server, NewTcpClient(server, port, connectTimeout), speedLimit, ssl, sslName, sslFlags);
				else if (ProxyConfig.ProxyType == ProxyType.Socks4)
					return NewSocket(server, Socks4.Connect(ProxyConfig, server, port, connectTimeout), speedLimit, ssl, sslName, sslFlags);
				else if (ProxyConfig.ProxyType == ProxyType.Socks5)
					return NewSocket(server, Socks5.Connect(ProxyConfig, server, port, connectTimeout), speedLimit, ssl, sslName, sslFlags);
				else if (ProxyConfig.ProxyType == ProxyType.Http)
					return NewSocket(server, SocksHttpConnect.Connect(ProxyConfig, server, port, connectTimeout), speedLimit, ssl, sslName, sslFlags);
				throw new IOException("Unknown proxy type");
			}
			catch(Exception x) {
				AppLog.Log(server + ":" + port, x);
				throw;
			}
		}

		/// <summary>
		/// TLS wraps the raw stream and the buffer wraps TLS, so buffering and speed limiting act
		/// on plaintext.
		/// </summary>
		private Socket NewSocket(string server, TcpClient client, bool speedLimit, bool ssl, string sslName, SSLFlagsEnum sslFlags)
		{
			try {
				Stream stream = client.GetStream();
				try {
					if (ssl) {
						stream = CreateSSL(server, stream, sslName, sslFlags);
					}
					stream = new XBufferedStream(stream, 32768, 32768, true);
					if (speedLimit)
						stream = new SpeedLimitStream(stream, SpeedLimitController.Instance);
					return new TcpSocket(client, stream);
				}
				catch {
					try {
						stream.Close();
					}
					catch {}
					throw;
				}
			}
			catch {
				try {
					client.Close();
				}
				catch {}
				throw;
			}
		}

		public static TcpClient NewTcpClient(string server, int port, int connectTimeout)
		{
			return new TcpClient(server, port);		// TCPClient ignores connectTimeout...
		}

        private static Stream CreateSSL(string server, Stream stream, string sslName, SSLFlagsEnum sslFlags)
		{
			SslStream ssl = new SslStream(stream, false, 
				delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
					return SSLCertificateCallback(server, sender, certificate, chain, sslPolicyErrors, sslFlags);
				}
				);
			try {
				// sslName is the host name the server certificate is checked against.
				ssl.AuthenticateAsClient(sslName);
				if (!ssl.IsEncrypted)
					throw new IOException("SSL connection failed");
				if (!PlatformSpecific.Instance.IsMono) {		// exceptions under Mono!
					AppLog.Log("SSL: " + server + ":   KeyExchange: " + ssl.KeyExchangeAlgorithm +
						" (" + ssl.KeyExchangeStrength + " bits)"
						);
					AppLog.Log("SSL: " + server + ":   Cipher: " + ssl.CipherAlgorithm +
						" (" + ssl.CipherStrength + " bits)"
						);
				}
				return ssl;
			}
			catch {
				try {
					ssl.Close();
				}
				catch {}
				throw;
			}
		}

		/// <summary>
		/// Logs the certificate, policy and chain status. With IgnoreAllErrors every certificate is
		/// accepted; otherwise a name mismatch is rejected unless IgnoreName, and chain errors or a
		/// missing certificate are rejected unless IgnoreRoot. Other policy errors leave it
		/// accepted.
		/// </summary>
		private static bool SSLCertificateCallback(string server, object sender, X509Certificate certificate, 
			X509Chain chain, SslPolicyErrors sslPolicyErrors, SSLFlagsEnum sslFlags)
		{
			bool allow = true;

			if (certificate != null)			// debug
				AppLog.Log("SSL: " + server + ":   Certificate: " + certificate.Subject);
			if (sslPolicyErrors != 0)			// debug
				AppLog.Log("SSL: " + server + ":   Policy status: " + sslPolicyErrors);
			foreach(X509ChainStatus status in chain.ChainStatus) {
				if(status.Status != X509ChainStatusFlags.NoError)	// debug
					AppLog.Log("SSL: " + server + ":   Chain status: " + status.Status);
			}

			if((sslFlags & SSLFlagsEnum.IgnoreAllErrors) == 0) {
				// allow certificate/name mismatch
				if((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
					if((sslFlags & SSLFlagsEnum.IgnoreName) == 0)
						allow = false;

				// special case for "trust relationship for secure channel failed", possibly our fault
				// windows seems not to trust "Go Daddy Secure Certification Authority" and therefore all subdomains
				if((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 ||
					(sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
						if((sslFlags & SSLFlagsEnum.IgnoreRoot) == 0)
							allow = false;
			}

			AppLog.Log("SSL: CertificateCallback returns " + allow);
			return allow;
		}
	}
}
