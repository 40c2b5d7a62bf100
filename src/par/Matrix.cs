/*
 * Holds a height-by-width grid of 16-bit words as an array of row arrays.
 */
using System.Text;
using NntpApp.util;

namespace NntpApp.par
{
	public class Matrix
	{
		private int width;
		private int height;
		private ushort[][] rows;
		
		public Matrix(int height, int width)
		{
			this.height = height;
			this.width = width;
			rows = new ushort[height][];
			for (int i = 0; i < height; i++) rows[i] = new ushort[width];
		}
		
		public int Width {
			get { return width; }
		}
		
		public int Height {
			get { return height; }
		}
		
		public ushort Get(int i, int j)
		{
			return rows[i][j];
		}
		
		public void Set(int i, int j, ushort value)
		{
			rows[i][j] = value;
		}
		
		public ushort[] GetRow(int i)
		{
			// Returns the row array itself, so writes to it change the matrix.
			return rows[i];
		}
		
		public void DeleteRow(int row)
		{
			// After this the row is null, so Get, Set or Print on that row throws.
			rows[row] = null;
		}
		
		public void Print()
		{
			StringBuilder s = new StringBuilder();
			for (int i = 0; i < Height; i++) {
				for (int j = 0; j < Width; j++) {
					ushort v = Get(i, j);
					if (v == 0) continue;
					// Each nonzero entry is written as a Set call statement, so the dump can be
					// pasted back in as code.
					s.Append("m.Set(" + i + "," + j + ",  (ushort) " + v + ");\r\n");
				}
			}
			FileUtil.SaveStringToFile(s.ToString(), "c:\\matrix.txt");
		}
		
		public bool IsSquare {
			get { return Width == Height; }
		}
	}
}
