using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.task;
using NntpApp.web;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The download jobs as a user runs them in the browser, against the local INN and the RPC
	/// stand-in (account unpaid): each test uses sample files of its own.
	/// </summary>
	public class DownloadJobsTests
	{
		[Fact]
		public void CheckedFilesAreDownloadedIntoTheirNewsgroupFolders()
		{
			TestWeb.Start();
			string bin = TestWeb.FileID("alt.binaries.sample", "sample-data.bin");
			string png = TestWeb.FileID("alt.binaries.sample.pictures", "sample-picture.png");

			// as the toolbar posts the checked boxes; an ID that does not exist is passed over
			TestWeb.Page("/newsgroup/alt.binaries.sample?view=files", "cmd=article.download&ID=" + bin + "&ID=u1&ID=" + png);

			string binPath = Path.Combine(TestWeb.GroupFolder("alt.binaries.sample"), "sample-data.bin");
			string pngPath = Path.Combine(TestWeb.GroupFolder("alt.binaries.sample.pictures"), "sample-picture.png");
			Assert.True(TestWeb.WaitFor(() => File.Exists(binPath) && File.Exists(pngPath), 60));
			// three yEnc parts joined, CRCs checked
			Assert.Equal(600000, new FileInfo(binPath).Length);
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(pngPath).Take(4));
			Assert.True(TestWeb.WaitFor(() => WebNntpUtil.FindArticleByID(bin).DownloadFile == binPath, 10));
		}

		[Fact]
		public void AMissingPartGivesTheIncompleteName()
		{
			TestWeb.Start();
			ServerArticle article = (ServerArticle)WebNntpUtil.FindArticleByID(TestWeb.FileID("alt.binaries.sample", "sample-archive.part2.rar"));
			Assert.Equal(2, article.CountParts());
			// the same file as the server would list it with its part 2 expired
			ServerArticle expired = new ServerArticle { FileID = article.FileID, TotalParts = 2, Subject = article.Subject,
				Newsgroup = article.Newsgroup, Size = article.Size, Author = article.Author, Date = article.Date };
			List<ServerPart> parts = new List<ServerPart>();
			foreach (int i in new int[] { 1 })
				parts.Add(new ServerPart { PartNum = i, MessageID = article.GetPart(i).MessageID, Size = (int)article.GetPart(i).Size });
			expired.InitMessageIDs(parts);

			// forced, as the wizard test may have downloaded the set already
			new TaskDownload(null, null, null, new List<Article> { expired }, true).Run();

			string path = Path.Combine(TestWeb.GroupFolder("alt.binaries.sample"), "sample-archive.part2.(incomplete).rar");
			Assert.True(TestWeb.WaitFor(() => File.Exists(path), 60));
			Assert.False(File.Exists(Path.Combine(TestWeb.GroupFolder("alt.binaries.sample"), "sample-archive.part2.rar")));
		}

		[Fact]
		public void PartsAreFetchedAgainAfterAFetchThatFailed()
		{
			TestWeb.Start();
			ServerArticle article = (ServerArticle)WebNntpUtil.FindArticleByID(TestWeb.FileID("alt.binaries.sample", "sample-data.bin"));
			// the stand-in answers every try for a file it does not know with an error
			ServerArticle listed = new ServerArticle { FileID = 1, TotalParts = 3, Subject = article.Subject, Newsgroup = article.Newsgroup };
			Assert.Null(listed.GetPart(1));
			listed.FileID = article.FileID;
			Assert.Equal(article.GetPart(1).MessageID, listed.GetPart(1).MessageID);
		}

		[Fact]
		public void TransferListMovesCancelsAndResumesQueuedDownloads()
		{
			TestWeb.Start();
			List<Article> vols = WebNntpUtil.FindArticlesByID(new List<string> {
				TestWeb.FileID("alt.binaries.sample", "sample-archive.vol00+08.par2"),
				TestWeb.FileID("alt.binaries.sample", "sample-archive.vol08+10.par2") });
			TestWeb.Page("/cmd/pause_on?r=/transferlist");
			try
			{
				// forced, as the wizard test may have fetched these par2 files already
				new TaskDownload(null, null, null, vols, true).Run();
				string list = null;
				// the servlet hands the download on to a pool thread
				Assert.True(TestWeb.WaitFor(() => TaskIDs(list = TestWeb.Page("/transferlist")).Count == 2, 20));
				List<string> ids = TaskIDs(list);
				Assert.True(list.IndexOf("vol00+08") < list.IndexOf("vol08+10"));

				list = TestWeb.Page("/transferlist", "cmd=move_up&ID=" + ids[1]);
				Assert.True(list.IndexOf("vol08+10") < list.IndexOf("vol00+08"));
				list = TestWeb.Page("/transferlist", "cmd=cancel&ID=" + ids[1]);
			}
			finally
			{
				TestWeb.Page("/cmd/pause_off?r=/transferlist");
			}

			string folder = TestWeb.GroupFolder("alt.binaries.sample");
			Assert.True(TestWeb.WaitFor(() => File.Exists(Path.Combine(folder, "sample-archive.vol00+08.par2")), 60));
			Assert.True(TestWeb.WaitFor(() => TaskIDs(TestWeb.Page("/transferlist")).Count == 0, 10));
			Assert.False(File.Exists(Path.Combine(folder, "sample-archive.vol08+10.par2")));
		}

		static List<string> TaskIDs(string transferList)
		{
			List<string> ids = new List<string>();
			foreach (Match m in Regex.Matches(transferList, "name=\"ID\" id=\"(\\d+)\""))
				ids.Add(m.Groups[1].Value);
			return ids;
		}

		[Fact]
		public void PauseHoldsDownloadsAndFlatrateNeedsAnAccountThatHasIt()
		{
			TestWeb.Start();
			string mp3 = TestWeb.FileID("alt.binaries.sample.music", "sample-music.mp3");
			string path = Path.Combine(TestWeb.GroupFolder("alt.binaries.sample.music"), "sample-music.mp3");
			int status;
			string contentType;
			TestWeb.Request("/cmd/pause_on?r=/transferlist", null, out status, out contentType);
			Assert.Equal(302, status);
			try
			{
				TestWeb.Page("/newsgroup/alt.binaries.sample.music?view=files", "cmd=article.download&ID=" + mp3);
				Assert.True(TestWeb.WaitFor(() => TestWeb.Page("/transferlist").Contains("sample-music.mp3"), 20));
				Thread.Sleep(3000);
				Assert.False(File.Exists(path));
				Assert.Contains(">paused<", TestWeb.Page("/transferlist"));
			}
			finally
			{
				TestWeb.Page("/cmd/pause_off?r=/");
			}
			Assert.True(TestWeb.WaitFor(() => File.Exists(path), 60));

			// the stand-in's account has no flatrate: the toggle stays off
			TestWeb.Page("/cmd/flatrate_on?r=/");
			Assert.False(AppConfig.Instance.GetFlatrateActivated());
		}

		[Fact]
		public void ArticlesAreViewedByTheirType()
		{
			TestWeb.Start();
			string nfo = TestWeb.Page("/view/" + TestWeb.FileID("alt.binaries.sample", "sample-archive.nfo"));
			Assert.Contains("Sample&nbsp;release", nfo);
			string par = TestWeb.Page("/view/" + TestWeb.FileID("alt.binaries.sample", "sample-archive.par2"));
			Assert.Contains("sample-archive.part3.rar", par);

			int status;
			string contentType;
			byte[] jpg = TestWeb.Request("/view/" + TestWeb.FileID("alt.binaries.sample.pictures", "sample-photo.jpg"), null, out status, out contentType);
			Assert.Equal("image/jpeg", contentType);
			Assert.Equal(1050, jpg.Length);

			// a file of two parts not yet downloaded is streamed while it decodes
			byte[] rar = TestWeb.Request("/view/" + TestWeb.FileID("alt.binaries.sample", "sample-archive.part1.rar") + "?dl", null, out status, out contentType);
			Assert.Equal(200, status);
			Assert.Equal(300075, rar.Length);
			Assert.Equal("Rar!", Encoding.ASCII.GetString(rar, 0, 4));

			TestWeb.Request("/view/u1", null, out status, out contentType);
			Assert.Equal(404, status);
		}

		[Fact]
		public void FilesPageNamesTheDownloadFolderSettings()
		{
			TestWeb.Start();
			string page = TestWeb.Page("/files");
			Assert.Contains("<title>Files - ", page);
			Assert.Contains("href=\"/settings?page=download\"", page);
		}
	}
}
