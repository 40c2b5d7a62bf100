/*
 * Holds one login, password and optional RSA public key, together with server-reported status and
 * usage counters. The status properties derive from AccountStatus only while
 * AccountStatusAvailable is true, and otherwise report false. BytesDownloaded and the connection
 * set are each read and written under a lock. AccountManager uses both values when it chooses an
 * account.
 */
using System;
using NntpApp.nntp.server;
using NntpApp.util;
using Org.BouncyCastle.Crypto;

namespace NntpApp.nntp
{
	public class Account
	{
		/// <summary>
		/// IsUnlimitedAccount treats any AccountBytesLeft at or above this value as unlimited.
		/// </summary>
		public const long AccountBytesUnlimited = 900000000000000;

		public Account(string login, string password, string rsaPublicKey)
		{
			Login = login;
			Password = password;
			SetPublicKey(rsaPublicKey);
			// A new account starts as OtherError; because AccountStatusAvailable is false, every
			// status check stays false until status is filled in.
			AccountStatus = NntpApp.nntp.server.AccountStatusEnum.OtherError;
		}

		/// <summary>
		/// Shared instance with empty strings; SetPublicKey skips the empty key, so its
		/// RsaPublicKey stays null.
		/// </summary>
		public static Account EmptyAccount = new Account(String.Empty, String.Empty, String.Empty);

		public string Login { get; set; }
		public string Password { get; set; }
		public AsymmetricKeyParameter RsaPublicKey { get; private set; }


		/// <summary>
		/// Encrypted again on every read, using the Login value current at that moment.
		/// </summary>
		public string LoginEncoded
		{
			get { return NntpEncryption.RsaEncode(Login, RsaPublicKey); }
		}

		public string PasswordEncoded
		{
			get { return NntpEncryption.RsaEncode(Password, RsaPublicKey); }
		}

		public void SetPublicKey(string rsaPublicKey)
		{
			// A null or empty key leaves any previous key unchanged.
			if (!string.IsNullOrEmpty(rsaPublicKey))
				RsaPublicKey = NntpEncryption.StringToKey(rsaPublicKey);
		}

		private long bytesDownloaded;

		public long BytesDownloaded
		{
			// Uses lock(this) so that 64-bit reads and writes of the counter are not torn between
			// threads.
			get { lock (this) return bytesDownloaded; }
			set { lock (this) bytesDownloaded = value; }
		}

		public AccountStatusEnum AccountStatus { get; set; }

		public bool AccountStatusAvailable;
		public DateTime AccountStatusUpdated = DateTime.MinValue;
		public string AccountStatusText;

		/// <summary>
		/// Stays -1 until someone sets it; GetAccountBytesLeft returns this raw value.
		/// </summary>
		public long AccountBytesLeft = -1;

		public long LastBytes;

		public bool articleDownloaded;

		public long GetAccountBytesLeft()
		{
			return AccountBytesLeft;
		}

		public bool IsAccountDisabled
		{
			get { return AccountStatusAvailable ? (AccountStatus == NntpApp.nntp.server.AccountStatusEnum.Disabled || AccountStatus == NntpApp.nntp.server.AccountStatusEnum.TrialExpired) : false; }
		}

		public bool IsAccountInvalid
		{
			// The enum's zero value also counts as invalid.
			get { return AccountStatusAvailable ? (AccountStatus == 0 || AccountStatus == NntpApp.nntp.server.AccountStatusEnum.NotExists || AccountStatus == NntpApp.nntp.server.AccountStatusEnum.PasswordIncorrect) : false; }
		}

		public bool DownloadLimitReached
		{
			get { return AccountStatusAvailable ? AccountStatus == NntpApp.nntp.server.AccountStatusEnum.DownloadLimit : false; }
		}

		public bool IsAccountOK
		{
			get { return AccountStatusAvailable ? AccountStatus == NntpApp.nntp.server.AccountStatusEnum.OK : false; }
		}

		public bool IsAccountStatusAvailable
		{
			get { return AccountStatusAvailable; }
		}

		public bool IsUnlimitedAccount
		{
			get { return AccountBytesLeft >= AccountBytesUnlimited; }
		}

		/// <summary>
		/// Rewrites Login itself as a side effect, so later LoginEncoded values use the normalized
		/// form; for example, " Bob@Host " becomes "bob". It returns null when nothing is left.
		/// </summary>
		private string GetNormalizedLogin()
		{
			if (StringUtil.IsEmpty(Login))
				return null;

			Login = this.Login.Trim().ToLower();
			int num = this.Login.IndexOf('@');
			if (num != -1)
				Login = this.Login.Substring(0, num).Trim();

			if (StringUtil.IsEmpty(Login))
				return null;

			return this.Login;
		}

		public bool IsConfigured
		{
			get { return StringUtil.IsNotEmpty(Login) && StringUtil.IsNotEmpty(Password); }
		}

		public bool IsExtraAccount()
		{
			string login = this.GetNormalizedLogin();
			if (login == null)
				return false;

			if (nntp.server.Partner.Instance == null)
				return false;

			string prefix = nntp.server.Partner.Instance.GetAccountPrefix();
			if (prefix == null)
				return false;

			// With prefix "abc", a normalized login must start with "abc-ex".
			return login.StartsWith(prefix + "-ex");
		}

		public bool IsTrialAccount()
		{
			// The ClientTest flag forces true for every account.
			if (NntpApp.nntp.server.ClientTest.Instance.TestTrialAccount)
				return true;

			string login = this.GetNormalizedLogin();
			return login != null && login.EndsWith("-trial");
		}

		/// <summary>
		/// Returns true if the status was never updated, or if the clock reads more than a minute
		/// earlier than the last update; otherwise it compares the elapsed time, so an update 10
		/// minutes ago with a 15-minute interval gives false.
		/// </summary>
		public bool CheckTime(TimeSpan interval)
		{
			if (AccountStatusUpdated == DateTime.MinValue)
				return true;

			TimeSpan diff = (DateTime.Now - AccountStatusUpdated);
			if (diff.TotalMinutes < -1)
				return true;

			return diff >= interval;
		}

		#region Connections

		/// <summary>
		/// Guarded by locking the set itself, which every member below does.
		/// </summary>
		public Set<NntpProtocol> Connections = new Set<NntpProtocol>();

		public void AddConnection(NntpProtocol connection)
		{
			lock (Connections)
			{
				Connections.Add(connection);
			}
		}

		public void RemoveConnection(NntpProtocol connection)
		{
			lock (Connections)
			{
				Connections.Remove(connection);
			}
		}

		public int ConnectionsCount
		{
			get
			{
				lock (Connections)
				{
					return Connections.Count;
				}
			}
		}
		#endregion
	}
}
