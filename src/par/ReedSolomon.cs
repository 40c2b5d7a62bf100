/*
 * Rebuilds missing data slices with Reed-Solomon arithmetic over a Galois field. Repair counts the
 * missing slices and asks CreateRecoveryMatrix for a square matrix: identity rows for present
 * slices and exponent-based rows for missing ones. That matrix is inverted by Gauss-Jordan
 * elimination. Repair then feeds every slice (present data, or the recovery block assigned to a
 * missing one) into per-batch buffers scaled by the matrix coefficients, and writes the results.
 * Rejoin then copies present slices that must move. A single cached read stream and a single write
 * stream are shared by LoadSlice and SaveSlice and closed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NntpApp.util;
using NntpApp.task;
using static NntpApp.par.Errors;

namespace NntpApp.par
{
	public class ReedSolomon
	{
		/// <summary>
		/// The memory budget in megabytes for the repair buffers; GetBlocksPerIteration divides it
		/// by the slice size.
		/// </summary>
		private const long UsedMemoryForRepair = 70; // 70 MB.

		/// <summary>
		/// Chooses which recovery blocks stand in for missing slices, so each retry of matrix
		/// creation can try a different set.
		/// </summary>
		private Random rnd = new Random();
		private GaloisMath math;
		/// <summary>
		/// With 16-bit words, row operations and block processing go to the platform-specific
		/// par2calc; other word sizes use math one element at a time.
		/// </summary>
		private bool G16;
		private Par2Calc par2calc;
		private volatile bool cancel;

		private string loadFile;
		private Stream loadStream;
		private string saveFile;
		private Stream saveStream;

		public ReedSolomon(GaloisMath math)
		{
			this.math = math;
			this.G16 = math.WordSize == 16;
			if (G16)
				par2calc = PlatformSpecific.Instance.GetPar2CalcImplementation();
		}

		/// <summary>
		/// Works on left in place and returns the inverse. Returns null on a zero pivot, on
		/// cancellation, or when the final identity check fails. Progress runs 0–50 in the forward
		/// pass and 50–100 in the back pass.
		/// </summary>
		public Matrix InvertMatrix(Matrix left, ProgressStatus status)
		{
			if (!left.IsSquare)
				throw new Exception("Square matrix required.");

			int size = left.Width;

			// identity matrix of the same size as the left hand matrix
			Matrix identity = new Matrix(size, size);
			for (int i = 0; i < size; i++)
				identity.Set(i, i, 1);

			// perform elementary matrix row operations to turn the
			// left side of the augmented matrix into the identity
			// matrix, at which point the right side will be
			// transformed into the inverse

			for (int i = 0; i < size; i++)
			{
				// make all elements left of the diagonal in this row zero
				// and the diagonal element one
				for (int k = 0; k <= i; k++)
				{
					// Rows above i are already normalized with zeros left of their diagonal, so
					// subtracting value times row k clears entry (i,k) without disturbing earlier
					// columns.
					int value = left.Get(i, k);

					if (i == k)
					{
						if (value != 1)
						{
							// There is no row swapping, so a zero pivot ends the attempt;
							// CreateRecoveryMatrix then retries with other recovery blocks.
							if (value == 0)
								return null;

							DivideRowBy(left, i, value);
							DivideRowBy(identity, i, value);
						}
					}
					else if (0 != value)
					{
						SubtractMultipleFromRow(left, k, i, value);
						SubtractMultipleFromRow(identity, k, i, value);
					}
				}

				status.Percent = i * 50 / size;
				if (cancel)
					return null;
			}

			// Back substitution from the second-to-last row upward clears the entries right of the
			// diagonal, using rows below that are already reduced.
			for (int iPass = size - 2; iPass >= 0; iPass--)
			{
				for (int k = iPass + 1; k < size; k++)
				{
					int value = left.Get(iPass, k);

					if (0 != value)
					{
						SubtractMultipleFromRow(left, k, iPass, value);
						SubtractMultipleFromRow(identity, k, iPass, value);
					}
				}

				status.Percent = (size - iPass) * 50 / size + 50;
				if (cancel)
					return null;
			}

			// quicker verification step, because the matrix really should be
			// the identity matrix at this point
			for (int i = 0; i < size; i++)
			{
				for (int k = 0; k < size; k++)
				{
					if (left.Get(i, k) != ((i != k) ? 0 : 1))
						return null;
				}
			}

			status.Percent = 100;

			return identity;
		}
		
		private void DivideRowBy(Matrix m, int row, int value)
		{
			ushort[] r = m.GetRow(row);
			if (r == null)
				return;

			if (G16) {
				par2calc.DivideRowBy(r, m.Width, value);
			} else {
				for (int i = 0; i < r.Length; i++)
					r[i] = (ushort) math.Divide(r[i], value);
			}
		}

		private void SubtractMultipleFromRow(Matrix m, int srcRow, int dstRow, int value)
		{
			ushort[] src = m.GetRow(srcRow);
			ushort[] dst = m.GetRow(dstRow);
			if (dst == null || src == null)
				return;
			
			if (G16) {
				par2calc.SubtractMultipleFromRow(src, dst, m.Width, value);
			} else {
				for (int i = 0; i < src.Length; i++)
					dst[i] ^= (ushort) math.Multiply(src[i], value);
			}
		}

		public Matrix CreateRecoveryMatrix(SliceLocator locator, int numSlices, Map<int, RecoverySlice> recoveryExponents, ProgressStatus status)
		{
			status.Title = Resources.Instance["status_create_rs_matrix"];
			status.Percent = 0;

			// Up to five attempts are made, each with a fresh random choice of recovery blocks,
			// since one choice can give a singular matrix where another does not.
			for (int i = 0; i < 5; i++) {
				if (cancel)
					return null;

				Matrix m = TryCreateRecoveryMatrix(locator, numSlices, recoveryExponents, status);
				if (m != null)
					return m;
			}

			return null;
		}

		private Matrix TryCreateRecoveryMatrix(SliceLocator locator, int numSlices, Map<int, RecoverySlice> recoveryExponents, ProgressStatus status)
		{
			Matrix recoveryMatrix = new Matrix(numSlices, numSlices);

			status.Percent = 0;

			int numMissing = 0;
			for (int sliceNum = 0; sliceNum < numSlices; sliceNum++)
			{
				SliceLocator.SliceInfo slice = locator.GetSlice(sliceNum);
				if (slice.Missing)
					numMissing++;
			}

			List<RecoverySlice> exponents = SelectExponents(recoveryExponents, numMissing);

			int recExp = 0;
			Set<int> presentSlices = new Set<int>();

			for (int i = 0; i < numSlices; i++)
			{
				SliceLocator.SliceInfo slice = locator.GetSlice(i);

				if (slice.Missing) {
					// Missing slice i takes the next chosen recovery block. Its row holds the
					// coefficient of every data slice in that block, and the row index is stored
					// for Repair to look up later.
					RecoverySlice recoveryExponent = exponents[recExp++];

					for (int iCon = 0; iCon < numSlices; iCon++)
						recoveryMatrix.Set(i, iCon, (ushort) GetMatrixValue(iCon, recoveryExponent.Exponent));

					slice.RecoverySlice = recoveryExponent;
					slice.RecoveryMatrixRow = i;

				} else {
					// Diagonal matrix
					recoveryMatrix.Set(i, i, 1);
					presentSlices.Add(i);
				}
			}

			Matrix invertedRecoveryMatrix = InvertMatrix(recoveryMatrix, status);
			if (invertedRecoveryMatrix == null)
				return null;

			// Rows of present slices are deleted; Repair reads only the rows at the indices stored
			// for missing slices.
			foreach (int n in presentSlices)
				invertedRecoveryMatrix.DeleteRow(n);

			return invertedRecoveryMatrix;
		}

		private List<RecoverySlice> SelectExponents(Map<int, RecoverySlice> recoveryExponents, int numSelect)
		{
			List<RecoverySlice> selectedExps = new List<RecoverySlice>();
			List<RecoverySlice> remainingExps = new List<RecoverySlice>(recoveryExponents.Values);

			while (numSelect > 0) {
				// Each chosen block is removed from the pool, so no recovery block is used twice.
				RecoverySlice selected = remainingExps.Count == 1 ? remainingExps[0] : remainingExps[rnd.Next(remainingExps.Count)];
				selectedExps.Add(selected);
				remainingExps.Remove(selected);
				numSelect--;
			}
			return selectedExps;
		}

		private int GetMatrixValue(int sliceNum, int exponent)
		{
			if (G16) {
				// The coefficient is base^exponent, found as the inverse log of exponent ×
				// log(base) mod 2^w−1. For w=16 the base is a per-slice constant and the modulus
				// is 65535; for w=8 the base is sliceNum+1 and the modulus is 255. The long cast
				// keeps the product from overflowing.
				int lval = math.Log( Par2SliceConstants.Get(sliceNum) );
				int ival = (int) ((long)exponent * lval % 65535);
				return math.InverseLog( ival );

			} else {
				int lval = math.Log(sliceNum + 1);
				int ival = (int) ((long)exponent * lval % ((1 << math.WordSize) - 1));
				return math.InverseLog( ival );
			}
		}

		public bool Repair(SliceLocator locator, int numSlices, int sliceSize, Map<int, RecoverySlice> expToRecoverySlice,
			ProgressStatus status)
		{
			List<SliceLocator.SliceInfo> slicesReconstruct = new List<SliceLocator.SliceInfo>();
			for (int sliceNum = 0; sliceNum < numSlices; sliceNum++) {
				SliceLocator.SliceInfo slice = locator.GetSlice(sliceNum);
				if (slice.Missing)
					slicesReconstruct.Add(slice);
			}

			Matrix invertedMat = CreateRecoveryMatrix(locator, numSlices, expToRecoverySlice, status);
			if (invertedMat == null)
				return false;

			status.Title = Resources.Instance["status_recovery"];

			try
			{
				// Batch size is the smaller of the budget divided by slice size and the missing
				// count; with 1 MB slices the budget allows 70 buffers, so 3 missing slices gives
				// a batch of 3.
				int slicesPerIteration = Math.Min(GetBlocksPerIteration(sliceSize), slicesReconstruct.Count);

				byte[][] repairBlocks = new byte[slicesPerIteration][];
				for (int i = 0; i < slicesPerIteration; i++)
					repairBlocks[i] = new byte[sliceSize];
				
				byte[] sliceData = new byte[sliceSize];

				// This is ceiling division. Progress counts slice loads, numSlices per batch; for
				// example 100 missing slices in batches of 70 gives 2 iterations and 2 × numSlices
				// steps.
				int iterations = (slicesReconstruct.Count + slicesPerIteration - 1) / slicesPerIteration;
				int totalBytesDone = numSlices * iterations;
				int bytesDone = 0;

				foreach (List<SliceLocator.SliceInfo> batch in ListUtil.Split(slicesReconstruct, slicesPerIteration))
				{
					for (int i = 0; i < batch.Count; i++)
						Array.Clear(repairBlocks[i], 0, repairBlocks[i].Length);

					for (int i = 0; i < numSlices; i++)
					{
						// Each input slice is read once per batch and folded into every buffer of
						// that batch.
						LoadSlice(locator.GetSlice(i), sliceData);

						for (int iReconstruct = 0; iReconstruct < batch.Count; iReconstruct++)
						{
							SliceLocator.SliceInfo slice = batch[iReconstruct];

							// The coefficient from the missing slice's row at column i gives how
							// much input slice i contributes to it.
							int factor = invertedMat.Get(slice.RecoveryMatrixRow, i);

							ProcessData(sliceData, repairBlocks[iReconstruct], factor, sliceSize);
						}

						bytesDone++;
						status.Percent = bytesDone * 100 / totalBytesDone;
						if (cancel)
							return false;
					}

					for (int i = 0; i < batch.Count; i++)
					{
						SliceLocator.SliceInfo slice = batch[i];
						SaveSlice(repairBlocks[i], slice);
					}
				}
			}
			finally
			{
				status.Percent = 100;
				// Runs on success, cancellation and errors alike, so streams never stay open;
				// closing the write stream can itself throw WriteFileException.
				CloseFiles();
			}

			// Present slices are relocated only after all missing data has been written.
			Rejoin(locator, numSlices, sliceSize, status);

			return true;
		}

		public void Rejoin(SliceLocator locator, int numSlices, int sliceSize, ProgressStatus status)
		{
			List<SliceLocator.SliceInfo> slicesRejoin = new List<SliceLocator.SliceInfo>();
			for (int sliceNum = 0; sliceNum < numSlices; sliceNum++) {
				SliceLocator.SliceInfo slice = locator.GetSlice(sliceNum);
				if (NeedRejoinSlice(slice))
					slicesRejoin.Add(slice);
			}
			if (slicesRejoin.Count == 0)
				return;

			status.Title = Resources.Instance.GetString("status_rejoin");

			try
			{
				int bytesDone = 0;
				int bytesTotal = slicesRejoin.Count;

				byte[] sliceData = new byte[sliceSize];
				foreach (SliceLocator.SliceInfo slice in slicesRejoin) {
					LoadSlice(slice, sliceData);
					SaveSlice(sliceData, slice);
					bytesDone++;
					status.Percent = bytesDone * 100 / bytesTotal;
				}

				status.Percent = 100;
			}
			finally
			{
				CloseFiles();
			}
		}

		private bool NeedRejoinSlice(SliceLocator.SliceInfo slice)
		{
			if (slice.Missing)
				return false;
			// A case-insensitive path match at the same offset means the slice is already in place
			// and needs no copy.
			if (string.Compare(slice.SrcPath, slice.DstPath, true) == 0 && slice.SrcOffset == slice.DstOffset)
				return false;
			return true;
		}

		private void ProcessData(byte[] source, byte[] dest, int factor, int sliceSize)
		{
			// A zero coefficient adds nothing, so the block is skipped.
			if (factor == 0)
				return;

			if (G16) {
				par2calc.Process(source, dest, factor, sliceSize);

			} else {
				// Builds a 256-entry table of products with factor for every byte value, then
				// XOR-accumulates table lookups into dest.
				byte[] lookup = new byte[256];
				for (int i = 0; i < 256; i++)
					lookup[i] = (byte) math.Multiply(i, factor);

				int n = dest.Length;
				for (int i = 0; i < n; i++)
					dest[i] ^= lookup[source[i]];
			}
		}

		private void LoadSlice(SliceLocator.SliceInfo slice, byte[] sliceData)
		{
			string path;
			long off;
			long len;
			if (slice.Missing) {
				path = slice.RecoverySlice.Par2File;
				off  = slice.RecoverySlice.DataOffset;
				len  = slice.RecoverySlice.DataLength;
			} else {
				path = slice.SrcPath;
				off  = slice.SrcOffset;
				len  = slice.SrcLength;
			}

			try {
				// The read stream stays open while consecutive slices come from the same file,
				// which avoids reopening it for each slice.
				if (loadFile != path) {
					CloseLoadFile();
					loadStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					loadFile = path;
				}

				loadStream.Seek(off, SeekOrigin.Begin);

				ReadAllFromStream(loadStream, sliceData, 0, (int) len);

				// Zero-pads slices shorter than sliceSize so the arithmetic always works on
				// full-size blocks.
				for (int i = (int)len; i < sliceData.Length; i++)
					sliceData[i] = 0;
			} catch (Exception ex) {
				throw new ReadFileException(path, ex);
			}
		}

		private void CloseFiles()
		{
			CloseLoadFile();
			CloseSaveFile();
		}

		private void CloseLoadFile()
		{
			if (loadStream != null) {
				try {
					loadStream.Close();
				} catch (Exception) {
				}
			}
			loadStream = null;
			loadFile = null;
		}

		private void CloseSaveFile()
		{
			// The fields are cleared before Close, so a failing Close leaves no stale stream
			// behind; the error is reported with the file name.
			Stream s = saveStream;
			string f = saveFile;
			saveStream = null;
			saveFile = null;
			if (s != null) {
				try {
					s.Close();
				} catch (Exception ex) {
					throw new WriteFileException(f, ex);
				}
			}
		}

		private void SaveSlice(byte[] sliceData, SliceLocator.SliceInfo slice)
		{
			string path = slice.DstPath;

			try {
				if (saveFile != path) {
					CloseSaveFile();
					// OpenOrCreate lets a missing target file be created. The write is capped at
					// DstLength, so zero padding past the slice's real length is not written.
					saveStream = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
					saveFile = path;
				}

			saveStream.Seek(slice.DstOffset, SeekOrigin.Begin);
			saveStream.Write(sliceData, 0, Math.Min((int) slice.DstLength, sliceData.Length));

			} catch (Exception ex) {
				throw new WriteFileException(path, ex);
			}
		}

		private static void ReadAllFromStream(Stream stream, byte[] buf, int off, int len)
		{
			// Read may return fewer bytes than asked, so the loop continues until the range is
			// filled. An early end of stream throws, and LoadSlice reports it as
			// ReadFileException.
			while (len > 0) {
				int r = stream.Read(buf, off, len);
				if (r <= 0) // EOF
					throw new EndOfStreamException();

				off += r;
				len -= r;
			}
		}

		private int GetBlocksPerIteration(int sliceSize)
		{
			// At least one slice per batch, even when a single slice is larger than the budget.
			return (int) Math.Max(UsedMemoryForRepair * 1024 * 1024 / sliceSize, 1);
		}

		public void Stop()
		{
			// Can be called from another thread; the volatile flag is checked between rows and
			// between slices.
			cancel = true;
		}
	}
}
