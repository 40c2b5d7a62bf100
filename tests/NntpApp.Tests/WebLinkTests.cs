/*
 * Tests fetch paths from the program's web server through TestWeb.Get and check the raw HTTP
 * response text. One follows every thumbnail an image feed lists; the other covers theme
 * resources, app links and the redirect page.
 */
using System.Text.RegularExpressions;
using NntpApp.web;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// Resources, thumbnails, links and the image feed through the program's web server.
	/// </summary>
	public class WebLinkTests
	{
		[Fact]
		public void ImageFeedOfANewsgroupListsThumbnailsThatAreServed()
		{
			string feed = TestWeb.Get(ImageRssServlet.GetLinkNewsgroup("alt.binaries.sample.pictures", 0, 1));
			Assert.Contains("application/rss+xml", feed);
			// Both pictures are posted in the same second, so the feed may list either first.
			MatchCollection items = Regex.Matches(feed, "<item>\\s*<title>([^<]*)</title>(?:(?!</item>)[\\s\\S])*<media:thumbnail url=\"http://127\\.0\\.0\\.1:\\d+(/t/\\d+)\"/>");
			// The pattern captures each item's title and the path of its thumbnail URL; two
			// pictures are posted, so two items match.
			Assert.Equal(2, items.Count);
			foreach (Match item in items) {
				string image = TestWeb.Get(item.Groups[2].Value);
				Assert.StartsWith("HTTP/1.1 200", image);
				// A title containing "sample-photo" must come back as JPEG, any other as PNG.
				Assert.Contains(item.Groups[1].Value.Contains("sample-photo") ? "Content-Type: image/jpeg" : "Content-Type: image/png", image);
			}
			// A thumbnail number the feed never listed gives 404.
			Assert.StartsWith("HTTP/1.1 404", TestWeb.Get("/t/12345"));
		}

		[Fact]
		public void ResourcesLinksAndRedirectsLeadWhereTheyName()
		{
			TestWeb.Port.ToString();
			Assert.Contains("Content-Type: text/css", TestWeb.Get("/res/" + WebTheme.Current.ID + "/style.css"));
			// An unknown theme ID and an unknown file of the current theme both give 404.
			Assert.StartsWith("HTTP/1.1 404", TestWeb.Get("/res/99/style.css"));
			Assert.StartsWith("HTTP/1.1 404", TestWeb.Get("/res/" + WebTheme.Current.ID + "/missing.css"));

			Assert.Contains("Location: /newsgroup/alt.binaries.sample\r\n", TestWeb.Get("/link/zalrador:?n=alt.binaries.sample"));
			Assert.Contains("Location: /search?type=img&q=cat&search\r\n", TestWeb.Get("/link/zalrador:?q=cat&qt=i"));
			// Parameters separated by "&amp;" still parse, and qt=t with cn maps to a filegroup
			// search in that category.
			Assert.Contains("Location: /search?type=filegroup&q=cat&category=Samples&search\r\n", TestWeb.Get("/link/zalrador:?q=cat&amp;qt=t&amp;cn=Samples"));
			Assert.StartsWith("HTTP/1.1 404", TestWeb.Get("/link/zalrador:?q=cat&qt=x"));
			// A search for an app link opens the page of the link.
			Assert.Contains("Location: /link/zalrador:?n=alt.binaries.sample", TestWeb.Get("/search?type=file&q=zalrador%3A%3Fn%3Dalt.binaries.sample&search"));

			Assert.Contains("url=http://example.com/a?b=1\"", TestWeb.Get(RedirectServlet.GetLink("http://example.com/a?b=1")));
			// The javascript: scheme is refused with 404.
			Assert.StartsWith("HTTP/1.1 404", TestWeb.Get(RedirectServlet.GetLink("javascript:alert(1)")));
		}
	}
}
