/*
 * Turns a ".tmp" download path into its final name, optionally inserting the incomplete marker
 * before the extension, and detects or removes that marker in a path.
 */
using System;
using NntpApp.util;
using NntpApp;

namespace NntpApp.task
{
	public class TaskDownloadUtil
	{
		private const string IncompleteExtension = ".(incomplete)";
		
		private TaskDownloadUtil()
		{
		}
		
		public static string GetWithoutTmp(string path)
		{
			if (path.EndsWith(".tmp"))
				path = path.Substring(0, path.Length - ".tmp".Length);

			return path;
		}
		
		/// <summary>
		/// Example: "dir\movie.avi.tmp" marked incomplete becomes "movie.(incomplete).avi"; a name
		/// with no dot gets the marker at its end. The folder and name then go through
		/// FileNameUtil.MakeUnique.
		/// </summary>
		public static string GetFinalPath(string path, bool incomplete)
		{
			path = GetWithoutTmp(path);

			string[] parts = FileNameUtil.SplitFolderFilename(path);
			string folder = parts[0];
			string filename = parts[1];

			if (incomplete)
			{
				// insert before extension
				int i = filename.LastIndexOf('.');
				if (i != -1)
					filename = filename.Substring(0, i) + IncompleteExtension + 
						filename.Substring(i);
				else
					filename += IncompleteExtension;
			}
			
			return FileNameUtil.MakeUnique(folder, filename);
		}
		
		/// <summary>
		/// If the move throws, the original path is returned, so the caller keeps the ".tmp" name.
		/// </summary>
		public static string RenameFinal(string path, bool incomplete)
		{
			if (!path.EndsWith(".tmp") && !incomplete)
				return path;

			string newPath = GetFinalPath(path, incomplete);
			try
			{
				System.IO.File.Move(path, newPath);
				return newPath;
			}
			catch
			{
				return path;
			}
		}

		public static bool IsIncompleteFile(string path)
		{
			if (path == null)
				return false;
				
			int i = path.LastIndexOf(IncompleteExtension);
			if (i == -1)
				return false;

			// The marker counts only when no backslash follows it, that is, when it is in the last
			// path segment: "d\a.(incomplete).zip" is true, but "d\x.(incomplete)\a.zip" is false.
			for (int j = i; j < path.Length; j++)
				if (path[j] == '\\')
					return false;

			return true;
		}
		
		public static string RemoveIncompleteExtension(string path)
		{
			if (IsIncompleteFile(path))
			{
				int i = path.LastIndexOf(IncompleteExtension);
				if (i != -1)					
					path = path.Substring(0, i) + path.Substring(i + 
						IncompleteExtension.Length);
			}
			
			return path;
		}
	}
}
