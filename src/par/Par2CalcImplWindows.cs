/*
 * Forwards the Par2Calc operations to the native Par2Calc.dll library through P/Invoke, passing
 * the caller's arrays directly to native code; Name labels this back end in test output.
 */
using System.Runtime.InteropServices;

namespace NntpApp.par {
	/// <summary>
	/// Windows (assembler) implementation
	/// </summary>
	public class Par2CalcImplWindows : Par2Calc {
		[DllImport("Par2Calc.dll")]
		static extern void Par2Init();

		[DllImport("Par2Calc.dll")]
		static extern int Par2Version();

		[DllImport("Par2Calc.dll")]
		static extern void Par2Process(byte[] source, byte[] dest, int factor, int length);

		[DllImport("Par2Calc.dll")]
		static extern void Par2SubtractMultipleFromRow(ushort[] srcRow, ushort[] dstRow, int width, int value);

		[DllImport("Par2Calc.dll")]
		static extern void Par2DivideRowBy(ushort[] row, int width, int value);

		/// <summary>
		/// Par2Init runs in the constructor so the native side is set up before any arithmetic call
		/// reaches it.
		/// </summary>
		public Par2CalcImplWindows() {
			Par2Init();
		}

		public override string Name {
			get {
				return "x86 Windows";
			}
		}

		/**
		 * Main routines
		 */
		public override void Process(byte[] source, byte[] dest, int factor, int length) {
			Par2Process(source, dest, factor, length);
		}


		public override void SubtractMultipleFromRow(ushort[] srcRow, ushort[] dstRow, int width, int value) {
			Par2SubtractMultipleFromRow(srcRow, dstRow, width, value);
		}

		public override void DivideRowBy(ushort[] row, int width, int value) {
			Par2DivideRowBy(row, width, value);
		}
	}
}
