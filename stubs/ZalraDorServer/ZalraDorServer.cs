// Stand-in for the maker's RPC server: the server a test can start and stop in-process (the exe's
// Main only wraps it). Listens on 127.0.0.1, keeps the RSA key pair for the sign-in and what
// clients sent (RAR passwords, nicknames); billing answers unpaid unless a test marks an account paid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ZalraDorStub
{
	public class ZalraDorServer
	{
		public readonly ServerSettings Settings;
		public readonly UsenetIndex Index;

		private TcpListener listener;
		private Thread acceptThread;
		private volatile bool running;
		private RsaKeyParameters publicKey;
		private RsaKeyParameters privateKey;
		private HashSet<string> paidLogins = new HashSet<string>();

		/// <summary>
		/// RAR file hash to the passwords clients sent for it.
		/// </summary>
		public Dictionary<string, List<string>> RarPasswords = new Dictionary<string, List<string>>();
		/// <summary>
		/// Lower-case nickname to the login that holds it.
		/// </summary>
		public Dictionary<string, string> Nicknames = new Dictionary<string, string>();

		public ZalraDorServer(ServerSettings settings)
		{
			Settings = settings;
			Index = new UsenetIndex(settings);
		}

		public void Start()
		{
			LoadOrCreateKey();
			listener = new TcpListener(IPAddress.Parse(Settings.Host), Settings.Port);
			// a test may start the server again at once on the same port
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			running = true;
			acceptThread = new Thread(Accept);
			acceptThread.IsBackground = true;
			acceptThread.Start();
			// the first index run, so the first call finds it ready
			ThreadPool.QueueUserWorkItem(delegate { Index.RefreshIfStale(); });
			Console.WriteLine("ZalraDor stand-in listening on " + Settings.Host + ":" + Settings.Port);
		}

		public void Stop()
		{
			running = false;
			listener.Stop();
			acceptThread.Join();
		}

		/// <summary>
		/// Billing: the account status of this login answers paid from now on. Only a test's own
		/// call in the test process does this; no setting or option does.
		/// </summary>
		public void MarkPaid(string login)
		{
			lock (paidLogins)
				paidLogins.Add(login.ToLowerInvariant());
		}

		/// <summary>
		/// Undoes MarkPaid, so that a test leaves the account unpaid for the tests after it.
		/// </summary>
		public void MarkUnpaid(string login)
		{
			lock (paidLogins)
				paidLogins.Remove(login.ToLowerInvariant());
		}

		public bool IsPaid(string login)
		{
			lock (paidLogins)
				return paidLogins.Contains(login.ToLowerInvariant());
		}

		private void Accept()
		{
			while (running)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				Thread thread = new Thread(new RpcConnection(this, client).Run);
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>
		/// Base64 of the DER SubjectPublicKeyInfo, as the client's NntpEncryption.StringToKey reads it.
		/// </summary>
		public string PublicKeyString
		{
			get { return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded()); }
		}

		/// <summary>
		/// Undoes the client's RsaEncode (RSA, PKCS#1 v1.5, Base64); null when it does not decrypt
		/// with this key, e.g. when the client kept the key of an earlier run.
		/// </summary>
		public string Decrypt(string base64)
		{
			try
			{
				byte[] data = Convert.FromBase64String(base64);
				Pkcs1Encoding engine = new Pkcs1Encoding(new RsaEngine());
				engine.Init(false, privateKey);
				return Encoding.UTF8.GetString(engine.ProcessBlock(data, 0, data.Length));
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// A new key pair at each start, or the one kept in the key file (Base64 of the PKCS#8 DER).
		/// </summary>
		private void LoadOrCreateKey()
		{
			if (Settings.KeyFile.Length > 0 && File.Exists(Settings.KeyFile))
			{
				RsaPrivateCrtKeyParameters key = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(
					Convert.FromBase64String(File.ReadAllText(Settings.KeyFile).Trim()));
				privateKey = key;
				publicKey = new RsaKeyParameters(false, key.Modulus, key.PublicExponent);
				return;
			}

			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
			AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
			privateKey = (RsaKeyParameters)pair.Private;
			publicKey = (RsaKeyParameters)pair.Public;
			if (Settings.KeyFile.Length > 0)
				File.WriteAllText(Settings.KeyFile, Convert.ToBase64String(
					PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded()));
		}
	}
}
