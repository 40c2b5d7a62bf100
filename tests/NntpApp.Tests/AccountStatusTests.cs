using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.server;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// Sign-in and billing against the RPC stand-in, as the login page and the status thread use them.
	/// </summary>
	public class AccountStatusTests
	{
		public AccountStatusTests()
		{
			TestEnv.StandIn.ToString();
		}

		[Fact]
		public void SignInSucceedsAndUnpaidStatusReachesAccountStatusUpdater()
		{
			// As ViewLogin stores the account before it tests it (get_publickey, then test).
			AppConfig.Instance.SetLogin("sample", "sample-pass");
			using (RpcClient client = new RpcClient())
				Assert.Equal(RpcClient.TestResultEnum.Success, client.Test());

			long firedBytesLeft = -1;
			AccountStatusEnum? fired = null;
			AppEvents.AccountStatusChanged += (status, bytesLeft, canRename) => { fired = status; firedBytesLeft = bytesLeft; };
			// The status thread as Main starts it, woken as an account change wakes it.
			AccountStatusUpdater.Instance.Start();
			AccountStatusUpdater.Instance.UpdateStatusNow();
			Account account = AccountManager.Instance.MainAccount;
			string limitText = AccountStatusUpdater.resources["download_limit"];
			for (int i = 0; i < 100 && (fired == null || account.AccountStatusText != limitText); i++)
				Thread.Sleep(200);

			Assert.Equal(limitText, account.AccountStatusText);
			Assert.Equal(AccountStatusEnum.DownloadLimit, fired);
			Assert.Equal(0, firedBytesLeft);
			Assert.True(account.DownloadLimitReached);
			Assert.False(Program.UploadAllowed);
		}

		[Fact]
		public void AddingAnAccountKeepsTheListFreeWhileTheStatusRefreshWaits()
		{
			AccountManager manager = new AccountManager();
			Thread adding = new Thread(() => manager.Add(new Account("second", "second-pass", null)));
			// held as UpdateStatusNow holds it on a thread that an account change woke
			lock (AccountStatusUpdater.Instance)
			{
				adding.Start();
				Thread.Sleep(500);
				Thread reading = new Thread(() => manager.Count.ToString());
				reading.Start();
				Assert.True(reading.Join(3000));
			}
			adding.Join();
			Assert.Equal(2, manager.Count);
		}
	}
}
