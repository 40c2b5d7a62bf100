using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NntpApp.nntp.codec;
using NntpApp.nntp.verify;
using Xunit;
using Decoder = NntpApp.nntp.codec.Decoder;

namespace NntpApp.Tests
{
	public class YEncTests
	{
		/// <summary>
		/// Apart from the tests: Mono runs the type initializers of a method's classes as it
		/// compiles it, and they need the resources TestEnv loads.
		/// </summary>
		public YEncTests()
		{
			TestEnv.Init();
		}

		/// <summary>
		/// Lines of one posted part as the NNTP reader hands them on: CRLF split, bytes as
		/// Latin-1 chars, leading ".." unstuffed.
		/// </summary>
		private static string[] ArticleLines(YEncEncoder enc, int part)
		{
			MemoryStream ms = new MemoryStream();
			enc.Encode(part, ms);
			List<string> lines = new List<string>();
			foreach (string line in Encoding.GetEncoding("iso-8859-1").GetString(ms.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None))
				lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
			return lines.ToArray();
		}

		[Fact]
		public void MultiPartDecodesToOriginalWithMatchingPartCrc()
		{
			byte[] data = new byte[1000];
			for (int i = 0; i < data.Length; i++) data[i] = (byte)(i * 7);   // all byte values, also the escaped ones
			string src = Path.Combine(TestEnv.NewTempDir(), "data.bin");
			File.WriteAllBytes(src, data);
			YEncEncoder enc = new YEncEncoder(src);
			enc.SetLinesPerPart(3);
			Assert.Equal(3, enc.GetNumberOfParts());

			byte[] joined = new byte[data.Length];
			for (int part = 1; part <= 3; part++)
			{
				DecoderFileInfo info = new DecoderFileInfo();
				Decoder decoder = Decoder.FindDecoder(ArticleLines(enc, part), info);
				Assert.IsType<YEnc>(decoder);
				MemoryStream decoded = new MemoryStream();
				decoder.Decode(info, decoded);
				byte[] bytes = decoded.ToArray();
				Assert.Equal("data.bin", info.FileName);
				Assert.Equal(part, info.PartIndex);
				Assert.Equal(info.PartSize, bytes.Length);

				CRC32 crc = new CRC32();
				crc.Update(bytes, 0, bytes.Length);
				Assert.Equal(Convert.ToInt32(info.PartCrc, 16), crc.GetCRC());
				Array.Copy(bytes, 0, joined, info.PartFileOffset - 1, bytes.Length);
			}
			Assert.Equal(data, joined);
		}
	}
}
