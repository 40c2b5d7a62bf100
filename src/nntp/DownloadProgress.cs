using System;
using NntpApp.util;

namespace NntpApp.nntp {

public class DownloadProgress {

	private static Object sync = new Object();
	private static long SumBytesDone = 0;
	private static long SumBytesTotal = 0;
	private static Map<string,ProgressEntry> Entries = new Map<string,ProgressEntry>();

	// - entry: siehe dort
	public delegate void ProgressHandler(ProgressEntry entry);
	public static event ProgressHandler Progress;
	
	// Holen/Anlegen eines Eintrags für einen Thread
	public static ProgressEntry GetEntry(string threadID) {
		return GetEntry(threadID, null, false);
	}

	/// <summary>
	/// When no thread ID is given the group name serves as key; with neither, there is no entry.
	/// </summary>
	public static ProgressEntry GetEntry(string threadID, string groupName, bool create) {
		if(threadID == null) {
			threadID = groupName;
			if(threadID == null)
				return null;
		}
		lock(sync) {
			ProgressEntry e = Entries[threadID];
			if(create && e == null) {
				e = new ProgressEntry();
				e.threadID = threadID;
				e.groupName = groupName;
				Entries[threadID] = e;
			}
			return e;
		}
	}
	
	// verbleibende Größe aller Downloads
	public static long GetSizeLeft() {
		lock(sync) {
			// Remaining bytes over all entries, updated at every EndUpdate.
			return SumBytesTotal - SumBytesDone;
		}
	}

	// Eine Eintrag für einen Thread zur Übermittlung des Fortschritts
	public class ProgressEntry {
		// --- identification of ProgressEntry
		public string groupName;						// Name der Group
		public string threadID;							// Identität des Threads
		// --- part of progress done by each thread
		public long BytesDone;							// Bytes done
		public long BytesTotal;							// Bytes total
		public int CountFiles;							// Anzahl der Dateien total
		public int CountActive;							// Anzahl davon aktive Downloads
		public int CountFinished;						// Anzahl beendete Downloads
		// --- result/notify of results
		public int Percent;								// percentage used for display
		public bool IsActive;							// any download active
		public bool IsFinished;							// all downloads finished
		private int oldCountFiles;						// last notified file count
		private long oldBytesDone;
		private long oldBytesTotal;
		// --- calculate sum of all progress overall
		public void BeginUpdate() {
			// A finished entry starts from zero at its next update; the totals then drop by its
			// old bytes in EndUpdate.
			if(IsFinished) {
				BytesDone = 0;
				BytesTotal = 0;
				CountFiles = 0;
				CountActive = 0;
				CountFinished = 0;
				IsFinished = false;
			}
			oldBytesDone = BytesDone;
			oldBytesTotal = BytesTotal;
		}
		public void EndUpdate() {
			// Integer percent; a zero or negative total counts as 0 so nothing is divided by zero.
			// Example: 250 of 1000 bytes gives 25.
			int newPercent = (int)(BytesTotal <= 0 ? 0 : BytesDone * 100 / BytesTotal);
			bool newActive = CountActive > 0;
			// Fires Progress only when percent, active state or file count changed, not for every
			// byte update.
			if(newPercent != Percent || newActive != IsActive || CountFiles != oldCountFiles) {
				Percent = newPercent;
				IsActive = newActive;
				oldCountFiles = CountFiles;
				// Finished when every counted file is done; with zero files this is already true.
				if(CountFinished >= CountFiles)
					IsFinished = true;
				if(Progress != null)
					Progress(this);
			}
			lock(sync) {
				// Adds only the change since BeginUpdate, so the totals stay the sum of all
				// entries. Example: 400 done before, 700 now, adds 300.
				SumBytesDone += BytesDone - oldBytesDone;
				SumBytesTotal += BytesTotal - oldBytesTotal;
			}
		}
	}
	
}

}
