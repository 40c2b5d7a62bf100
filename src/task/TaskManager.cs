using System.Collections.Generic;

using NntpApp.nntp;

namespace NntpApp.task
{
	/// <summary>
	/// The tasks the transfer list shows, in its order: queued and running downloads of the
	/// scheduler and also tasks that never enter it (wizard loaders, streams). Tasks report their
	/// creation and their end here.
	/// </summary>
	public class TaskManager
	{
		public static TaskManager Instance;

		public delegate void TaskCreatedHandler(Task task);
		public delegate void TaskCreatedListHandler(List<Task> tasks);

		public event TaskCreatedHandler TaskCreated;
		public event TaskCreatedListHandler TaskCreatedList;

		private List<Task> tasks = new List<Task>();

		public static void Initialize()
		{
			Instance = AppEvents.InitSingleton(new TaskManager());
		}

		/// <summary>
		/// Appends the task (a task already listed keeps its place) and raises TaskCreated.
		/// </summary>
		public void FireTaskCreated(Task task)
		{
			lock (this)
			{
				if (!tasks.Contains(task))
					tasks.Add(task);
			}
			TaskCreatedHandler handler = TaskCreated;
			if (handler != null)
				handler(task);
		}

		/// <summary>
		/// Appends the tasks, e.g. the queue restored at start, and raises TaskCreatedList once.
		/// </summary>
		public void FireTaskCreatedList(List<Task> list)
		{
			lock (this)
			{
				foreach (Task task in list)
					if (!tasks.Contains(task))
						tasks.Add(task);
			}
			TaskCreatedListHandler handler = TaskCreatedList;
			if (handler != null)
				handler(list);
		}

		/// <summary>
		/// Removes the task from the list; a task not listed is ignored.
		/// </summary>
		public void FireTaskFinished(Task task)
		{
			lock (this)
				tasks.Remove(task);
		}

		/// <summary>
		/// Moves the listed ones of the tasks, in the given order, to the top (up) or the end of
		/// the list, as TaskDownloadScheduler does with its queue.
		/// </summary>
		public void MoveTasks(List<Task> moved, bool up)
		{
			lock (this)
			{
				List<Task> list = new List<Task>();
				foreach (Task task in moved)
				{
					int i = tasks.IndexOf(task);
					if (i != -1)
					{
						list.Add(tasks[i]);
						tasks.RemoveAt(i);
					}
				}

				if (up)
					tasks.InsertRange(0, list);
				else
					tasks.AddRange(list);
			}
		}

		/// <summary>
		/// A copy of the list.
		/// </summary>
		public List<Task> GetVisibleTasks()
		{
			lock (this)
				return new List<Task>(tasks);
		}
	}
}
