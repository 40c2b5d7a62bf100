/*
 * Runs queued download tasks on worker threads: at most five at once, and only while the
 * connections the running tasks report stay under the configured limit. The queue is loaded from
 * downloadqueue.dat when the singleton is built, and it is saved through a delayed task whenever
 * it changes. A dispatcher thread waits on the scheduler's monitor, which Add, Notify and
 * finishing tasks pulse, and checks again every second. Each started task calls RepeatIteration on
 * a pool thread until it returns false or the task is paused, then RepeatFinished. A second thread
 * removes canceled tasks from the queue.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using NntpApp.nntp;
using NntpApp;
using NntpApp.util;
using Thread=System.Threading.Thread;

#endregion

namespace NntpApp.task
{
	public class TaskDownloadScheduler: ISerializeObject
	{
		public static TaskDownloadScheduler Instance;		
		private const string CfgFile = "downloadqueue.dat";
		private const int MaxThreads = 5;
		
		private delegate void RunTaskDelegate(RepeatTask task);

		/// <summary>
		/// Set by Exit; it ends the dispatcher loop and stops any further saves.
		/// </summary>
		private volatile bool doExit = false;		
		private List<Task> queue = new List<Task>();
		private List<Task> running = new List<Task>();
		/// <summary>
		/// The number of tasks currently on pool threads, changed only under the scheduler's lock.
		/// </summary>
		private int CurrentThreads = 0;
		private bool IsPaused;
		
		private DelayedTask delayedSave;

		private TaskDownloadScheduler()
		{
			SerializeUtil.Load(this, Path.Combine(Program.CfgPath, CfgFile), false);
			
			if (queue.Count > 0)
				TaskManager.Instance.FireTaskCreatedList(queue);

			delayedSave = new DelayedTask(PlatformSpecific.Instance.GetDelayedSaveWait(
				DelayedSaveFile.TransferList), new ThreadStart(Save));
			
			ThreadUtil.StartThread("DownloadScheduler", new ThreadStart(Run));
			ThreadUtil.StartThread("CheckCanceled", new ThreadStart(CheckCanceledThread));
		}
		
		public static void Initialize()
		{
			Instance = AppEvents.InitSingleton<TaskDownloadScheduler>(
				new TaskDownloadScheduler());
		}
		
		/// <summary>
		/// Saves before setting doExit, because Save does nothing once the flag is set.
		/// </summary>
		public void Exit()
		{
			Save();
			doExit = true;
		}
		
		/// <summary>
		/// New tasks join the paused state when the scheduler is paused.
		/// </summary>
		public void Add(RepeatTask task)
		{
			if (IsPaused)
				task.Paused = true;

			lock (this)
				queue.Add(task);

			Wakeup();
			delayedSave.Run();
		}

		public void Notify()
		{
			Wakeup();
		}
		
		/// <summary>
		/// True when every queued or running task is paused or canceled, including when there are
		/// none.
		/// </summary>
		public bool NoTasksRunning()
		{
			lock (this)
				foreach (Task task in GetAllTasks())
					if (!task.Paused && !task.Canceled)
						return false;
			
			return true;
		}

		/// <summary>
		/// Tasks that are not in the queue, such as running ones, are ignored. The moved tasks keep
		/// the order of the given list and go to the front or to the back.
		/// </summary>
		public void MoveTasks(List<Task> tasks, bool up)
		{
			lock (this)
			{
				List<Task> list = new List<Task>();

				foreach (Task task in tasks)
				{
					int i = queue.IndexOf(task);
					if (i != -1)
					{
						list.Add(queue[i]);
						queue.RemoveAt(i);
					}
				}
				
				if (up)
					queue.InsertRange(0, list);
				else
					queue.AddRange(list);
			}
			
			TaskManager.Instance.MoveTasks(tasks, up);
		}
		
		public List<Task> Sort(IComparer<Task> sorter, bool down)
		{
			lock (this)
			{
				queue.Sort(sorter);
				// The comparer's order is kept when down is true and reversed otherwise; the
				// caller gets a copy of the queue.
				if (!down)
					queue.Reverse();
				
				return new List<Task>(queue);
			}
		}
		
		public List<Task> FindAllTasksByMessageIDs(Set<string> messageIDs)
		{
			List<Task> result = new List<Task>();
			
			foreach (RepeatTask task in GetAllTasks())
				if (task is TaskDownload && 
					messageIDs.Contains(((TaskDownload)task).GetMessageID()))
					result.Add(task);

			return result;
		}

		public List<Task> GetAllTasks()
		{
			List<Task> result = new List<Task>();
			
			lock (this)
			{
				result.AddRange(running);
				result.AddRange(queue);
			}
			
			return result;
		}

		/// <summary>
		/// Only queued tasks are flagged; IsPaused also makes later Adds paused.
		/// </summary>
		public void Pause(bool paused)
		{
			lock (this)
				foreach (RepeatTask task in queue)
					task.Paused = paused;
			
			IsPaused = paused;
		}
		
		private void Run()
		{
			while (!doExit)
			{
				lock (this)
				{
					// Monitor.Wait releases the lock while waiting, and continue checks both
					// conditions again after a pulse or a one-second timeout.
					if (CurrentThreads >= MaxThreads)
					{
						Monitor.Wait(this, 1000);
						continue;
					}

					RepeatTask task = GetNextTask();
					if (task == null)
					{
						Monitor.Wait(this, 1000);
						continue;
					}
					
					StartTask(task);
				}
			}
		}
		
		private void Wakeup()
		{
			lock (this)
				Monitor.PulseAll(this);
		}
		
		private void StartTask(RepeatTask task)
		{
			lock (this)
			{
				CurrentThreads++;
				running.Add(task);
			}
			ThreadPool.QueueUserWorkItem(new WaitCallback(RunTask), task);
		}
		
		/// <summary>
		/// A task that becomes paused goes back to the front of the queue, to run first on resume.
		/// The finally block frees its slot and wakes the dispatcher in every case.
		/// </summary>
		private void RunTask(object objTask)
		{
			Program.SetLanguage();
			
			RepeatTask task = (RepeatTask)objTask;
			try
			{
				while (true)
				{
					if (task.Paused)
					{
						lock (this)
							queue.Insert(0, task);
						return;
					}

					if (!RunTaskIteration(task))
						break;
				}
			}
			catch (Exception ex)
			{
				AppEvents.Error(ex);
			}
			finally
			{
				lock (this)
				{
					CurrentThreads--;
					running.Remove(task);
					Wakeup();
				}
			}
		}
		
		private RepeatTask GetNextTask()
		{
			lock (this)
			{
				if (queue.Count == 0)
					return null;

				// The connections of all running tasks are summed. When the total is positive and
				// at least Settings.MaxConnections, no new task starts.
				int maxConnections = 0;
				foreach (Task task in running)
					maxConnections += task.GetMaxConnections();
				// Example: running tasks that report 3 and 4 missing parts total 7, so with a
				// limit of 6 nothing starts. A total of 0 never blocks a start.
				if (maxConnections > 0 && maxConnections >=
					Settings.MaxConnections)
					return null;
				
				for (int i = 0; i < queue.Count; i++)
				{
					RepeatTask task = (RepeatTask)queue[i];

					// Canceled tasks met during the scan are finished and removed; the index steps
					// back so the next task is not skipped.
					if (task.Canceled)
					{
						// task canceled in queue
						try
						{
							task.RepeatFinished();
						}
						catch (Exception ex)
						{
							AppEvents.Error(ex);
						}
						
						queue.RemoveAt(i);
						i--;
						delayedSave.Run();
						
						continue;
					}
					
					if (task.Paused)
						continue;

					queue.RemoveAt(i);
					return task;
				}

				return null;
			}
		}
		
		private void CheckCanceledThread()
		{
			while (true)
			{
				Thread.Sleep(1000);
				try
				{
					CheckCanceled();
				}
				catch (Exception ex)
				{
					AppEvents.Error(ex);
				}
			}
		}
		
		/// <summary>
		/// Gives queued tasks that are canceled their RepeatFinished call, even when no slot is
		/// free for the dispatcher to reach them.
		/// </summary>
		private void CheckCanceled()
		{
			lock (this)
			{
				for (int i = 0; i < queue.Count; i++)
				{
					RepeatTask task = (RepeatTask)queue[i];
					if (task.Canceled)
					{
						try
						{
	                        task.RepeatFinished();
                        }
						catch (Exception ex)
						{
                            AppEvents.Error(ex);
                        }
                        
						queue.RemoveAt(i);
						i--;
						delayedSave.Run();
					}
				}
			}
		}
		
		/// <summary>
		/// A failed task is finished first, then reported. A download is retried while Retry stays
		/// at 3 or less and retries are enabled, so it gets at most three retries before being
		/// reported as failed.
		/// </summary>
		private bool RunTaskIteration(RepeatTask task)
		{
			delayedSave.Run();
			
			try
			{
				if (task.RepeatIteration())
					return true;
			}
			catch (Exception ex)
			{
				task.RepeatFinished();
				AppEvents.Error(ex);

				if (task is TaskDownload)
				{
					TaskDownload taskDownload = (TaskDownload)task;
					taskDownload.Error = ex.Message;
					taskDownload.Retry++;
					
					if (taskDownload.Retry > 3 || 
						!AppConfig.Instance.GetRetryDownloads())
						AppEvents.FireFailedDownload(taskDownload);
					else				
						taskDownload.RetryDownload();
				}
				
				return false;
			}
			
			task.RepeatFinished();
			
			return false;
		}

		public void Save()
		{
			if (doExit)
				return;

            try
            {
                lock (this)
                    SerializeUtil.Save(this, Path.Combine(Program.CfgPath, CfgFile), true);
            }
			catch (Exception ex)
			{
				AppEvents.Error(ex);
			}
        }
        
		#region Serialize
		
		/// <summary>
		/// Each task becomes a record: true, the type name, the version and the task's data. A
		/// false marks the end of the list.
		/// </summary>
		public void Serialize(BinaryWriter w)
		{
			lock (queue)
			{
				foreach (RepeatTask task in GetAllTasks())
				{
					if (task is ISerializeObject)
					{
						w.Write(true);
						
						ISerializeObject so = (ISerializeObject)task;
						
						w.Write(so.GetType().Name);
						w.Write(so.SerializeVersion());
						so.Serialize(w);
					}
				}
				w.Write(false);
			}
		}

		public void Deserialize(BinaryReader r, int version)
		{
			// Every record is rebuilt as a TaskDownload, and the type name is read but not used.
			// InitProgress registers each one's bytes with the progress display as inactive.
			while (r.ReadBoolean())
			{
				string type = r.ReadString();
				int version2 = r.ReadInt32();
				TaskDownload task = new TaskDownload();
				task.Deserialize(r, version2);
				queue.Add(task);
				task.InitProgress(false);
			}
		}
		
		public int SerializeVersion()
		{
			return 103;
		}

		public void SerializeClear()
		{
			queue.Clear();
		}
		
		#endregion
		
		/// <summary>
		/// RepeatIteration does one step and returns whether another is needed; RepeatFinished ends
		/// the attempt.
		/// </summary>
		public abstract class RepeatTask: Task
		{
			public abstract bool RepeatIteration();
			public abstract void RepeatFinished();
		}
	}
}
