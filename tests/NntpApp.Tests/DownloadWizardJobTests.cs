using System;
using System.IO;
using System.Text.RegularExpressions;
using NntpApp.nntp;
using NntpApp.nntp.autodl;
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
			string folder = NewDownloadFolder();
			// the stand-in's account is unpaid
			Assert.True(TestWeb.WaitFor(() => AccountManager.Instance.MainAccount.DownloadLimitReached, 30));
			StartWizard("alt.binaries.sample");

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

		/// <summary>
		/// The wizard on the set that lacks part3.rar (alt.binaries.sample.repair): it downloads
		/// the recovery volumes, repairs the missing volume with PAR2 and unpacks the archive.
		/// </summary>
		[Fact]
		public void WizardRepairsAMissingVolumeAndUnpacks()
		{
			string folder = NewDownloadFolder();
			TestWeb.SetPaid(true);
			try
			{
				StartWizard("alt.binaries.sample.repair");
				Assert.True(TestWeb.WaitFor(() => TestWeb.Page("/wizard").Contains(">Finished<"), 180));
				string result = Path.Combine(folder, "wizard", "sample-archive");
				string samples = Environment.GetEnvironmentVariable("SAMPLE_DIR") ?? "/var/tmp/nntp-samples";
				Assert.Equal(File.ReadAllBytes(Path.Combine(samples, "sample-video.avi")), File.ReadAllBytes(Path.Combine(result, "sample-video.avi")));
				Assert.Equal(File.ReadAllBytes(Path.Combine(samples, "sample-archive.txt")), File.ReadAllBytes(Path.Combine(result, "sample-archive.txt")));
			}
			finally
			{
				TestWeb.SetPaid(false);
			}
		}

		/// <summary>
		/// A download folder of its own (as the settings page changes it), the files other tests
		/// downloaded removed, so that the wizard has to download the set, and no wizard task left
		/// on the wizard page.
		/// </summary>
		static string NewDownloadFolder()
		{
			TestWeb.Start();
			foreach (DownloadTask task in AutoDownloadManager.Instance.GetTasks())
				AutoDownloadManager.Instance.RemoveTask(task, false);
			Directory.Delete(AppConfig.Instance.GetDownloadFolder(), true);
			string folder = TestEnv.NewTempDir();
			AppConfig.Instance.SetDownloadFolder(folder);
			AppEvents.FireDownloadFolderChanged(DownloadFolderMessage.DownloadFolderPathChanged);
			return folder;
		}

		/// <summary>
		/// Starts the wizard on GROUP's sample-archive filegroup, as a user does from its page.
		/// </summary>
		static void StartWizard(string group)
		{
			string filegroup = "/filegroup/" + Regex.Match(TestWeb.Page("/newsgroup/" + group + "?view=top_filegroups"),
				"href=\"/filegroup/(\\d+)\\?view=files\">sample-archive<").Groups[1].Value + "?view=wizard";
			// the page asks to wait while the wizard looks into the set's par2 file
			string item = null;
			Assert.True(TestWeb.WaitFor(() => (item = Regex.Match(TestWeb.Page(filegroup), "name=\"ID\" id=\"\\w+\" value=\"(\\w+)\"").Groups[1].Value) != "", 60));
			TestWeb.Page(filegroup, "ID=" + item + "&start_download=Start+download");
		}
	}
}
