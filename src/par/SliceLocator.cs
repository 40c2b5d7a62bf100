/*
 * Hands out one mutable SliceInfo per slice number, created on first request, so every caller
 * asking for the same number works on the same record.
 */
using NntpApp.util;

namespace NntpApp.par
{
	public class SliceLocator
	{
		private Map<int, SliceInfo> sliceNumToInfo = new Map<int, SliceInfo>();
		
		public SliceLocator()
		{
		}

		public SliceInfo GetSlice(int sliceNum)
		{
			// A null result means no entry yet; a new record is stored before it is returned.
			SliceInfo slice = sliceNumToInfo[sliceNum];
			if (slice == null) {
				sliceNumToInfo[sliceNum] = slice = new SliceInfo();
				slice.SliceNum = sliceNum;
			}
			return slice;
		}

		/// <summary>
		/// A missing slice is read from its RecoverySlice, a present one from SrcPath; both are
		/// written to DstPath. RecoveryMatrixRow is set when the recovery matrix is built.
		/// </summary>
		public class SliceInfo
		{
			public int SliceNum;

			public bool Missing;

			public string SrcPath; // Source file
			public long SrcOffset;
			public long SrcLength;

			public string DstPath; // Save to file
			public long DstOffset;
			public long DstLength;

			public RecoverySlice RecoverySlice;

			public int RecoveryMatrixRow;
		}
	}
}
