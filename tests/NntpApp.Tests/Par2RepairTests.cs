using System;
using System.Diagnostics;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.autodl;
using NntpApp.par;
using NntpApp.util;
using Xunit;

namespace NntpApp.Tests
{
	/// <summary>
	/// The program state the par, verify and post-processing classes read: config folder,
	/// platform, config with an empty download folder, and the string tables.
	/// </summary>
	public class Par2RepairTests
	{
		[Fact]
		public void RepairRestoresDamagedAndMissingFile()
		{
			TestEnv.Init();
			string dir = TestEnv.NewTempDir();
			Random rnd = new Random(7);
			byte[] a = new byte[20000], b = new byte[30000];
			rnd.NextBytes(a);
			rnd.NextBytes(b);
			File.WriteAllBytes(Path.Combine(dir, "a.bin"), a);
			File.WriteAllBytes(Path.Combine(dir, "b.bin"), b);
			ProcessStartInfo psi = new ProcessStartInfo("par2", "create -q -s4000 -c12 set.par2 a.bin b.bin");
			psi.WorkingDirectory = dir;
			psi.UseShellExecute = false;
			using (Process p = Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }

			byte[] damaged = (byte[])a.Clone();
			for (int i = 5000; i < 5100; i++) damaged[i] ^= 0xff;
			File.WriteAllBytes(Path.Combine(dir, "a.bin"), damaged);
			File.Delete(Path.Combine(dir, "b.bin"));

			// As DownloadTask drives it: scan, read the status, repair.
			Par2Repair repair = new Par2Repair(Path.Combine(dir, "set.par2"));
			ParRepairStatus status = new ParRepairStatus(repair);
			repair.InitialScan();
			Assert.Equal(RepairStatus.CanRepair, status.Status);

			Assert.Equal(RepairStatus.NoRepairNeeded, repair.Repair());
			Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "a.bin")));
			Assert.Equal(b, File.ReadAllBytes(Path.Combine(dir, "b.bin")));
		}
	}
}
