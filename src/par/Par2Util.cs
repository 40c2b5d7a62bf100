/*
 * Classifies file names as PAR2 or PAR1 recovery files, derives the base name that related files
 * share, reads a recovery set ID from either format, and renames files with a check afterwards.
 * GetBasename sends each name to the matching base-name routine. Each routine then funnels into
 * FixBasename, which trims spaces and strips a trailing "(NN)" counter and an incomplete-download
 * extension. GetRecoverySetID turns every failure into a null result. RenameFile wraps every
 * failure in RenameFileException.
 */
using System;
using System.IO;

using NntpApp.util;
using NntpApp.task;
using static NntpApp.par.Errors;

namespace NntpApp.par
{
	public class Par2Util
	{
		private Par2Util() {}

		public static bool IsPar2File(string path)
		{
			if (path == null)
				return false;
			path = FileNameUtil.RemoveIncomplete(path.ToLower());
			return path.ToLower().EndsWith(".par2");
		}

		public static bool IsPar1File(string path)
		{
			// The length guard keeps the three index reads below in range; for example "a.p01"
			// passes as a PAR1 volume because 'p' is followed by two digits.
			if (path == null || path.Length < 4)
				return false;
			if (path[path.Length - 4] != '.')
				return false;

			char ext1 = path[path.Length - 3];
			char ext2 = path[path.Length - 2];
			char ext3 = path[path.Length - 1];

			// .par
			if ((ext1 == 'p' || ext1 == 'P') && (ext2 == 'a' || ext2 == 'A') && (ext3 == 'r' || ext3 == 'R'))
				return true;

			// .pNN / .qNN
			if (ext1 == 'p' || ext1 == 'P' || ext1 == 'q' || ext1 == 'Q')
				return char.IsDigit(ext2) && char.IsDigit(ext3);

			return false;
		}

		public static bool IsParFile(string path)
		{
			return IsPar2File(path) || IsPar1File(path);
		}

		public static string GetPar2Basename(string filename)
		{
			filename = FileNameUtil.RemoveIncomplete(filename);
			// The extension test ignores case, but the substring keeps the caller's original
			// casing in the result.
			if (filename.ToLower().EndsWith(".par2"))
				filename = filename.Substring(0, filename.Length - ".par2".Length);

			int dot = filename.LastIndexOf('.');
			// Only the last dot-separated part is examined; it counts as a volume tag when it is
			// "vol" followed only by digits, '_', '-', '+' or spaces, so "name.vol03+04" becomes
			// "name".
			if (dot != -1 && IsVolNN(filename.Substring(dot + 1)))
				filename = filename.Substring(0, dot);

			return FixBasename(filename);
		}

		public static string GetPar1Basename(string filename)
		{
			filename = FileNameUtil.RemoveIncomplete(filename);
			// Drops the final four characters, the dot and the three-letter extension that
			// IsPar1File checks for.
			return FixBasename(filename.Substring(0, filename.Length - 4));
		}

		private static string FixBasename(string str)
		{
			str = str.Trim();
			str = RemoveNum(str);
			str = TaskDownloadUtil.RemoveIncompleteExtension(str);
			return str;
		}

		/// <summary>
		/// Removes a trailing "(NN)" from the name.
		/// </summary>
		private static string RemoveNum(string str)
		{
			if (!str.EndsWith(")"))
				return str;

			int open = str.LastIndexOf('(');
			if (open == -1)
				return str;

			// Everything between the parentheses must be a digit, so "name (2)" becomes "name"; an
			// empty "()" has nothing to check and is removed as well.
			for (int i = open + 1; i < str.Length - 1; i++) {
				if (!char.IsDigit(str, i))
					return str;
			}

			return str.Substring(0, open).Trim();
		}

		public static string GetBasename(string filename)
		{
			if (IsPar2File(filename))
				return GetPar2Basename(filename);
			if (IsPar1File(filename))
				return GetPar1Basename(filename);
			// Names that are not par files fall back to the file name without its extension.
			return FixBasename(FileNameUtil.GetFilenameWithoutExtension(filename));
		}

		private static bool IsVolNN(string str)
		{
			if (!str.ToLower().StartsWith("vol"))
				return false;

			str = str.Substring("vol".Length);
			foreach (char c in str) {
				if ("_-+0123456789 ".IndexOf(c) == -1)
					return false;
			}
			return true;
		}

		public static MD5Hash GetRecoverySetID(string parFile)
		{
			// Any exception from either reader is swallowed, so unreadable files give null just
			// like non-par names.
			try {
				if (IsPar2File(parFile))
					return Par2Reader.GetRecoverySetID(parFile);

				if (IsPar1File(parFile)) {
					Par1File par1 = Par1Reader.ReadFile(parFile, null);
					if (par1 != null)
						return par1.RecoverySetID;
				}
			} catch (Exception) {
			}
			return null;
		}

		public static void RenameFile(string srcFile, string dstFile)
		{
			// Only an exact match returns early; a change in case alone still goes on to the move.
			if (srcFile == dstFile)
				return;

			try {
				// Move an existing, different destination file out of the way
				if (string.Compare(srcFile, dstFile, true) != 0 && FileUtil.ExistsFile(dstFile)) {
					for (int i = 1; i < 1000; i++) {
						string backupFile = dstFile + "." + i;
						if (!FileUtil.ExistsFile(backupFile)) {
							RenameFile(dstFile, backupFile);
							break;
						}
					}
				}

				// The length is taken before the move so the destination can be checked afterwards
				// for existence and the same size.
				long length = new FileInfo(srcFile).Length;
				File.Move(srcFile, dstFile);

				if (!File.Exists(dstFile) || new FileInfo(dstFile).Length != length)
					throw new RenameFileException(srcFile);

			} catch (RenameFileException) {
				// Rethrown unchanged so it is not wrapped a second time by the general handler
				// below.
				throw;
			} catch (Exception ex) {
				throw new RenameFileException(srcFile, ex);
			}
		}
	}
}
