/*
 * Turns a filename taken from outside input into a usable local name. CheckFilename runs a fixed
 * chain: optional folder stripping, length capping at 250 characters with the extension kept,
 * character replacement, whitespace collapsing, and renaming of names with listed extensions or
 * reserved shell names. An empty result or any exception yields "file.dat".
 */
using System;
using System.Text;
using NntpApp.nntp;

namespace NntpApp.util
{
	public static class SecurityUtil
	{
		public const string EmptyFilename = "file.dat";

		const int MaxFilenameLen = 250;

		static string[] UnsafeExtensions = new string[] { ".shs", ".shb", ".mad", ".mam", ".pif", ".url", ".nfo" };
		static string[] UnsafeNames = new string[] { "desktop.ini", "desktop.htt", "thumbs.db" };

		public static string CheckFilename(string filename, bool removeFolder)
		{
			try
			{
				if (removeFolder)
					filename = GetFilenameWithoutFolder(filename);
				filename = CheckFilenameLength(filename);
				filename = RemoveUnsafeFilenameChars(filename);
				filename = RemoveAdditionalSpaces(filename);
				filename = DetectDangerousFilenames(filename);
				if (StringUtil.IsEmpty(filename))
					filename = EmptyFilename;

				return filename;
			}
			catch (Exception ex)
			{
				AppLog.Log("Error checking filename: '" + filename + "'", ex);
				return EmptyFilename;
			}
		}

		static string CheckFilenameLength(string filename)
		{
			if (filename.Length <= MaxFilenameLen)
				return filename;
			// A 260-character name ending in ".txt" has dotIndex 256, so start is 256 - 10 = 246
			// and the result is the first 246 characters plus ".txt", exactly 250. When the
			// extension alone is too long, start is not positive and the name is simply cut.
			int dotIndex = filename.LastIndexOf('.');
			if (dotIndex != -1)
			{
				int start = dotIndex + (MaxFilenameLen - filename.Length);
				if (start > 0)
					return filename.Substring(0, start) + filename.Substring(dotIndex);
			}
			return filename.Substring(0, MaxFilenameLen);
		}

		static string GetFilenameWithoutFolder(string filename)
		{
			// Scans from the end so only the part after the last slash or backslash is kept,
			// accepting both separator styles.
			for (int i = filename.Length - 1; i >= 0; i--)
				if (filename[i] == '\\' || filename[i] == '/')
					return filename.Substring(i + 1);
			return filename;
		}


		static string RemoveUnsafeFilenameChars(string filename)
		{
			StringBuilder str = new StringBuilder();
			for (int i = 0; i < filename.Length; i++)
			{
				char ch = filename[i];
				// A leading dot becomes an underscore unless the whole name is a short dot
				// extension such as ".pdf". Angle brackets are turned into parentheses before the
				// reserved-character check can see them.
				if (i == 0 && ch == '.')
				{
					if (!IsDotExtension(filename))
						ch = '_';
				}
				else if (i == 0 && ch == '-')
					ch = '_';
				else if (ch == '{' || ch == '[' || ch == '<') // more invalid chars
					ch = '(';
				else if (ch == '}' || ch == ']' || ch == '>')
					ch = ')';
				else if (ch == ':')
					ch = ' ';
				else if ("<>:\"?*|\\/".IndexOf(ch) != -1)
					ch = '_';
				else if (ch < ' ')
					ch = ' ';
				str.Append(ch);
			}

			return str.ToString();
		}

		static bool IsDotExtension(string filename)
		{
			//make ".pdf" valid

			if (!filename.StartsWith("."))
				return false;
			// Accepts only 2 to 10 characters: the dot plus one to nine ASCII letters or digits.
			if (filename.Length > 10 || filename.Length == 1)
				return false;
			for (int i = 1; i < filename.Length; i++)
				if (!IsAlphaNum(filename[i]))
					return false;
			return true;
		}

		static bool IsAlphaNum(char ch)
		{
			return (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9');
		}

		static string RemoveAdditionalSpaces(string filename)
		{
			// Trims, then reduces each run of whitespace to one space, so "a \t b" becomes "a b".
			filename = filename.Trim();

			StringBuilder str = new StringBuilder();
			bool waitingForSpace = false;
			foreach (char ch in filename)
			{
				if (char.IsWhiteSpace(ch))
				{
					if (waitingForSpace) // zwischen zwei nicht-spaces muß mind. einer sein
					{
						waitingForSpace = false;
						str.Append(' ');
						continue;
					}
					else
						continue; // the usual case: remove duplicate spaces
				}

				str.Append(ch);
				waitingForSpace = true;
			}

			return str.ToString();
		}

		static string DetectDangerousFilenames(string filename)
		{
			//possible malcious filenames:
			// .exe .scr .nfo .pif .zip
			// *.exe.txt
			// {...}.exe


			string extension = FileNameUtil.GetExtension(filename).ToLower();

			// A brace-wrapped extension longer than ten characters is removed, and the name before
			// it is checked again, so the result no longer carries it.
			if (extension.StartsWith("{") && extension.EndsWith("}") && extension.Length > 10)
				return DetectDangerousFilenames(FileNameUtil.GetFilenameWithoutExtension(filename));

			foreach (string ext in UnsafeExtensions)
				if (ext == extension)
				{
					filename = filename + ".txt";
					break;
				}

			string name = filename.ToLower();
			foreach (string found in UnsafeNames)
				if (found == name)
				{
					filename = filename + ".bak";
					break;
				}

			return filename;
		}
	}
}
