/*
 * File system helpers for reading and writing whole files, deleting files with fallbacks, checking
 * existence and creating folders. DeleteRecycleBin tries the platform recycle bin when configured
 * and falls back to Delete, which retries after clearing file attributes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using NntpApp.nntp;

namespace NntpApp.util {
	public static class FileUtil {
		
		public static string GetFileAsString(string path) {
			StreamReader reader = File.OpenText(path);
			try {
				StringBuilder sb = new StringBuilder();
				{
					char[] data = new char[4096];
					while (true) {
						int r = reader.ReadBlock(data, 0, data.Length);
						if (r <= 0) break; // EOF
						sb.Append(data,0,r);
					}
				}
				return sb.ToString();
			} finally {
				reader.Close();
			}
		}

		public static void SaveStringToFile(string str, string path) {
			SaveStringToFile(str, path, Encoding.Default);
		}

		public static void SaveStringToFile(string str, string path, Encoding encoding) {
			StreamWriter writer = new StreamWriter(path, false, encoding);
			try {
				writer.Write(str);
			} finally {
				writer.Close();
			}
		}

		/// <summary>
		/// Create truncates any existing file, so a null array leaves an empty file.
		/// </summary>
		public static void SaveBytesToFile(byte[] data, string path) {
			Stream stream = File.Create(path);
			try {
				if (data != null) stream.Write(data, 0, data.Length);
			} finally {
				stream.Close();
			}
		}

		public static byte[] GetFileAsByteArray(string path) {
			Stream stream = File.Open(path, 
				FileMode.Open, FileAccess.Read, 
				FileShare.Read);
			try {
				using (MemoryStream ms = new MemoryStream()) {
					StreamUtil.Copy(stream, ms);
					return ms.ToArray();
				}
			} finally {
				stream.Close();
			}
		}

		/// <summary>
		/// Returns true also when the file is already absent; if the first delete throws,
		/// attributes such as read-only are reset to Normal and the delete is tried once more.
		/// </summary>
		public static bool Delete(string file) {
			try {
				if (File.Exists(file)) File.Delete(file);
				return true;
			} catch {
				try {
					File.SetAttributes(file, FileAttributes.Normal);
					File.Delete(file);
					return true;
				} catch {
				}
			}
			return false;
		}

		public static bool DeleteRecycleBin(string file) {
			// An empty path or a file that is already gone counts as deleted.
			if (StringUtil.IsEmpty(file) || !ExistsFile(file)) return true;
			if (AppConfig.Instance.GetUseRecycleBin()) {
				try {
					if (PlatformSpecific.Instance.DeleteFileUsingRecycleBin(file)) {
						return true;
					}
				} catch (Exception x) {
					AppLog.Log(x);
				}
			}
			// Reached when the recycle bin is off, reports failure or throws, so the file is then
			// removed permanently.
			return Delete(file);
		}

		public static bool ExistsFile(string path) {
			try {
				if (StringUtil.IsEmpty(path)) return false;
				return File.Exists(path);
			} catch {
				// on linux we can get a SecurityException 
				// for unaccessable absoulte paths for example
				return false;
			}
		}

		public static bool CreateFolder(string path) {
			return PlatformSpecific.Instance.CreateDirectory(path);
		}

		public static bool CreateDownloadFolder(string path) {
			bool ok = CreateFolder(path);
			// A failure also notifies listeners that the download folder is no longer available.
			if (!ok) AppEvents.FireDownloadFolderChanged(DownloadFolderMessage.DownloadFolderBecameUnavailable);
			return ok;	
		}

		/// <summary>
		/// Keeps the input order; paths whose existence check throws are dropped just like missing
		/// ones.
		/// </summary>
		public static List<string> RemoveNonExistingFiles(List<string> files) {
			List<string> new_files = new List<string>();
			foreach (string file in files) {
				try {
					if (File.Exists(file)) new_files.Add(file);
				} catch {
				}
			}
			return new_files;
		}

		public static void CheckEmptyFolder(string file) {
			DeleteEmptyFoldersThread.Instance.AddEntry(file);
		}

		/// <summary>
		/// Entries in extensions must be lowercase and without a dot, because the file's extension
		/// is normalized that way before the exact comparison.
		/// </summary>
		public static bool IsAnyExtension(string file, string[] extensions) {
			if (file != null) {
				string ext = Path.GetExtension(file);
				if (StringUtil.IsNotEmpty(ext)) {
					if (ext.StartsWith(".")) ext = ext.Substring(1);
					ext = ext.ToLower();
					foreach (string e in extensions) if (e == ext) return true;
				}
			}
			return false;
		}
	}
}
