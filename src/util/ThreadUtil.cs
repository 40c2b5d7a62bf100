/*
 * Starts background threads through a wrapper and tracks them in a shared registry of threadList
 * plus optional stop callbacks, guarded by locking threadList. The wrapper logs start and finish
 * unless the name starts with "@". It logs exceptions and removes its thread from the registry on
 * exit. StopAllThreads calls each thread's stop callback once, then, after a five-second grace,
 * interrupts or aborts. It polls every 200 ms until the registry is empty or ten seconds pass.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using NntpApp.nntp;

namespace NntpApp.util
{
	public static class ThreadUtil
	{
		private static List<Thread> threadList = new List<Thread>();
		private static Dictionary<Thread, ThreadStop> threadStopFunction = new Dictionary<Thread, ThreadStop>();
		private static Dictionary<Thread, DateTime> stoppedThreads = new Dictionary<Thread, DateTime>();
		
		public static Thread StartThread(string name, ThreadStart run)
		{
			return StartThread(name, run, null);
		}
		
		public static Thread StartThread(string name, ThreadStart run, ThreadStop stop)
		{
			Thread thread = new Thread(WrapThread(name, run));
			if (name != null)
				thread.Name = name;
			thread.IsBackground = true;
			Program.SetLanguage(thread);
			// The thread is registered before Start, so the wrapper's removal on exit cannot
			// happen before the add.
			lock (threadList) {
				threadList.Add(thread);
				if (stop != null)
					threadStopFunction[thread] = stop;
			}
			thread.Start();
			return thread;
		}
		
		public static void StopAllThreads()
		{
			AppLog.Trace("app", "ThreadUtil.StopAllThreads");
			DateTime t0 = DateTime.Now;
			while (true) {
				List<Thread> list;
				lock (threadList) {
					list = new List<Thread>(threadList);
				}
				foreach (Thread thread in list) {
					try {
						AppLog.Log("thread: " + thread.Name + 
							" state: " + thread.ThreadState + 
							": going to stop... ");
						ThreadStop stop = null;
						lock (threadList) {
							if (threadStopFunction.ContainsKey(thread)) {
								stop = threadStopFunction[thread];
								// Setting the entry to null instead of removing it makes the
								// callback run only once. Later passes take the else branch and
								// fall back to Interrupt or Abort.
								threadStopFunction[thread] = null;
							}
						}
						if (stop != null) {
							AppLog.Trace("app", "stopping thread...");
							stop(thread);
							stoppedThreads[thread] = DateTime.Now;
						} else {
							if (stoppedThreads.ContainsKey(thread)) {
								// A thread whose callback has run gets five seconds to exit before
								// it is forced.
								if ((DateTime.Now - stoppedThreads[thread]).TotalSeconds < 5)
									continue;
								stoppedThreads.Remove(thread);
							}
							// Interrupt wakes a thread blocked in Sleep, Wait or Join. Any other
							// state gets Abort.
							if ((thread.ThreadState & ThreadState.WaitSleepJoin) != 0)
								thread.Interrupt();
							else
								thread.Abort();
						}
					} catch (Exception e) {
						AppLog.Log("Thread: " + thread.Name, e);
					}
				}
				lock (threadList) {
					if (threadList.Count == 0)
						break;
				}
				Thread.Sleep(200);
				if ((DateTime.Now - t0).TotalSeconds >= 10) {
					AppLog.Log("StopAllThreads timed out:");
					foreach (Thread thread in threadList)
						if (thread.IsAlive)
							AppLog.Log("thread still alive: " + thread.Name);
					break;
				}
			}
			AppLog.Trace("app", "ThreadUtil.StopAllThreads exit after " + 
				(DateTime.Now - t0).TotalMilliseconds + "ms");
		}

		private class StartThreadWrapper {
			string name;
			ThreadStart run;

			public StartThreadWrapper(string name, ThreadStart run)
			{
				this.name = name;
				this.run = run;
			}

			public void Run()
			{
				if (name != null && !name.StartsWith("@"))
					AppLog.Log("Thread started: " + name);
				try {
					run();
				} catch (ThreadAbortException) {
					// finish silently
				} catch (Exception e) {
					AppLog.Log(name, e);
				} finally {
					if (name != null && !name.StartsWith("@"))
						AppLog.Log("Thread finished: " + name);
					// This removal is what lets StopAllThreads see the registry empty. For threads
					// wrapped but not started through StartThread, the removals find nothing.
					lock (threadList) {
						Thread thread = Thread.CurrentThread;
						threadList.Remove(thread);
						threadStopFunction.Remove(thread);
					}
				}
			}
		}

		public static ThreadStart WrapThread(ThreadStart run)
		{
			return WrapThread(null, run);
		}
		
		public static ThreadStart WrapThread(string name, ThreadStart run)
		{
			return new ThreadStart(new StartThreadWrapper(name, run).Run);
		}

		public static Thread FindThread(int id)
		{
			lock (threadList) {
				// Only registered threads are searched; any other id gives null.
				foreach (Thread thr in threadList)
					if (thr.ManagedThreadId == id)
						return thr;
			}
			return null;
		}
	}
}
