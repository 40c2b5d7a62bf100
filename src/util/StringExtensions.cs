using System.IO;

namespace NntpApp.util
{
	public static class StringExtensions
	{
		/// <summary>
		/// False for null and for the empty string.
		/// </summary>
		public static bool IsNotEmpty(this string s)
		{
			return !string.IsNullOrEmpty(s);
		}

		/// <summary>
		/// True if the path names an existing file (not a folder); false for null.
		/// </summary>
		public static bool ExistsFile(this string path)
		{
			return path != null && File.Exists(path);
		}
	}
}
