using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using NntpApp.util;

namespace NntpApp.nntp {

/*
	Wird beim Programmstart initialisiert.
	Das Laden geschieht dann in einem Thread im Hintergrund.

	Für Anzeigeliste wird verwendet:
	- Combination aus new (vom Download) und all (Voll-Scan)
	- Update wird jede Sekunde gemacht
	- GetNewFiles(): alle neu heruntergeladenen Dateien
*/
public class DownloadHistory {

	public static DownloadHistory Instance = new DownloadHistory();
	private DownloadHistory() {}
	private List<string> newFiles = new List<string>();
	private List<string> allFiles;
	private volatile LoadFilesThread loadingThread;
	private Object sync = new Object();
	private Object loadingSyncFinished = new Object();

	// --- public API calls

	public void Init() {
		AppEvents.FileDownloaded += FileDownloaded;
		// Content-changed messages come from this class itself after each scan step; rescanning on
		// them would loop forever.
		AppEvents.DownloadFolderChanged += delegate(DownloadFolderMessage message) {
			if(message != DownloadFolderMessage.DownloadFolderContentsChanged)
				Rescan();
		};
	}
	
	private void FileDownloaded(string path) {
		AddFile(path);
	}

	// called by download thread finishing a new file
	public void AddFile(string path) {
		if(PlatformSpecific.Instance.IgnoreFile(path))
			return;
			
		lock(sync) {
			if(allFiles != null)
				AddFileToList(allFiles, path);
			AddFileToList(newFiles, path);
		}
	}
	
	// returns a synchronisation object that can be locked to do list operations
	public Object GetSync() {
		return sync;
	}

	// actual new files (without scan)
	public List<string> GetNewFiles() {
		List<string> n;
		lock(sync) {
			n = new List<string>(newFiles);
		}
		if(AppConfig.Instance.GetFilterErotic())
			n = NntpUtil.RemoveEroticFiles(n);
		return n;
	}

	// wait until all files are enlisted (newly downloaded or scanned)
	public List<string> GetAllFiles(bool waitFinished) {
		// A negative span means no time limit in the overload below.
		return GetAllFiles(waitFinished, new TimeSpan(-1));
	}

	public List<string> GetAllFiles(bool waitFinished, TimeSpan maxWait) {
		lock(sync) {
			if(allFiles == null) {
				// Seeds the full list with files downloaded so far, so callers see them before the
				// scan sends its first result.
				allFiles = new List<string>(newFiles);
				loadingThread = new LoadFilesThread();
			}
		}
			
		if(waitFinished)
			if(maxWait.TotalSeconds <= 0)
				lock(loadingSyncFinished) {
					// Waits with no timeout; LoadFilesThread.SetFinished clears loadingThread and
					// pulses, and runs in a finally so it happens even when the scan fails.
					while(loadingThread != null) 
						Monitor.Wait(loadingSyncFinished);
				}
			else {
				DateTime endTime = DateTime.Now + maxWait;
				lock(loadingSyncFinished) {
					while(loadingThread != null) {
						TimeSpan t = endTime - DateTime.Now;
						if(t.TotalSeconds <= 0)
							break;
						// Waits only for the time still left, so spurious or early wakeups never
						// extend the total wait beyond maxWait.
						Monitor.Wait(loadingSyncFinished, t);
					}
				}
			}
			
		List<string> n;
		lock(sync) {
			n = new List<string>(allFiles);
		}
		if(AppConfig.Instance.GetFilterErotic())
			n = NntpUtil.RemoveEroticFiles(n);
		return n;
	}
	
	// scan all directories again
	public void Rescan() {
		lock(sync) {
			if(loadingThread != null) {
				loadingThread.Abort();
				loadingThread = null;
			}
			allFiles = null;
			newFiles.Clear();
			// Runs while holding sync; Monitor locks are reentrant, so the inner lock in
			// GetAllFiles does not block here.
			GetAllFiles(false);
		}
	}

	// remove single file from history
	public void Remove(string path) {
		lock(sync) {
			if(allFiles != null)
				RemoveFromList(allFiles, path);
			RemoveFromList(newFiles, path);
		}
	}

	// remove files from history
	public void Remove(List<string> files) {
		lock(sync) {
			if(allFiles != null)
				allFiles = RemoveAllFromList(allFiles, files);
			newFiles = RemoveAllFromList(newFiles, files);
		}
	}

	// --- list helper

	private static bool ListContainsFile(List<string> list, string file) {
		foreach(string f in list)
			if(String.Compare(f, file, true) == 0)
				return true;
		return false;
	}

	private static bool RemoveFromList(List<string> list, string file) {
		bool removed = false;
		// Removing a directory path also removes every file below it, e.g. "C:\dl" removes
		// "C:\dl\x.nzb"; this prefix test is case-sensitive, unlike the exact match.
		string dirPrefix = file + Path.DirectorySeparatorChar;
		for(int i = 0; i < list.Count; i++) {
			string f = list[i];
			if(String.Compare(f, file, true) == 0 || f.StartsWith(dirPrefix)) {
				list.RemoveAt(i);
				// Steps back so the element shifted into slot i is checked too.
				i--;
				removed = true;
			}
		}
		return removed;
	}

	private static void AddFileToList(List<string> list, string file) {
		for(int i = list.Count - 1; i >= 0; i--) {
			string prev = list[i];
			if(String.Compare(prev, file, true) == 0) {
				// Keeps one entry per case-insensitive path; on a match the ordinally greater
				// spelling wins, e.g. "a.TXT" vs "a.txt" keeps "a.txt".
				list[i] = prev.CompareTo(file) <= 0 ? file : prev;
				return;
			}
		}
		list.Add(file);
	}

	private static List<string> RemoveAllFromList(List<string> list, List<string> removeFiles) {
		foreach(string f in removeFiles)
			RemoveFromList(list, f);
		return list;
	}
	
	// --- internal class

	// Hintergrund-Thread, der das Laden des Download-Verzeichnisses tätigt.
	// Jede Sekunde wird die bisher gefundene Liste an die DownloadHistory gesendet.
	private class LoadFilesThread {
		private List<string> allFiles;	// local list of files
		private DateTime lastRefreshed;	// records time of last refresh event
		private Thread thread;
		public LoadFilesThread() {
			thread = ThreadUtil.StartThread("LoadFiles", new ThreadStart(Run));
		}
		public void Abort() {
			thread.Abort();
		}
		private void Run() {
			try {
				lastRefreshed = DateTime.Now;
				FillAllFiles();
				SendToDownloadHistory();
			}
			finally {
				SetFinished();
			}
		}
		private void SetFinished() {
			try {
				lock(DownloadHistory.Instance.loadingSyncFinished) {
					if(DownloadHistory.Instance.loadingThread == this)
						DownloadHistory.Instance.loadingThread = null;
					Monitor.PulseAll(DownloadHistory.Instance.loadingSyncFinished);
				}
			}
			catch(Exception x) {
				AppLog.Log(x);
			}
		}
		private void SendToDownloadHistory() {
			try {
				lock(DownloadHistory.Instance.sync) {
					foreach(string file in DownloadHistory.Instance.newFiles)
						AddFileToList(allFiles, file);
					// Replaces the shared list with a copy of the scan list, merged with files
					// downloaded meanwhile, so each partial send holds everything found so far.
					DownloadHistory.Instance.allFiles = new List<string>(allFiles);
				}
				AppEvents.FireDownloadFolderChanged(
					DownloadFolderMessage.DownloadFolderContentsChanged
				);
			}
			catch(Exception x) {
				AppLog.Log(x);
			}
		}
		private void FillAllFiles() {
			allFiles = new List<string>();
			try {
				FillAllFiles(AppConfig.Instance.GetDownloadFolder());
			}
			catch(Exception x) {
				AppLog.Log(x);
			}
		}
		private void FillAllFiles(string dir) 	{
			CheckRefresh();
			
			// wir wollen alle Dateien finden; wenn es Fehler gibt, normal ignorieren
			try {
				foreach(string path in Directory.GetFiles(dir))
					if(!PlatformSpecific.Instance.IgnoreFile(path))
						allFiles.Add(path);
			}
			catch(Exception x) {
				AppLog.Log(x);
			}
								
			try {
				foreach(string subdir in Directory.GetDirectories(dir))
					FillAllFiles(subdir);
			}
			catch(Exception x) {
				AppLog.Log(x);
			}
		}
		private void CheckRefresh() {
			// Sends partial results at most about once per second, checked only when entering a
			// directory.
			if((DateTime.Now - lastRefreshed).TotalSeconds > 1) {
				SendToDownloadHistory();					
				lastRefreshed = DateTime.Now;
			}
		}
	}
}

}
