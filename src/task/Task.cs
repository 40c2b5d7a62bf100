/*
 * The base class for queued work. Each task gets a unique ID from a shared counter and tracks
 * status, timestamps, progress, pause and cancel flags, and raises events when these change.
 * RunInNewThread starts _Run on a new thread. _Run records the start time, calls the virtual Run
 * (which by default calls OnRun), reports exceptions through AppEvents.Error, and marks the task
 * finished. Nested comparers sort task lists by text, size, author, newsgroup or date.
 */
using System;
using System.Threading;

using NntpApp.util;
using NntpApp.nntp;
using NntpApp.nntp.autodl;
using NntpApp.nntp.upload;

namespace NntpApp.task
{
	public class Task
	{
		public void RunInNewThread()
		{
			ThreadUtil.StartThread("Task", new System.Threading.ThreadStart(_Run));
		}

		private void _Run()
		{
			DateStarted = DateTime.Now;
			try {
				Run();
			} catch (Exception ex) {
				// With DontSetFinished set, a normal finish leaves the status for the subclass to
				// set, but an exception still marks the task finished.
				if (DontSetFinished)
					SetFinished();
				AppEvents.Error(ex);
			} finally {
				if (!DontSetFinished)
					SetFinished();
			}
		}
		

		public enum StatusEnum
		{

			New = 0,
			Running = 1,
			Finished = 2,

		}

		public class SortQueueText : DelegateComparer<Task>
		{
			public override IComparable Get(Task task) { return task.QueueText; }
		}

		public class SortName : DelegateComparer<Task>
		{
			public override IComparable Get(Task task) { return task.QueueText; }
		}

		public class SortSize : DelegateComparer<Task>
		{
			/// <summary>
			/// Get2 supplies QueueText as a second key.
			/// </summary>
			public override IComparable Get(Task task) { return task.Size; }
			public override IComparable Get2(Task task) { return task.QueueText; }
		}

		public class SortAuthor : DelegateComparer<Task>
		{
			public override IComparable Get(Task task) { return task.Author; }
			public override IComparable Get2(Task task) { return task.QueueText; }
		}
		
		public class SortNewsgroup : DelegateComparer<Task>
		{
			public override IComparable Get(Task task) { return task.Newsgroup; }
			public override IComparable Get2(Task task) { return task.QueueText; }
		}

		public class SortDate : DelegateComparer<Task>
		{
			public override IComparable Get(Task task) { return task.Date; }
			public override IComparable Get2(Task task) { return task.QueueText; }
		}

		public delegate void ProgressChangedHandler(Task task);




		public long ID;

		public bool Persistent;


		private bool canceled;
		public bool CanBeCanceled = true;

		/// <summary>
		/// Starts at -1 until a size is assigned.
		/// </summary>
		private int size = -1;
		public bool CanBePaused = false;

		public event ThreadStart OnCanceled;
		public event ThreadStart OnPausedChanged;
		public event ProgressChangedHandler ProgressChanged;
	



		public StatusEnum Status = StatusEnum.New;

		public DateTime Date = DateTime.Now;

		public DateTime DateCreated = new DateTime();

		public DateTime DateStarted = DateTime.MinValue;

		public DateTime DateFinished = DateTime.MinValue;

		public string QueueText;
		public string Newsgroup;
		public string Author;

		public bool DontSetFinished = false;

		public Task()
		{
			// The shared lock keeps IDs unique across threads; the first task gets 1.
			lock (SyncID) {
				ID = ++IDCounter;
			}
		}

		public bool Canceled {
			get { return canceled; }
			set {
				// The event fires only on a real change, not when the same value is set again.
				if (canceled != value) {
					this.canceled = value;

					if (OnCanceled != null)
						OnCanceled();
				}
			}
		}

		public int Size {
			get { return size; }
			set { size = value; }
		}

		private bool paused;
		public bool Paused {
			get { return paused; }
			set {
				if (paused != value) {
					this.paused = value;
					if (OnPausedChanged != null)
						OnPausedChanged();
				}
			}
		}

		public DownloadTask DownloadTask;

		private int progress = -1;
		public int Progress {
			get { return progress; }
			set {
				if (progress != value) {
					// Positive values can only rise: at 40, setting 30 or 40 is ignored, while 0
					// or -1 is always accepted when it differs, which allows a reset.
					if (value > 0 && value <= progress)
						return;
					this.progress = value;

					if (ProgressChanged != null)
						ProgressChanged(this);
				}
			}
		}

		private long rate = -1;
		public long Rate {
			get { return rate; }
			set { rate = value; }
		}

		public virtual bool CanRun() {
			// Only a task still in New can start.
			if (Status != StatusEnum.New)
				return false;
			return true;
		}

		public virtual void Run()
		{
			if (OnRun != null)
				OnRun();
		}

		public System.Threading.ThreadStart OnRun;

		protected void SetFinished()
		{
			Status = StatusEnum.Finished;
			DateFinished = DateTime.Now;
		}

		public virtual XImage GetIcon() { return XImage.None; }
		public virtual int GetMaxConnections() { return 1; }
		public virtual Article GetArticle() { return null; }

		
		private int activeConnections = 0;
		public virtual int GetActiveConnections() { return activeConnections; }
		public void SetActiveConnections(int numCons) { this.activeConnections = numCons; }

		/// <summary>
		/// Shared by all tasks; guards IDCounter in the constructor.
		/// </summary>
		private static object SyncID = new object();
		private static long IDCounter = 0;
	}
}
