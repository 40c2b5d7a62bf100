using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp.rar.cmdline;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// An "unrar" script first on the PATH prints what the real tool prints, so the parsing of
	/// its output and error lines is what is checked.
	/// </summary>
	public class UnRarExtractFilesTests : IDisposable
	{
		private readonly string binDir = TestEnv.NewTempDir();
		private readonly string path = Environment.GetEnvironmentVariable("PATH");

		/// <summary>
		/// The fake is first on the PATH only while this test runs.
		/// </summary>
		public UnRarExtractFilesTests()
		{
			TestEnv.Init();
			Environment.SetEnvironmentVariable("PATH", binDir + Path.PathSeparator + path);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("PATH", path);
		}

		private UnRarExtractFiles FakeUnrar(string stdout, string stderr)
		{
			string script = Path.Combine(binDir, "unrar");
			File.WriteAllText(script, "#!/bin/sh\nprintf '" + stdout + "'\nprintf '" + stderr + "' >&2\n");
			System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
			UnRarExtractFiles x = new UnRarExtractFiles();
			x.RarFile = "/tmp/none/movie.rar";
			x.TargetFolder = "/tmp/none/out";
			return x;
		}

		[Fact]
		public void AllOkIsSuccessAndReportsExtractedNames()
		{
			UnRarExtractFiles x = FakeUnrar("\\nUNRAR 6.21 freeware\\n\\nExtracting from /tmp/none/movie.rar\\n\\n"
				+ "Extracting  /tmp/none/out/movie.avi                      OK \\nAll OK\\n", "");
			List<string> names = new List<string>();
			x.Progress = delegate(string name) { names.Add(name); };

			Assert.True(x.Run());
			Assert.Equal(new[] { "/tmp/none/out/movie.avi" }, names);
		}

		[Fact]
		public void TotalErrorsLineIsFailure()
		{
			UnRarExtractFiles x = FakeUnrar("Extracting  /tmp/none/out/movie.avi     OK \\nTotal errors: 1\\n", "");
			Assert.False(x.Run());
		}

		[Fact]
		public void CrcErrorLineThrowsCrcFailed()
		{
			UnRarExtractFiles x = FakeUnrar("Extracting  /tmp/none/out/movie.avi\\n",
				"movie.avi - CRC failed\\n");
			UnRarError e = Assert.Throws<UnRarError>(() => x.Run());
			Assert.Equal(UnRarErrorCode.CrcFailed, e.ErrorCode);
		}
	}
}
