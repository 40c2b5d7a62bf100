/*
 * String helpers for file names and paths: they split off folders and extensions, build unique
 * download names, and classify names as archive, image or dangerous types. Most of them work on
 * the raw string with LastIndexOf rather than on the file system. MakeUnique touches the disk and
 * GetFolder uses the path API. FixDownloadFilename chains several of these rules with UTF-8
 * detection and a security check to turn a received name into a stored one.
 */
using System;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.rar;
using NntpApp.task;

namespace NntpApp.util {
	public static class FileNameUtil {
		// taken from http://support.microsoft.com/default.aspx?scid=kb;en-us;854553#local

		private static string[] DANGEROUS_EXT = new string[] {
			"ad", "ade", "adp", "app", "asp", "bas", "bat",
			"cab", "chm", "class", "cmd", "cnf", "com", "cpl", "crt",
			"dll", "drv", "exe",
			"eml", "fxp", "hlp", "hta", "ini", "inf", "ins", "isp", 
			"inp", "jar", "js", "jse", "link", "lnk", "mda", "mdb", 
			"mde", "mdt", "mdw", "mdz", "mhtml",
			"msc", "msi", "msp", "mst", "ocx",
			"prf", "pcd", "pif",
			"reg", "shb", "scf", "scr", "sct", "shs", "sys",
			"url", "vb", "vbe", "vbs", "vsd", "vss", "vst", "vsw", "vsw", "vxd", 
			"wsc", "wsf", "wsh", "xnk"
		};


		/// <summary>
		/// The result keeps the dot: "movie.part1.rar" gives ".rar", and a name with no dot gives
		/// an empty string.
		/// </summary>
		public static string GetExtension(string filename) {
			int pos = filename.LastIndexOf('.');
			if (pos == -1) return string.Empty;
			return filename.Substring(pos).Trim();
		}

		/// <summary>
		/// The test extension may be given with or without its dot, and the comparison ignores
		/// case, so ("PIC.JPG", "jpg") is true.
		/// </summary>
		public static bool IsExtension(string filename, string testExt) {
			if (!testExt.StartsWith(".")) testExt = "."+testExt;
			string ext = GetExtension(filename);
			return ext.ToLower().Equals(testExt.ToLower());
		}


		public static string GetFilenameWithoutFolder(string path) {
			if (path != null) {
				int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
				if (pos != -1) return path.Substring(pos+1);
			}
			return path;
		}

		/// <summary>
		/// Scans backward and stops at the first directory separator, so a dot in a folder name is
		/// never taken: "dir.v2/readme" comes back unchanged, while "dir/a.tar.gz" gives
		/// "dir/a.tar".
		/// </summary>
		public static string GetFilenameWithoutExtension(string path) {
			if (path != null) {
				for (int i = path.Length - 1; i >= 0; i--) {
					char ch = path[i];
					if (ch == '.') return path.Substring(0,i);
					if (ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar) {
						break;
					}
				}
			}
			return path;
		}

		public static string GetFolder(string path) {
			try {
				if (StringUtil.IsEmpty(path)) return null;
				// handles path+filename and paths ending with xxx/
				return Path.GetDirectoryName(path);
			} catch(Exception x) {
				AppLog.Log(x);
				return null;
			}
		}

		/// <summary>
		/// "a.txt" with " (2)" gives "a (2).txt"; a name with no dot gets the insert plus ".dat"
		/// appended.
		/// </summary>
		public static string InsertBeforeExtension(string filename, string insertStr) {
			int pos = filename.LastIndexOf('.');
			if (pos == -1) return filename + insertStr + ".dat";
			return filename.Substring(0, pos) + insertStr + filename.Substring(pos);
		}

		/// <summary>
		/// Creates the folder if needed, then tries "name (2).ext" through "name (999).ext" and
		/// stops at the first path that does not exist yet.
		/// </summary>
		public static string MakeUnique(string folder, string filename) {
			if (!Directory.Exists(folder)) FileUtil.CreateFolder(folder);
			string path = Path.Combine(folder, filename);
			if (File.Exists(path)) {
				for (int i = 2;i < 1000;i++) {
					path = Path.Combine(folder, InsertBeforeExtension(filename, " ("+i+")"));
					if (!File.Exists(path)) break;
				}
			}
			return path;
		}

		/// <summary>
		/// The steps run in order: the .nfo check sees the name after %20 is replaced, and the
		/// empty-name fallback runs before the security check, so that check gets "unnamed" rather
		/// than an empty name.
		/// </summary>
		public static string FixDownloadFilename(string filename) {
			// Http NZB download
			filename = filename.Replace("%20"," ");
			// reformat into *.nfo.txt files
			if (IsExtension(filename, ".nfo")) filename = filename + ".txt";
			// some files lack the .jpg extension
			if (filename.IndexOf('.') == -1 && (filename.ToLower().EndsWith("jpg"))) filename = filename + ".jpg";
			// detect UTF8
			filename = par.AutoDetectUTF8.Convert(filename);
			if (filename.Length == 0) filename = "unnamed";
			// check for security
			filename = SecurityUtil.CheckFilename(filename, true);
			return filename;
		}

		/// <summary>
		/// A backslash is searched first and a slash only if there is none; the folder keeps its
		/// trailing separator, so "a/b.txt" gives { "a/", "b.txt" } and a bare name gives an empty
		/// folder.
		/// </summary>
		public static string[] SplitFolderFilename(string path) {
			int pos = path.LastIndexOf("\\");
			if (pos == -1) pos = path.LastIndexOf("/");
			if (pos == -1) return new string[] { string.Empty, path };
			string folder = path.Substring(0, pos+1);
			string filename = path.Substring(pos+1,path.Length-pos-1);
			return new string[] { folder, filename };
		}

		/// <summary>
		/// (aaa.rar, aaa.r01, aaa.r02, aaa.r98, aaa.r99, *.001, *.002 ...)
		/// </summary>
		public static bool IsArchiveFile(string filename) {
			if (filename == null) return false;
			filename = filename.ToLower();
			if (filename.EndsWith(".rar")) return true;
			// Matches a ".r" that starts exactly four characters from the end and is followed by
			// two digits, as in "x.r01".
			int rp = filename.LastIndexOf(".r");
			if (rp == (filename.Length-4)) {
				char d1 = filename[filename.Length-2];
				char d2 = filename[filename.Length-1];
				if (char.IsDigit(d1) && char.IsDigit(d2)) return true;
			}			
			if (JoinFileUtil.IsSplitFile(filename)) return true;
			return false;		
		}

		public static bool IsArchiveArticle(Article article) {
			if (article == null) return false;
			string subject = article.Subject.ToLower();
			int rp = subject.LastIndexOf(".rar");
			if (rp != -1) {
				rp+=".rar".Length;
				// aaa.rar or aaa.rar "bbb.rar" or aaa.rar "
				// aaa.rar.bin is incorrect 
				if (rp == subject.Length || !char.IsLetter(subject, rp)) {
					return true;
				}
			}
			// Reached when the .rar test did not return; two digits must follow ".r" directly, so
			// "x.r01" matches and "x.rtf" does not.
			rp = subject.LastIndexOf(".r");
			if (rp != -1) {
				rp+=".r".Length;
				//aaa.r01, aaa.r02, aaa.r98, aaa.r99, aaa.r001 etc
				if (rp < (subject.Length - 1) &&
					char.IsDigit(subject, rp) && 
					char.IsDigit(subject, rp+1)) return true;
			} 
			//for binsearch.info: .006 "File9.zip"
			for (int i=0;i<subject.Length-4;i++) {
				if (subject[i] == '.' && 
					char.IsDigit(subject, i+1) &&
					char.IsDigit(subject, i+2) &&
					char.IsDigit(subject, i+3) &&
					IsSeperator(subject[i+4])
					) return true;
			}
			//newsmax zip
			if (subject.IndexOf(".zip") != -1) return true;
			return false;
		}

		private static bool IsSeperator(char ch) {
			return ch == ' ' || ch == '"';
		}

		/// <summary>
		/// "jpg" is tested without its dot, so dotless names ending in jpg also count, like the
		/// ones FixDownloadFilename extends with .jpg.
		/// </summary>
		public static bool IsImageFile(string filename) {
			if (filename == null) return false;
			filename = filename.ToLower();
			return
				filename.EndsWith("jpg") ||
				filename.EndsWith(".jpeg") ||
				filename.EndsWith(".jpe") ||
				filename.EndsWith(".gif") ||
				filename.EndsWith(".png") ||
				filename.EndsWith(".bmp");
		}

		public static bool IsDangerousType(string filename) {
			// Only the last extension counts, so "a.exe.txt" is not flagged; the dot is removed
			// because the list holds bare extensions.
			string ext = GetExtension(filename).Trim().ToLower();
			if (ext.StartsWith(".")) ext = ext.Substring(1);
			foreach (string t in DANGEROUS_EXT) {
				if (ext.Equals(t)) return true;
			}
			return false;
		}

		public static string RemoveIncomplete(string path) {
			return TaskDownloadUtil.RemoveIncompleteExtension(path);
		}
	}
}
