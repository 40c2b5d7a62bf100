/*
 * Unit tests run the codec, par and util helpers on fixed inputs and compare exact results. They
 * cover quoted-printable and base64 line decoding, a bnews decoder started at a later part, 16-bit
 * Galois field arithmetic, and cleanup of subjects into titles.
 */
using System.IO;
using NntpApp.nntp.codec;
using NntpApp.par;
using NntpApp.util;
using Xunit;

namespace NntpApp.Tests
{
	public class CodecTests
	{
		[Fact]
		public void QuotedPrintableDecodesHexAndSoftBreak()
		{
			bool soft;
			Assert.Equal("caf\u00e9 = x", QuotedPrintable.Decode("caf=E9 =3D x=", out soft));
			Assert.True(soft);
			// "=zz" is not a hex escape, so it stays in the output as written.
			Assert.Equal("a=zz", QuotedPrintable.Decode("a=zz", out soft));
			Assert.False(soft);
		}

		[Fact]
		public void Base64LineDecodes()
		{
			Assert.Equal("hello world", Base64Encoding.DecodeLine("aGVsbG8gd29ybGQ="));
		}

		[Fact]
		public void BNewsResumedAtALaterPartWritesItsBlocks()
		{
			// as TaskDownload's Deserialize recreates the decoder by name for the saved part
			Decoder decoder = Decoder.GetDecoderByName("bnews");
			DecoderFileInfo info = new DecoderFileInfo { PartIndex = 2, PartCount = 3 };
			decoder.Init(new string[] { "!" + new string(' ', 40), "<<EPST!>>" }, 0);
			Assert.True(decoder.FindStart(info));
			MemoryStream decoded = new MemoryStream();
			decoder.Decode(info, decoded);
			// The 40 characters after the leading "!" yield 40 decoded bytes.
			Assert.Equal(40, decoded.Length);
			Assert.Equal(1, decoded.ToArray()[0]);
		}

		[Fact]
		public void GaloisFieldMultiplyWrapsAndDivideInverts()
		{
			GaloisMath g = GaloisMath.G16;
			int product = g.Multiply(0x1234, 0xBEEF);
			Assert.Equal(0x1234, g.Divide(product, 0xBEEF));
			Assert.Equal(0, g.Multiply(0, 5));
			// Dividing by zero returns -1 instead of throwing.
			Assert.Equal(-1, g.Divide(5, 0));
			// The exponents 10 and 65525 add up to 65535, so their product is 1.
			Assert.Equal(1, g.Multiply(g.InverseLog(10), g.InverseLog(65535 - 10)));
		}

		[Fact]
		public void SubjectToTitleDropsStopWordsAndKeepsDashGroups()
		{
			Assert.Equal("Great Holiday Pictures - Beach",
				SubjectToTitle.Convert("[REQ] Great Holiday Pictures - - Beach yEnc (1/3)"));
			// A short subject keeps "yEnc" and has only its outer spaces trimmed.
			Assert.Equal("short yEnc", SubjectToTitle.Convert("  short yEnc "));
			Assert.Equal("Great Holiday Pictures", SubjectToTitle.Convert("- Great Holiday Pictures yEnc"));
		}
	}
}
