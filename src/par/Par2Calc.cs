/*
 * Abstract back end for the 16-bit Galois-field buffer and row operations, so implementations can
 * be swapped.
 */
using NntpApp.util;

namespace NntpApp.par {
	public abstract class Par2Calc {
		abstract public void Process(byte[] source, byte[] dest, int factor, int length);

		abstract public void SubtractMultipleFromRow(ushort[] srcRow, ushort[] dstRow, int width, int value);

		abstract public void DivideRowBy(ushort[] row, int width, int value);

		abstract public string Name { get; }
	}
}
