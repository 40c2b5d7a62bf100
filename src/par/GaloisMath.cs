/*
 * Multiplies and divides words of 4, 8 or 16 bits in a finite field, using log and antilog tables
 * built once for each shared instance.
 */
namespace NntpApp.par
{
	public class GaloisMath
	{
		public static GaloisMath G4 = new GaloisMath(4);
		public static GaloisMath G8 = new GaloisMath(8);
		public static GaloisMath G16 = new GaloisMath(16);
		
		private int w;
		private int NW;
		private int[] LogTable;
		private int[] InverseLogTable;
		
		private GaloisMath(int w)
		{
			this.w = w;
			this.NW = 1 << w;
			SetupLogTables(w);
		}
		
		public int WordSize {
			get { return w; }
		}
		
		public int InverseLog(int n)
		{
			return InverseLogTable[n];
		}

		public int Log(int n)
		{
			return LogTable[n];
		}
		
		public int Multiply(int a, int b)
		{
			if (a == 0 || b == 0) return 0;
			// Multiplying adds the two logs modulo NW - 1; in G4, Multiply(2, 2) adds logs 1 and
			// 1, and InverseLog(2) is 4.
			int c = LogTable[a] + LogTable[b];
			if (c >= NW - 1) c -= (NW - 1);
			return InverseLogTable[c];
		}
		
		public int Divide(int a, int b)
		{
			if (a == 0) return 0;
			if (b == 0) return -1;
			int c = LogTable[a] - LogTable[b];
			if (c < 0) c += NW - 1;
			return InverseLogTable[c];
		}
		
		private void SetupLogTables(int w)
		{
			int PP = 0;
			if (w == 4)  PP = 19;
			if (w == 8)  PP = 285; 
			if (w == 16)  PP = 69643; 
			
			int NW = 1 << w;
			LogTable = new int[NW];
			InverseLogTable = new int[NW];
			
			int b = 1;
			// Each step doubles b, and once b reaches bit w it XORs in PP to keep b below NW,
			// recording log and b as a pair in both tables.
			for (int log = 0; log < NW - 1; log++) { 
				LogTable[b] = log; 
				InverseLogTable[log] = b;
				b <<= 1;
				if ((b & NW) != 0) b ^= PP; 
			}
		}
	}
}
