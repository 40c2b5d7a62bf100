/*
 * Computes 16-bit Galois-field arithmetic in managed code from log and antilog tables built once
 * in the constructor. Multiplication adds logs, division subtracts them, and Process uses four
 * byte-split product tables so each 16-bit word costs two lookups.
 */
namespace NntpApp.par {
	/// <summary>
	/// Pure .NET implementation
	/// </summary>
	public class Par2CalcImplDotNet : Par2Calc {

		public Par2CalcImplDotNet() {
			SetupLogTables();
			SetupMultiplyTables();
		}

		public override string Name {
			get {
				return ".NET";
			}
		}

		/**
		 * Common data
		 */

		const int NW = 1 << 16;
		ushort[] LogTable;
		/// <summary>
		/// Twice NW long so a sum of two logs, at most 2×(NW−2), indexes it without a modulo.
		/// </summary>
		ushort[] InverseLogTable;
		ushort[][] MultiplyLowLow;
		ushort[][] MultiplyLowHigh;
		ushort[][] MultiplyHighLow;
		ushort[][] MultiplyHighHigh;

		//we create our own multiplication tables for performance reasons
		void SetupLogTables() {
			int kPrimitivePolynomial = 69643;
			LogTable = new ushort[NW];
			InverseLogTable = new ushort[2 * NW];

			int b = 1;
			// Generates successive powers of 2: each step shifts left and, when bit 16 is set,
			// XORs in the polynomial to stay within 16 bits, giving NW−1 distinct nonzero
			// elements.
			for (int l = 0; l < NW - 1; ++l) {
				LogTable[b] = (ushort)l;
				InverseLogTable[l] = (ushort)b;
				b <<= 1;
				if ((b & NW) != 0) b ^= kPrimitivePolynomial;
			}
			for (int l = NW - 1; l < 2 * NW; ++l)
				InverseLogTable[l] = InverseLogTable[l % (NW - 1)];
		}

		int Multiply(int a, int b) {
			if (a == 0 || b == 0) return 0;
			return InverseLogTable[LogTable[a] + LogTable[b]];
		}

		int Divide(int a, int b) {
			if (a == 0 || b == 0) return 0;
			// log a − log b lies between −(NW−2) and NW−2; adding NW−1 keeps the index positive.
			return InverseLogTable[LogTable[a] - LogTable[b] + (NW - 1)];
		}

		void SetupMultiplyTables() {
			MultiplyLowLow = new ushort[256][];
			MultiplyLowHigh = new ushort[256][];
			MultiplyHighLow = new ushort[256][];
			MultiplyHighHigh = new ushort[256][];

			for (int t1 = 0; t1 < 256; ++t1) {
				MultiplyLowLow[t1] = new ushort[256];
				MultiplyLowHigh[t1] = new ushort[256];
				MultiplyHighLow[t1] = new ushort[256];
				MultiplyHighHigh[t1] = new ushort[256];
				for (int t2 = 0; t2 < 256; ++t2) {
					MultiplyLowLow[t1][t2] = (ushort)Multiply(t1, t2);
					MultiplyLowHigh[t1][t2] = (ushort)Multiply(t1, t2 << 8);
					MultiplyHighLow[t1][t2] = (ushort)Multiply(t1 << 8, t2);
					MultiplyHighHigh[t1][t2] = (ushort)Multiply(t1 << 8, t2 << 8);
				}
			}
		}

		/**
		 * Main routines
		 */

		public override void Process(byte[] source, byte[] dest, int factor, int length) {
			// Multiplication distributes over XOR, so factor × word splits into products of the
			// factor's bytes with the word's bytes; tL2 and tH2 combine both factor halves per
			// source byte.
			ushort[] tLL = MultiplyLowLow[factor & 255];
			ushort[] tHL = MultiplyHighLow[(factor >> 8) & 255];
			ushort[] tLH = MultiplyLowHigh[factor & 255];
			ushort[] tHH = MultiplyHighHigh[(factor >> 8) & 255];

			ushort[] tL2 = new ushort[256];
			ushort[] tH2 = new ushort[256];

			for (int i = 0; i < 256; ++i) {
				tL2[i] = (ushort)(tLL[i] ^ tHL[i]);
				tH2[i] = (ushort)(tLH[i] ^ tHH[i]);
			}

			// Words are little-endian byte pairs, so length must be even; products are XORed into
			// dest, accumulating.
			for (int index = 0; index < length; index += 2) {
				ushort r = (ushort)(tL2[source[index]] ^ tH2[source[index + 1]]);
				dest[index] ^= (byte)r;
				dest[index + 1] ^= (byte)(r >> 8);
			}
		}

		public override void SubtractMultipleFromRow(ushort[] srcRow, ushort[] dstRow, int width, int value) {
			value = LogTable[value];
			for (int column = 0; column < width; column++) {
				ushort v = srcRow[column];
				if (v != 0) {
					v = InverseLogTable[LogTable[v] + value];
					dstRow[column] ^= v;
				}
			}
		}

		public override void DivideRowBy(ushort[] row, int width, int value) {
			// Turns division into adding NW−1 − log(value), the same index Divide uses.
			value = -LogTable[value] + NW - 1;
			for (int c = 0; c < width; c++) {
				int v = row[c];
				if (v != 0)
					row[c] = InverseLogTable[LogTable[v] + value];
			}
		}
	}
}
