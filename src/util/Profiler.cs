/*
 * Accumulates wall-clock time between consecutive Check calls on the same thread. Each Check
 * charges the time since the previous Check to the previous check's name. Per-thread state and
 * per-name totals live in separate maps, each guarded by its own lock. GetProfEntries returns a
 * snapshot list of the entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NntpApp.util {

	public class Profiler {

		public static readonly Profiler Instance = new Profiler();
		
		private Map<string, ProfEntry> entries = new Map<string, ProfEntry>();

		private Map<Thread, ThreadEntry> threads = new Map<Thread, ThreadEntry>();

		private class ThreadEntry {
			public string lastCheck;
			public long lastTime = DateTime.Now.Ticks;
		}

		/// <summary>
		/// Times are DateTime ticks of 100 ns. For example, Check("a") at tick 100 then Check("b")
		/// at tick 350 adds 250 to "a". The first Check on a thread only starts timing.
		/// </summary>
		public void Check(string name) {
			ThreadEntry threadEntry = GetThreadEntry();
			long now = DateTime.Now.Ticks;
			if (threadEntry.lastCheck != null) {
				AddProfEntry(threadEntry.lastCheck, now - threadEntry.lastTime);
			}
			threadEntry.lastCheck = name;
			threadEntry.lastTime = now;
		}

		/// <summary>
		/// Clearing threads also drops each thread's pending check, so timing restarts at that
		/// thread's next Check.
		/// </summary>
		public void Reset() {
			lock (entries) {
				entries.Clear();
			}
			lock (threads) {
				threads.Clear();
			}
		}

		private ThreadEntry GetThreadEntry() {
			Thread curThread = Thread.CurrentThread;
			ThreadEntry threadEntry;
			lock (threads) {
				threadEntry = threads[curThread];
				if (threadEntry == null) {
					threadEntry = new ThreadEntry();
					threads[curThread] = threadEntry;
				}
			}
			return threadEntry;
		}

		private void AddProfEntry(string name, long time) {
			lock (entries) {
				ProfEntry entry = entries[name];
				if (entry == null) {
					entry = new ProfEntry();
					entry.Name = name;
					entries[name] = entry;
				}
				lock (entry) {
					entry.TotalTime += time;
					entry.Calls++;
				} // lock entry
			} // lock entries
		}

		public class ProfEntry {
			public string Name;
			public long TotalTime;
			public long Calls;

			public double AverageTime {
				get {
					lock (this) {
						if (Calls == 0)
							return 0;
						return (double) TotalTime / Calls;
					} // lock this
				}
			}
		}

		public List<ProfEntry> GetProfEntries() {
			lock (entries) {
				return new List<ProfEntry>(entries.Values);
			}
		}
	}
}
