/*
 * Keeps a snapshot of a file's existence, length and last write time, taken at construction and
 * refreshed only by Update, so that IsChanged can tell whether the file now differs from it.
 */
using System;
using System.IO;

namespace NntpApp.par
{
	public class FileVersion
	{
		private string path;
		private bool exists;
		private long size;
		private DateTime modified;
		
		public FileVersion(string path)
		{
			this.path = path;
			Update();
		}
		
		public string Path {
			get { return path; }
		}
		
		public void Update()
		{
			try {
				if (File.Exists(path)) {
					FileInfo info = new FileInfo(path);
					size = info.Length;
					modified = info.LastWriteTime;
					exists = true;
				}
				else exists = false;
			}
			catch (Exception) {
				exists = false;
			}
		}
		
		public bool IsChanged()
		{
			try {
				if (File.Exists(path)) {
					if (!exists) return true;
					FileInfo info = new FileInfo(path);
					if (info.Length != size || info.LastWriteTime != modified) return true;
					return false;
				}
				else return exists;
			}
			catch (Exception) {
				// If the file cannot be checked, it counts as changed only when the snapshot said
				// it existed.
				return exists;
			}
		}
	}
}
