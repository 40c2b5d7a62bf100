/*
 * Runs one background thread that, on each pass, walks every account, asks the server for fresh
 * status when Account.CheckTime accepts the interval from GetUpdateTimeSpan, and stores a display
 * string in the account. The interval depends on the last known status: one minute before any
 * status has arrived, five minutes on errors or an exhausted quota, thirty minutes after downloads
 * and ninety when idle. Between server checks, the remaining bytes are counted down locally from
 * the protocol's received-byte counter. UpdateStatusNow and the account-changed event reset the
 * main account's timestamp and wake the loop, so waits and pulses share the instance lock.
 */
using System;
using System.Threading;

using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class AccountStatusUpdater
	{
		/// <summary>
		/// String table read by key in GetStatus to build the text shown for each status.
		/// </summary>
		public static XResource resources = new XResource("Account Status");
		
		/// <summary>
		/// Pause between passes of Run; a PulseAll from UpdateStatusNow can end it early.
		/// </summary>
		private TimeSpan IntervalUpdateLocal = new TimeSpan(0, 0, 5);
		/// <summary>
		/// Server re-query intervals chosen by GetUpdateTimeSpan: 5 minutes on error, 30 after
		/// downloads, 90 when idle, 1 before the first status.
		/// </summary>
		private TimeSpan IntervalUpdateServerError = new TimeSpan(0, 5, 0);
		private TimeSpan IntervalUpdateServerDownload = new TimeSpan(0, 30, 0);
		private TimeSpan IntervalUpdateServerIdle = new TimeSpan(0, 90, 0);
		private TimeSpan IntervalUpdateServerInitial = new TimeSpan(0, 1, 0);
		
		/// <summary>
		/// Login for which the disabled notice was last shown, so the notice appears once per login
		/// instead of on every five-second pass.
		/// </summary>
		private string SeenAccountDisabledInfo;
		private string SeenAccountNotExistsInfo;
		private bool StartedThread;

		public static readonly AccountStatusUpdater Instance = new AccountStatusUpdater();
		
		private AccountStatusUpdater()
		{
			// The instance is a singleton built once, so this handler is subscribed only once.
			AppEvents.AccountChanged += new AccountChangedHandler(AppEvents_AccountChanged);
		}
		
		public void Init()
		{
		}
		
		public void Start()
		{
			lock (this) {
				// The flag is tested and set under the lock, so repeated Start calls create only
				// one thread.
				if (!StartedThread) {
					StartedThread = true;
					ThreadUtil.StartThread("AccountStatus", new ThreadStart(Run));
				}
			}
		}

		private void Run()
		{
			// An exception that reaches the outer catch ends the loop and the thread;
			// DoUpdateStatus catches its own errors, so one failing account does not stop the
			// rest.
			try {
				while (true) {
					foreach (Account account in AccountManager.Instance.Accounts) {
						DoUpdateStatus(account);
					}

					lock (this) {		
						// Monitor.Wait releases the lock while waiting and returns after five
						// seconds, or sooner when UpdateStatusNow pulses.
						Monitor.Wait(this, IntervalUpdateLocal);
					}
				}
			} catch (Exception ex) {
				AppLog.Log(ex);
			}
		}
		
		private void DoUpdateStatus(Account account)
		{
			// The two try blocks are independent, so a failed status lookup still lets the quota
			// check below run.
			try {
				string accountStatus = GetStatus(account);
	
				account.AccountStatusText = accountStatus;
			} catch (Exception ex) {
				AppLog.Log(ex);
			}

			try {
				// The remaining-bytes value can come from the server or from the local countdown
				// in GetStatus; an unconfigured account has -1 here and also triggers the close.
				if (account.AccountBytesLeft <= 0) {
					NntpConnectionPool.Instance.CloseOldConnections(TimeSpan.FromMinutes(3), true, false, false);
				}
			} catch (Exception ex) {
				AppLog.Log(ex);
			}
		}
		
		/// <summary>
		/// Checks run in order: no status yet, then an error or exhausted quota, then the
		/// downloaded flag. For example, OK with 0 bytes left gives 5 minutes. GetStatus clears
		/// articleDownloaded on each pass, so the 30-minute value applies only if a download set
		/// the flag since the last pass.
		/// </summary>
		private TimeSpan GetUpdateTimeSpan(Account account)
		{
			if (!account.AccountStatusAvailable) {
				return IntervalUpdateServerInitial;
			} else {
				if (account.AccountStatus != AccountStatusEnum.OK || account.AccountBytesLeft <= 0) {
					return IntervalUpdateServerError;
				}
				if (account.articleDownloaded) {
					return IntervalUpdateServerDownload;
				}
				return IntervalUpdateServerIdle;
			}
		}
		
		private string GetStatus(Account account)
		{
			// The server request runs first, so the text built below reflects the newest status.
			if (account.CheckTime(GetUpdateTimeSpan(account))) {
				RequestStatusFromServer(account);
			}
			
			// Unconfigured accounts still reach RequestStatusFromServer above; only the display
			// stops here.
			if (!account.IsConfigured) {
				return resources["not_configured"];
			}

			account.articleDownloaded = false;
			
			if (account.AccountStatus == AccountStatusEnum.DownloadLimit) {
				// Runs on every five-second pass for as long as the status stays DownloadLimit.
				DownloadLimitUtil.Instance.DownloadLimitReached(account);
			}
			
			if (account.AccountStatus == AccountStatusEnum.Disabled || account.AccountStatus == AccountStatusEnum.TrialExpired) {
				ShowAccountDisabledInfo();
			}
			
			if (account.AccountStatus == AccountStatusEnum.NotExists) {
				ShowAccountNotExistsInfo();
			}
			
			if (!account.AccountStatusAvailable || account.AccountStatus == AccountStatusEnum.OtherError) {
				return resources["not_connected"];
			} else if (account.AccountStatus == AccountStatusEnum.Disabled || account.AccountStatus == AccountStatusEnum.TrialExpired) {
				return resources["account_disabled"];
			} else if (account.AccountStatus == AccountStatusEnum.DownloadLimit) {
				return resources["download_limit"];
			} else if (account.AccountStatus == AccountStatusEnum.NameInvalid) {
				return resources["invalid_name"];
			} else if (account.AccountStatus == AccountStatusEnum.PasswordIncorrect) {
				return resources["invalid_pwd"];
			} else if (account.AccountStatus == AccountStatusEnum.NotExists) {
				return resources["not_exists"];
			} else if (account.AccountStatus == AccountStatusEnum.MultipleTrial) {
				return resources["multiple_trial"];
			} else if (account.AccountStatus == AccountStatusEnum.OK) {
				// At or above this threshold the account counts as unlimited, and the local
				// countdown is skipped.
				if (account.AccountBytesLeft >= 900000000000000) {
					return resources["remaining_unlimited"];
				}

				// Subtracts only the growth of the counter since the last pass. If LastBytes is
				// 100 MB and the counter now reads 150 MB, 50 MB comes off the quota. A counter
				// that drops only moves LastBytes.
				long bytesReceived = NntpProtocol.GetBytesReceived(true, false);
				long bytesReceivedChange = bytesReceived - account.LastBytes;
				account.LastBytes = bytesReceived;
				if (bytesReceivedChange > 0) {
					account.AccountBytesLeft -= bytesReceivedChange;
				}
				long bytesLeft = account.AccountBytesLeft;
				if (bytesLeft < 0) bytesLeft = 0;
				// Integer division by 1024 twice, so 1,572,864,000 bytes shows as 1500 MB and any
				// remainder is dropped.
				return resources["remaining"] + " " + (bytesLeft / 1024 / 1024) + " MB";
			}
			// Reached only for status values none of the branches above handle.
			return string.Empty;
		}

		private void AppEvents_AccountChanged()
		{
			UpdateStatusNow();
		}
		
		/// <summary>
		/// Only the main account's timestamp is reset; other accounts keep their own timing until
		/// their interval passes.
		/// </summary>
		public void UpdateStatusNow()
		{
			lock (this) {
				AccountManager.Instance.MainAccount.AccountStatusUpdated = DateTime.MinValue;
				Monitor.PulseAll(this);
			}
		}
		
		private void RequestStatusFromServer(Account account)
		{
			// The stamp is set before the request, so it marks this attempt even when the request
			// throws.
			account.AccountStatusUpdated = DateTime.Now;
			
			try {
				AccountStatusEnum status;
				long bytesLeft;
				bool uploadAllowed;
				
				if (account.IsConfigured) {
					using (RpcClient rpcClient = new RpcClient(account)) {
						status = rpcClient.GetAccountStatus(out bytesLeft, out uploadAllowed);
						// On a name or password error, the stored PublicKey is cleared and the
						// call is made exactly once more with a new client; the second result is
						// kept.
						if (status == AccountStatusEnum.NameInvalid || status == AccountStatusEnum.PasswordIncorrect) {
							AppConfig.Instance.PublicKey = string.Empty;
							using (RpcClient rpcClient2 = new RpcClient(account)) {
								status = rpcClient2.GetAccountStatus(out bytesLeft, out uploadAllowed);
							}
						}
					}
				} else {
					/* Still send the request to get the latest partner info */
					using (RpcClient rpcClient = new RpcClient(RpcClient.ServerType.SearchAnonymous)) {
						rpcClient.GetPartnerInfo();
					}
					
					// Without a configuration, the account is reported as OK with -1 bytes left
					// and uploads off.
					status = AccountStatusEnum.OK;
					bytesLeft = -1;
					uploadAllowed = false;
				}

				// These fields are written only after a request succeeds; on an exception the
				// account keeps its previous values.
				account.AccountStatusAvailable = true;
				account.AccountStatus = status;
				account.AccountBytesLeft = bytesLeft;
				// Program-wide flags follow whichever account was queried last.
				Program.RenameAllowed = uploadAllowed;
				Program.UploadAllowed = uploadAllowed;

				bool unlimited = account.IsUnlimitedAccount;
				// Only the main account writes the unlimited flag to the config, and the config is
				// saved only when the value changes.
				if (unlimited != AppConfig.Instance.IsUnlimitedAccount() && account == AccountManager.Instance.MainAccount) {
					AppConfig.Instance.SetUnlimitedAccount(unlimited);
					AppConfig.Instance.Save();
				}			
				
				try {
					// Listener errors are logged here, so they do not reach the error notification
					// in the outer catch.
					AppEvents.FireAccountStatusChanged(status, bytesLeft, uploadAllowed);
				} catch (Exception ex) {
					AppLog.Log(ex);
				}

			} catch (Exception ex) {
				AppEvents.ErrorWithNotification(ex, false);
				AppLog.Log(ex);
			}
		}

		private void ShowAccountDisabledInfo()
		{
			// Compares against the login from AppConfig, not from the account passed to GetStatus.
			string login = AppConfig.Instance.GetLogin();
			if (SeenAccountDisabledInfo != login) {
				SeenAccountDisabledInfo = login;
				AppCommands.Instance.ShowAccountDisabledInfo();
			}
		}

		private void ShowAccountNotExistsInfo()
		{
			string login = AppConfig.Instance.GetLogin();
			if (SeenAccountNotExistsInfo != login) {
				SeenAccountNotExistsInfo = login;
				AppCommands.Instance.ShowAccountNotExistsInfo();
			}
		}
	}
}
