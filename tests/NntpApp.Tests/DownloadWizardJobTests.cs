using System.IO;
using System.Text.RegularExpressions;
using NntpApp.nntp;
using Xunit;

namespace NntpApp.Tests
{
	public class DownloadWizardJobTests
	{
		/// <summary>
		/// The download wizard on the PAR2 + RAR sample, as a user starts it from the filegroup page:
		/// while the account is unpaid the task waits before downloading and reads as paused; once
		/// the account is paid a restart downloads the set, unpacks it through unrar and removes the
		/// rar files.
		/// </summary>
		[Fact]
		public void WizardWaitsWhileUnpaidThenDownloadsAndUnpacksTheArchive()
		{
			TestWeb.Start();
			// a download folder of its own (as the settings page changes it), and the files other
			// tests downloaded removed, so that the wizard has to download the set
			Directory.Delete(AppConfig.Instance.GetDownloadFolder(), true);
			string folder = TestEnv.NewTempDir();
			AppConfig.Instance.SetDownloadFolder(folder);
			AppEvents.FireDownloadFolderChanged(DownloadFolderMessage.DownloadFolderPathChanged);
			// the stand-in's account is unpaid
			Assert.True(TestWeb.WaitFor(() => AccountManager.Instance.MainAccount.DownloadLimitReached, 30));

			string filegroup = "/filegroup/" + Regex.Match(TestWeb.Page("/newsgroup/alt.binaries.sample"),
				"href=\"/filegroup/(\\d+)\\?view=files\">sample-archive<").Groups[1].Value + "?view=wizard";
			// the page asks to wait while the wizard looks into the set's par2 file
			string item = null;
			Assert.True(TestWeb.WaitFor(() => (item = Regex.Match(TestWeb.Page(filegroup), "name=\"ID\" id=\"\\w+\" value=\"(\\w+)\"").Groups[1].Value) != "", 60));
			TestWeb.Page(filegroup, "ID=" + item + "&start_download=Start+download");

			string task = null;
			Assert.True(TestWeb.WaitFor(() =>
			{
				string page = TestWeb.Page("/wizard");
				task = Regex.Match(page, "name=\"ID\" id=\"(\\d+)\"").Groups[1].Value;
				return page.Contains(">Paused<");
			}, 60));

			string result = Path.Combine(folder, "wizard", "sample-archive");
			TestWeb.SetPaid(true);
			try
			{
				Assert.True(AccountManager.Instance.MainAccount.IsAccountOK);
				TestWeb.Page("/wizard", "cmd=restart&ID=" + task);
				Assert.True(TestWeb.WaitFor(() => TestWeb.Page("/wizard").Contains(">Finished<"), 180));
			}
			finally
			{
				TestWeb.SetPaid(false);
			}
			Assert.Equal(700000, new FileInfo(Path.Combine(result, "sample-video.avi")).Length);
			Assert.Equal(41, new FileInfo(Path.Combine(result, "sample-archive.txt")).Length);
			Assert.Empty(Directory.GetFiles(folder, "*.rar", SearchOption.AllDirectories));
		}
	}
}
