/*
 * Loads an NZB document through NewzbinFile and checks that each file entry's subject, poster,
 * groups, size and date are parsed. It then checks that NewzbinUtil.Convert turns the entry into
 * an Article with one part per segment.
 */
using System;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.newzbin;
using Xunit;

namespace NntpApp.Tests
{
	public class NewzbinFileTests
	{
		/// <summary>
		/// Two file entries: a two-segment rar and a one-segment par2. Only the first is examined.
		/// </summary>
		private const string Nzb =
			"<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>\n"
			+ "<!DOCTYPE nzb PUBLIC \"-//newzBin//DTD NZB 1.1//EN\" \"http://www.newzbin.com/DTD/nzb/nzb-1.1.dtd\">\n"
			+ "<nzb xmlns=\"http://www.newzbin.com/DTD/2003/nzb\">\n"
			+ " <head><meta type=\"title\">Sample</meta></head>\n"
			+ " <file poster=\"poster@example.com\" date=\"1071674882\" subject=\"Sample &quot;a.rar&quot; yEnc (1/2)\">\n"
			+ "  <groups><group>alt.binaries.sample</group></groups>\n"
			+ "  <segments>\n"
			+ "   <segment bytes=\"1000\" number=\"1\">part1of2.abc@example.com</segment>\n"
			+ "   <segment bytes=\"500\" number=\"2\">part2of2.abc@example.com</segment>\n"
			+ "  </segments>\n"
			+ " </file>\n"
			+ " <file poster=\"poster@example.com\" date=\"1071674882\" subject=\"Sample &quot;a.par2&quot; yEnc (1/1)\">\n"
			+ "  <groups><group>alt.binaries.sample</group></groups>\n"
			+ "  <segments><segment bytes=\"300\" number=\"1\">par.abc@example.com</segment></segments>\n"
			+ " </file>\n"
			+ "</nzb>\n";

		[Fact]
		public void LoadsFilesAsTheWizardConvertsThem()
		{
			TestEnv.Init();
			string file = Path.Combine(TestEnv.NewTempDir(), "sample.nzb");
			File.WriteAllText(file, Nzb);

			NewzbinFile nzb = new NewzbinFile();
			nzb.Load(file);
			Assert.Equal(2, nzb.Files.Count);
			NewzbinFile.NFile f = nzb.Files[0];
			// The &quot; entities in the subject attribute are decoded to quote characters.
			Assert.Equal("Sample \"a.rar\" yEnc (1/2)", f.Subject);
			Assert.Equal("poster@example.com", f.Poster);
			Assert.Equal(new[] { "alt.binaries.sample" }, f.Groups);
			// The size is the sum of the segment bytes: 1000 + 500 = 1500.
			Assert.Equal(1500, f.Size);
			// The date attribute is Unix seconds: 1071674882 is 2003-12-17 15:28:02 UTC.
			Assert.Equal(new DateTime(2003, 12, 17, 15, 28, 2, DateTimeKind.Utc), f.Date.ToUniversalTime());

			Article article = NewzbinUtil.Convert(f);
			Assert.Equal(2, article.CountParts());
			// Parts are looked up by segment number. The message ID gains angle brackets, and the
			// part size is taken from the segment's bytes attribute.
			Assert.Equal("<part2of2.abc@example.com>", article.GetPart(2).MessageID);
			Assert.Equal(500, article.GetPart(2).Size);
		}
	}
}
