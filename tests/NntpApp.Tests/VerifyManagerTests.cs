/*
 * Writes small checksum lists next to test files and runs each listed entry through VerifyManager,
 * the way a downloaded set is checked against its .sfv or .md5 file. ListFiles parses the list,
 * and Verify compares each entry with the file of that name in the same folder.
 */
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp.verify;
using Xunit;

namespace NntpApp.Tests
{
	public class VerifyManagerTests
	{
		/// <summary>
		/// Apart from the tests: Mono runs the type initializers of a method's classes as it
		/// compiles it, and they need the resources TestEnv loads.
		/// </summary>
		public VerifyManagerTests()
		{
			TestEnv.Init();
		}

		/// <summary>
		/// Keys results by the listed file name; a name listed twice keeps only its last result.
		/// </summary>
		private static Dictionary<string, VerifyStatus> VerifyAll(string dir, string listFile, string content)
		{
			File.WriteAllText(Path.Combine(dir, listFile), content);
			Dictionary<string, VerifyStatus> result = new Dictionary<string, VerifyStatus>();
			foreach (VerifyFileInfo info in VerifyManager.ListFiles(Path.Combine(dir, listFile)))
				result[info.Filename] = VerifyManager.Verify(info, Path.Combine(dir, info.Filename));
			return result;
		}

		[Fact]
		public void SfvChecksCrc32()
		{
			string dir = TestEnv.NewTempDir();
			File.WriteAllText(Path.Combine(dir, "a.txt"), "123456789");
			File.WriteAllText(Path.Combine(dir, "b.txt"), "123456780");

			// CRC-32 of "123456789" is CBF43926.
			var r = VerifyAll(dir, "set.sfv", "; comment\r\nname checksum\r\na.txt CBF43926\r\nb.txt cbf43926\r\nc.txt cbf43926\r\n");
			Assert.Equal(VerifyStatus.Correct, r["a.txt"]);
			Assert.Equal(VerifyStatus.Damaged, r["b.txt"]);
			Assert.Equal(VerifyStatus.NotFound, r["c.txt"]);
		}

		[Fact]
		public void Md5ListChecksHash()
		{
			string dir = TestEnv.NewTempDir();
			File.WriteAllText(Path.Combine(dir, "a.txt"), "123456789");
			File.WriteAllText(Path.Combine(dir, "b.txt"), "123456780");

			// md5sum-style lines: hash, space, then "*" before the name; a.txt matches the listed
			// hash and b.txt, one byte off, does not.
			var r = VerifyAll(dir, "set.md5", "25f9e794323b453885f5181f1b624d0b *a.txt\n25f9e794323b453885f5181f1b624d0b *b.txt\n");
			Assert.Equal(VerifyStatus.Correct, r["a.txt"]);
			Assert.Equal(VerifyStatus.Damaged, r["b.txt"]);
		}
	}
}
