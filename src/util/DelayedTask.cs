using System;
using System.Collections.Generic;
using System.Threading;
using NntpApp.nntp;

namespace NntpApp.util
{
	/// <summary>
	/// The files that are saved through a DelayedTask; PlatformSpecific.GetDelayedSaveWait gives
	/// the delay of each.
	/// </summary>
	public enum DelayedSaveFile
	{
		ConfigFile,
		NewsgroupList,
		ArticleStatus,
		TransferList
	}

	/// <summary>
	/// Runs an action once, delayMs after Run; further Run calls while it is pending are merged
	/// into that one run. The action runs on a pool thread, never twice at the same time.
	/// ApplicationExit runs every pending action at once, and after it Run executes the action
	/// directly, so saves at exit are written before the program ends.
	/// </summary>
	public class DelayedTask
	{
		// Tasks scheduled and not yet run; also the lock of the scheduling state.
		static List<DelayedTask> pending = new List<DelayedTask>();
		static bool exiting;

		int delayMs;
		ThreadStart action;
		Timer timer;
		object runLock = new object();

		public DelayedTask(int delayMs, ThreadStart action)
		{
			this.delayMs = delayMs;
			this.action = action;
			this.timer = new Timer(OnTimer);
		}

		public void Run()
		{
			lock (pending)
			{
				if (!exiting)
				{
					if (!pending.Contains(this))
					{
						pending.Add(this);
						timer.Change(delayMs, Timeout.Infinite);
					}
					return;
				}
			}
			Execute();
		}

		/// <summary>
		/// Cancels the pending run; a run already under way is not stopped.
		/// </summary>
		public void Abort()
		{
			lock (pending)
			{
				pending.Remove(this);
				timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		public static void ApplicationExit()
		{
			List<DelayedTask> tasks;
			lock (pending)
			{
				exiting = true;
				tasks = new List<DelayedTask>(pending);
				pending.Clear();
				foreach (DelayedTask task in tasks)
					task.timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
			foreach (DelayedTask task in tasks)
				task.Execute();
		}

		void OnTimer(object state)
		{
			lock (pending)
			{
				// Aborted or taken over by ApplicationExit meanwhile.
				if (!pending.Remove(this))
					return;
			}
			Execute();
		}

		void Execute()
		{
			lock (runLock)
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					AppLog.Log(e);
				}
			}
		}
	}
}
