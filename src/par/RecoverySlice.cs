/*
 * Points to one recovery block: its PAR2 file, its exponent and its data byte range.
 */
namespace NntpApp.par
{
	public class RecoverySlice
	{
		public string Par2File;
		
		public int Exponent;

		public long DataOffset;

		public long DataLength;
	}
}
