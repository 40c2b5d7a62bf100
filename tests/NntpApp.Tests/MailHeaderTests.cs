/*
 * Checks that NewsgroupEncoding.GetEncodingFromHeader reads the charset only from the header
 * lines, which end at the first empty line, and follows a Content-Type value folded onto a
 * tab-indented line.
 */
using System.Text;
using NntpApp.nntp;
using Xunit;

namespace NntpApp.Tests
{
	public class MailHeaderTests
	{
		[Fact]
		public void CharsetComesFromFoldedHeaderNotFromBody()
		{
			string[] article = {
				"From: poster@example.invalid",
				"Content-Type: text/plain;",
				"\tcharset=\"iso-8859-2\"",
				"",
				"Content-Type: text/plain; charset=utf-8"
			};
			// The utf-8 line after the empty line is body, so iso-8859-2 from the folded header
			// line wins.
			Assert.Equal(Encoding.GetEncoding("iso-8859-2"), NewsgroupEncoding.GetEncodingFromHeader(article));

			string[] noCharset = { "Subject: x", "", "Content-Type: text/plain; charset=utf-8" };
			// A charset that appears only in the body gives null.
			Assert.Null(NewsgroupEncoding.GetEncodingFromHeader(noCharset));
		}
	}
}
