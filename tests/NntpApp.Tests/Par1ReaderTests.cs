using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NntpApp.par;
using Xunit;

namespace NntpApp.Tests
{
	public class Par1ReaderTests
	{
		private static byte[] data = Encoding.ASCII.GetBytes("par one test data");

		/// <summary>
		/// A PAR 1.0 control file listing one recoverable file "a.bin": 96-byte header, then the
		/// file list; bytes 16-31 hold the MD5 of everything from byte 32 on.
		/// </summary>
		private static byte[] MakePar1()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			byte[] name = Encoding.Unicode.GetBytes("a.bin");
			MD5 md5 = MD5.Create();
			w.Write(Encoding.ASCII.GetBytes("PAR\0\0\0\0\0"));
			w.Write(0x00010000L);			// version
			w.Write(new byte[16]);			// control hash, set below
			w.Write(new byte[16]);			// set hash
			w.Write(0L);					// volume number 0 = the .par file
			w.Write(1L);					// number of files
			w.Write(96L);					// file list offset
			w.Write(56L + name.Length);		// file list size
			w.Write(0L);					// data offset
			w.Write(0L);					// data size
			w.Write(56L + name.Length);		// entry size
			w.Write(1L);					// status: recoverable
			w.Write((long)data.Length);
			w.Write(md5.ComputeHash(data));
			w.Write(md5.ComputeHash(data));	// hash of the first 16k
			w.Write(name);
			byte[] par = ms.ToArray();
			Array.Copy(md5.ComputeHash(par, 32, par.Length - 32), 0, par, 16, 16);
			return par;
		}

		[Fact]
		public void ReadsFileList()
		{
			string file = Path.Combine(TestEnv.NewTempDir(), "set.par");
			File.WriteAllBytes(file, MakePar1());

			Par1File par = Par1Reader.ReadFile(file, null);
			Assert.NotNull(par);
			FileDescription desc = Assert.Single(par.FileDescriptions);
			Assert.Equal("a.bin", desc.FileName);
			Assert.Equal(data.Length, desc.FileLength);
			Assert.Equal(new MD5Hash(MD5.Create().ComputeHash(data)), desc.FileHash);
			Assert.True(desc.IsRecoverable);
		}

		[Fact]
		public void RejectsFileWithWrongControlHash()
		{
			byte[] par = MakePar1();
			par[par.Length - 1] ^= 1;
			string file = Path.Combine(TestEnv.NewTempDir(), "set.par");
			File.WriteAllBytes(file, par);

			Assert.Null(Par1Reader.ReadFile(file, null));
		}
	}
}
