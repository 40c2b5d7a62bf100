/*
 * Drives the program's web pages in this process over raw HTTP through TestWeb and reads back the
 * program's own state (AppConfig, NewsgroupList, PlatformSpecific) to check the effect. Tests that
 * change the login, categories or nickname set them back, in finally blocks where present, because
 * the singletons are shared by every test in the run. The newsgroups and filegroups named are
 * those indexed by the RPC server TestEnv.StandIn starts.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NntpApp.nntp;
using NntpApp.nntp.chat;
using NntpApp.nntp.server;
using NntpApp.util;
using Xunit;
using static NntpApp.Tests.TestWeb;

namespace NntpApp.Tests
{
	/// <summary>
	/// The jobs of the web interface (sign in, status, browse, manage newsgroups, search, filegroup
	/// page) through ZalraDorServlet, against TestEnv.StandIn and the local INN it indexes.
	/// </summary>
	public class WebJobsTests
	{
		/// <summary>
		/// Headers end in CRLF, so with Multiline the pattern must consume the \r before $; the
		/// lazy group stops there. Returns null when the header is absent.
		/// </summary>
		static string Header(string response, string name)
		{
			Match m = Regex.Match(response, "^" + name + ": (.*?)\r$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>
		/// Runs before the test method is compiled, so that the program's static lists (NewsgroupList)
		/// are built after TestEnv.Init has set CfgPath.
		/// </summary>
		public WebJobsTests()
		{
			TestWeb.Start();
		}

		/// <summary>The filegroup TITLE of alt.binaries.sample (alt.binaries.sample.repair has one of that title too).</summary>
		static string FilegroupID(string title)
		{
			// On no match Groups[1].Value is an empty string, not null, so a missing title yields
			// a broken URL instead of an exception.
			string page = Get("/newsgroup/alt.binaries.sample?view=top_filegroups");
			return Regex.Match(page, "/filegroup/(\\d+)\\?view=files\">" + title + "<").Groups[1].Value;
		}

		[Fact]
		public void SignInRefusesAWrongPasswordStoresAGoodOneEncryptedAndSetsTheCookie()
		{
			// With an empty login no account counts as configured, so pages redirect to sign-in
			// instead of auto-logging in.
			AppConfig.Instance.SetLogin(string.Empty, string.Empty);
			try
			{
				string failed = Post("/login", "username=sample&password=wrong&r=/search");
				Assert.StartsWith("HTTP/1.1 200", failed);
				Assert.Contains("<p class=\"error\">", failed);
				Assert.False(AppConfig.Instance.IsAccountConfigured);
				Assert.StartsWith("HTTP/1.1 302", Get("/newsgroups"));

				string ok = Post("/login", "username=sample&password=sample-pass&r=/");
				Assert.StartsWith("HTTP/1.1 302", ok);
				Assert.Equal("/newsgroups", Header(ok, "Location"));
				Assert.StartsWith("zalrador=" + WebSessionID(), Header(ok, "Set-Cookie"));

				// stored encrypted, read back by a fresh start's PlatformSpecific
				Assert.DoesNotContain("sample-pass", AppConfig.Instance.GetString("u"));
				Assert.DoesNotContain("sample", AppConfig.Instance.GetString("login"));
				// A new PlatformSpecificLinux has no cached password, so the reads below come from
				// the stored, encrypted values.
				PlatformSpecific.Instance = new PlatformSpecificLinux();
				Assert.Equal("sample", AppConfig.Instance.GetLogin());
				Assert.Equal("sample-pass", PlatformSpecific.Instance.GetPassword());

				// local auto-login once an account is stored
				Assert.StartsWith("HTTP/1.1 200", Get("/newsgroups"));
				// the password's case counts
				Assert.Contains("<p class=\"error\">", Post("/login", "username=sample&password=SAMPLE-PASS&r=/"));
			}
			finally
			{
				// Restores the account every other test signs in with.
				AppConfig.Instance.SetLogin("sample", "sample-pass");
			}
		}

		/// <summary>
		/// web resolves to the NntpApp.web namespace; the cookie value the server sets starts with
		/// this ID.
		/// </summary>
		static string WebSessionID() { return web.WebSession.GetSessionID(); }

		[Fact]
		public void ChangedAccountInvalidatesTheOldSessionCookie()
		{
			string cookie = "zalrador=" + WebSessionID();
			// A valid cookie for the current account gets no new Set-Cookie.
			Assert.Null(Header(Get("/newsgroups", cookie), "Set-Cookie"));

			AppConfig.Instance.SetLogin("sample", "changed-pass");
			try
			{
				// After the password changes, the old cookie no longer matches, so the server
				// hands out a different one.
				string setCookie = Header(Get("/newsgroups", cookie), "Set-Cookie");
				Assert.NotNull(setCookie);
				Assert.DoesNotContain(cookie, setCookie);
			}
			finally
			{
				AppConfig.Instance.SetLogin("sample", "sample-pass");
			}
		}

		[Fact]
		public void InfoBoxShowsTheAccountStatusOfTheUnpaidAccount()
		{
			AccountStatusUpdater.Instance.Start();
			AccountStatusUpdater.Instance.UpdateStatusNow();

			string page = null;
			// Polls up to 40 × 500 ms, about 20 s, because the status arrives on the updater's own
			// thread.
			for (int i = 0; i < 40 && (page == null || !page.Contains("Download limit reached")); i++)
			{
				System.Threading.Thread.Sleep(500);
				page = Get("/newsgroups");
			}
			Assert.Contains("<tr><th>Account</th><td>Download limit reached</td></tr>", page);
			Assert.Contains("<tr><th>Received</th>", page);
		}

		[Fact]
		public void NewsgroupPagesListFilegroupsFilesAndThumbnails()
		{
			string groups = Get("/newsgroup/alt.binaries.sample?view=new_filegroups");
			Assert.Contains(">sample-archive<", groups);
			Assert.Contains(">sample-data<", groups);

			string files = Get("/newsgroup/alt.binaries.sample?view=files&page=1");
			Assert.Contains("sample-archive.part1.rar", files);
			Assert.Contains("sample-data.bin", files);
			// without a view the group opens in the one chosen last
			Assert.Contains("sample-archive.part1.rar", Get("/newsgroup/alt.binaries.sample"));

			string images = Get("/newsgroup/alt.binaries.sample.pictures?view=images");
			// Exactly two thumbnail images are expected for the pictures group.
			Assert.Equal(2, Regex.Matches(images, "<img src=\"/t/\\d+\"").Count);
		}

		[Fact]
		public void ManagerCreatesSavesAndDeletesACategoryKeepingOtherCategoriesGroups()
		{
			// A Guid in the name keeps repeated runs from matching an earlier category.
			NewsgroupList.Category samples = new NewsgroupList.Category("Samples " + Guid.NewGuid().ToString("N"));
			NewsgroupList.Subscribed.AddCategory(samples);
			NewsgroupList.Subscribed.Add(NewsgroupList.AllGroups.Find("alt.binaries.sample.pictures"));
			samples.Newsgroups.Add("alt.binaries.sample.pictures");

			// The Location of the redirect holds the new category's numeric ID, reused as the form
			// path below.
			string created = Post("/newsgroup_manager", "cmd=new_category");
			string path = Header(created, "Location");
			Assert.Matches("^/newsgroup_manager/\\d+$", path);

			string name = "Mine" + Guid.NewGuid().ToString("N");
			// The ID field is sent twice, so both groups are saved into the category.
			Post(path + "?filter=1&search=sample", "lastFilter=1&lastSearch=sample&categoryName=" + name
				+ "&ID=alt.binaries.sample.pictures&ID=alt.binaries.sample.music&cmd=save");
			Assert.Contains(name, Get("/newsgroups"));
			// A fresh NewsgroupList read from subscribed.dat proves the save reached the file, not
			// just memory.
			NewsgroupList.Category mine = new NewsgroupList("subscribed.dat", 0).FindCategoryByName(name);
			Assert.Equal(new[] { "alt.binaries.sample.music", "alt.binaries.sample.pictures" }, mine.Newsgroups.OrderBy(n => n));
			// Saving Mine with the same group must not take it out of the other category.
			Assert.Contains("alt.binaries.sample.pictures", samples.Newsgroups);

			Assert.Equal("/newsgroup_manager", Header(Post(path, "cmd=delete_category"), "Location"));
			Assert.DoesNotContain(name, Get("/newsgroups"));
			// Not in a finally, so a failed assert leaves this category behind.
			NewsgroupList.Subscribed.RemoveCategory(samples);
		}

		[Fact]
		public void SearchFindsFilegroupsFilesAndImagesWithinACategory()
		{
			NewsgroupList.Category category = new NewsgroupList.Category("Search " + Guid.NewGuid().ToString("N"));
			NewsgroupList.Subscribed.AddCategory(category);
			NewsgroupList.Subscribed.Add(NewsgroupList.AllGroups.Find("alt.binaries.sample"));
			category.Newsgroups.Add("alt.binaries.sample");
			try
			{
				string all = Get("/search?type=filegroup&q=sample&search");
				Assert.Contains(">sample-archive<", all);
				Assert.Contains(">sample-photo<", all);

				// The category holds only alt.binaries.sample, so the photo filegroup from the
				// pictures group drops out.
				string inCategory = Get("/search?type=filegroup&q=sample&category=" + Uri.EscapeDataString(category.Name) + "&search");
				Assert.Contains(">sample-archive<", inCategory);
				Assert.DoesNotContain(">sample-photo<", inCategory);

				Assert.Contains("sample-music.mp3", Get("/search?type=file&q=music&search&page=1"));
				Assert.Equal(2, Regex.Matches(Get("/search?type=img&q=sample&search"), "<img src=\"/t/\\d+\"").Count);
			}
			finally
			{
				NewsgroupList.Subscribed.RemoveCategory(category);
			}
		}

		[Fact]
		public void SearchWithoutHitShowsNoResultsAndGroupOrAppLinkRedirects()
		{
			Assert.Contains("<div class=\"noresults\">", Get("/search?type=filegroup&q=nohitanywhere&search"));
			// A query that is a newsgroup name or a link goes straight there instead of listing
			// results.
			Assert.Equal("/newsgroup/alt.binaries.sample", Header(Get("/search?q=alt.binaries.sample&search"), "Location"));
			Assert.Equal("/link/zalrador:abc", Header(Get("/search?q=zalrador:abc&search"), "Location"));
		}

		[Fact]
		public void FilegroupPageShowsFilesAndNfoAndStoresARatedCommentButNotAnEmptyOne()
		{
			string id = FilegroupID("sample-archive");
			Assert.Contains("sample-archive.part3.rar", Get("/filegroup/" + id + "?view=files"));
			Assert.Contains("Sample&nbsp;release", Get("/filegroup/" + id + "?view=info"));

			// Comments are sent under the chat nickname.
			ChatUtil.SetNickname("tester");
			string text = Guid.NewGuid().ToString("N");
			// %2B is the "+" rating; "+" in the comment is a space, so the text reads "Fine " plus
			// the Guid.
			string page = Post("/filegroup/" + id + "?view=comments", "cmd=send_comment&rating=%2B&comment=Fine+" + text);
			// Single proves the comment was stored once, not duplicated.
			Assert.Single(Regex.Matches(page, "<div class=\"comment-text\">Fine " + text + "</div>").Cast<Match>());

			int count = Regex.Matches(page, "<div class=\"comment\">").Count;
			// Three encoded spaces make a blank comment; the comment count must stay the same.
			string empty = Post("/filegroup/" + id + "?view=comments", "cmd=send_comment&comment=+++");
			Assert.Equal(count, Regex.Matches(empty, "<div class=\"comment\">").Count);
		}
	}
}
