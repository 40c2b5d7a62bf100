/*
 * Cross-checks the platform-specific Par2Calc against the managed one and times both. Each test
 * reseeds the generator with 12345, runs 50,000 rounds on 4096-element buffers, feeds identical
 * inputs to both implementations, sums wall-clock seconds per implementation, and stops at the
 * first differing element with a message naming the factor.
 */
using System;
using NntpApp.util;

namespace NntpApp.par {
	public class Par2CalcTest {
		Random rnd = new Random();

		public Par2CalcTest() { }

		/// <summary>
		/// A fixed seed gives every run and every test the same sequence, so a failing factor can
		/// be reproduced.
		/// </summary>
		void ResetRandom() {
			this.rnd = new Random(12345);
		}

		void TestProcess(Par2Calc implA, Par2Calc implB) {
			ResetRandom();
			double cntA = 0, cntB = 0;
			byte[] source = new byte[4 * 1024];
			byte[] targetA = new byte[4 * 1024], targetB = new byte[4 * 1024];
			// Both targets are cleared each round because Process XORs into its destination rather
			// than overwriting it.
			for (int c = 0; c < 50000; c++) {
				//prepare random data 
				for (int i = 0; i < source.Length; i++)
					source[i] = (byte)rnd.Next(256);
				int factor = rnd.Next(65536);
				Array.Clear(targetA, 0, targetA.Length);
				Array.Clear(targetB, 0, targetB.Length);
				//run test
				DateTime startA = DateTime.Now;
				implA.Process(source, targetA, factor, source.Length);
				// DateTime.Now is coarse for one call, so only the totals over all rounds are
				// meaningful.
				cntA += (DateTime.Now - startA).TotalSeconds;
				DateTime startB = DateTime.Now;
				implB.Process(source, targetB, factor, source.Length);
				cntB += (DateTime.Now - startB).TotalSeconds;
				//test result
				for (int i = 0; i < targetA.Length; i++)
					if (targetA[i] != targetB[i]) {
						Msg("Process failed! (" + implB.Name + ", factor: " + factor + ")");
						return;
					}
			}
			Msg("Process: " + implA.Name + ": " + cntA + ", " + implB.Name + ": " + cntB);
		}

		void TestDivide(Par2Calc implA, Par2Calc implB) {
			ResetRandom();
			double cntA = 0, cntB = 0;
			ushort[] targetA = new ushort[4 * 1024], targetB = new ushort[4 * 1024];
			for (int c = 0; c < 50000; c++) {
				//prepare random data 
				for (int i = 0; i < targetA.Length; i++)
					targetA[i] = targetB[i] = (ushort)rnd.Next(65536);
				// Next(65535)+1 yields 1 to 65535, excluding zero, which has no logarithm and
				// cannot be a divisor.
				int row1 = rnd.Next((1 << 16) - 1) + 1;
				//run test
				DateTime startA = DateTime.Now;
				implA.DivideRowBy(targetA, targetA.Length, row1);
				cntA += (DateTime.Now - startA).TotalSeconds;
				DateTime startB = DateTime.Now;
				implB.DivideRowBy(targetB, targetB.Length, row1);
				cntB += (DateTime.Now - startB).TotalSeconds;
				//test result
				for (int i = 0; i < targetA.Length; i++)
					if (targetA[i] != targetB[i]) {
						Msg("Divide failed! (" + implB.Name + ", factor: " + row1 + ")");
						return;
					}
			}
			Msg("Divide: " + implA.Name + ": " + cntA + ", " + implB.Name + ": " + cntB);
		}

		void TestSubtract(Par2Calc implA, Par2Calc implB) {
			ResetRandom();
			double cntA = 0, cntB = 0;
			int length = 4 * 1024;
			ushort[] source = new ushort[length];
			ushort[] targetA = new ushort[length], targetB = new ushort[length];
			for (int c = 0; c < 50000; c++) {
				//prepare random data 
				for (int i = 0; i < length; i++) {
					source[i] = (ushort)rnd.Next(65536);
					targetA[i] = targetB[i] = (ushort)rnd.Next(65536);
				}
				int row1 = rnd.Next((1 << 16) - 1) + 1;
				//run test
				DateTime startA = DateTime.Now;
				implA.SubtractMultipleFromRow(source, targetA, length, row1);
				cntA += (DateTime.Now - startA).TotalSeconds;
				DateTime startB = DateTime.Now;
				implB.SubtractMultipleFromRow(source, targetB, length, row1);
				cntB += (DateTime.Now - startB).TotalSeconds;
				//test result
				for (int i = 0; i < targetA.Length; i++)
					if (targetA[i] != targetB[i]) {
						Msg("Subtract failed! (" + implB.Name + ", factor: " + row1 + ")");
						return;
					}
			}
			Msg("Subtract: " + implA.Name + ": " + cntA + ", " + implB.Name + ": " + cntB);
		}

		void Msg(String msg) {
			Console.WriteLine(msg);
		}

		/// <summary>
		/// Exceptions from either implementation, such as a missing native library, are printed
		/// instead of propagating.
		/// </summary>
		public void RunTest() {
			//must be a constant value!
			this.rnd = new Random(12345);
			try {
				Par2Calc implA = new Par2CalcImplDotNet();
				Par2Calc implB = NntpApp.util.PlatformSpecific.Instance.GetPar2CalcImplementation();

				TestProcess(implA, implB);
				TestDivide(implA, implB);
				TestSubtract(implA, implB);
			} catch (Exception e) {
				Msg(e.ToString());
			}
		}
	}
}
