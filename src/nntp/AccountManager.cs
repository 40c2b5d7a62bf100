using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp
{
	/// <summary>
	/// Keeps the accounts; the first one is always the main account, built from the platform
	/// credentials.
	/// </summary>
	public class AccountManager
	{
		public static AccountManager Instance;

		private List<Account> accounts = new List<Account>();
		public int MaxConnectionsPerAccount = int.MaxValue;

		public AccountManager()
		{
			// The main account is created here, so Count is never zero after construction.
			accounts.Add(new Account(PlatformSpecific.Instance.GetUsername(), PlatformSpecific.Instance.GetPassword(), AppConfig.Instance.PublicKey));
		}

		public Account MainAccount
		{
			get { lock (accounts) return accounts[0]; }
		}

		public void Add(Account account)
		{
			lock (accounts)
			{
				accounts.Add(account);
			}
			// Adding an account asks for an immediate status refresh so it can be picked soon. The
			// refresh takes the updater's lock and then this list's, so it runs outside the list's lock.
			AccountStatusUpdater.Instance.UpdateStatusNow();
		}

		public int Count
		{
			get { lock (accounts) return accounts.Count; }
		}

		public List<Account> Accounts
		{
			get
			{
				lock (accounts)
				{
					// Returns a copy so callers can iterate without holding the lock.
					return new List<Account>(accounts);
				}
			}
		}

		/// <summary>
		/// Chooses the OK account with the fewest counted downloads that is below the connection
		/// cap; falls back to the main account even when its status is not OK.
		/// </summary>
		public Account GetSuitableAccount()
		{
			if (this.Count == 0)
				return null;

			Account mainAccount = this.MainAccount;
			Account bestAccount = mainAccount;

			lock (accounts)
			{
				foreach (Account distAccount in accounts)
				{

					if (distAccount.IsAccountOK && distAccount.BytesDownloaded < bestAccount.BytesDownloaded
						&& distAccount.ConnectionsCount < this.MaxConnectionsPerAccount)
						bestAccount = distAccount;
				}
			}

			// Counts each pick, which spreads later picks across accounts that are otherwise
			// equal.
			bestAccount.BytesDownloaded = bestAccount.BytesDownloaded + 1;

			return bestAccount;
		}
	}
}
