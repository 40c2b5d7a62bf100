/*
 * Keeps an ordered, persisted list of DownloadTask objects and runs them on background threads. A
 * scheduler thread started by Initialize loads the list, then repeatedly picks the next runnable
 * task by state priority and list order. It either starts that task on its own thread or sleeps on
 * the manager's monitor until a wait expires or Notify pulses it. Changes to the list and to task
 * flags are made under lock on the manager and are usually followed by Save and Notify. Create
 * must run before Instance is used, and Initialize before any AddTask.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using NntpApp.util;
using NntpApp.util.httpd;
using NntpApp.par;
using NntpApp.nntp.server;
using NntpApp.tracking;
using NntpApp.nntp.audio;
using NntpApp.task;

namespace NntpApp.nntp.autodl
{

public class AutoDownloadManager : ISerializeObject
{
	public static AutoDownloadManager Instance;
	
	/// <summary>
	/// Set before the first attempt, so the file list is requested at most once even if that
	/// request fails.
	/// </summary>
	private bool preloadedFileDB;
	private string path;
	/// <summary>
	/// Set by Exit, which also pulses the monitor so the loop sees the flag without waiting out its
	/// timeout.
	/// </summary>
	private volatile bool exiting;
	private bool initialized;
	/// <summary>
	/// List order is the priority among tasks in the same state. MoveTask changes it.
	/// </summary>
	private List<DownloadTask> tasks = new List<DownloadTask>();
	/// <summary>
	/// When false, Load and Save return at once and the list lives only in memory.
	/// </summary>
	private bool persistanceEnabled = true;
 
	private AutoDownloadManager()
	{
	}

	public bool PersistanceEnabled
	{
		get { return persistanceEnabled; }
		set { persistanceEnabled = value; }
	}

	/// <summary>
	/// Caps the scheduler's sleep, so tasks are rechecked at least every ten minutes even without
	/// Notify.
	/// </summary>
	private static readonly TimeSpan MaxWaitTime = new TimeSpan(0, 10, 0);
	/// <summary>
	/// FindNextTask searches these states in this order. Finished and Error are absent, so tasks in
	/// those states are never started.
	/// </summary>
	private static DownloadState[] StatePrios = new DownloadState[]
		{ 
			DownloadState.Initial, DownloadState.Scan,
			DownloadState.Search, DownloadState.PostProcess, 
			DownloadState.Repair, DownloadState.Download
		};
	
	public static void Create()
	{
		Instance = AppEvents.InitSingleton(new AutoDownloadManager());
	}

	/// <summary>
	/// Throws on a second call. Loading from wizard.dat happens on the thread it starts.
	/// </summary>
	public void Initialize()
	{
		if (initialized)
			throw new Exception("AutoDownloadManager already initialized.");

		initialized = true;
		path = System.IO.Path.Combine(Program.CfgPath, "wizard.dat");
		ThreadUtil.StartThread("AutoDownloadManager", new ThreadStart(Run));
	}
	
	/// <summary>
	/// These overloads fill the omitted arguments with null and end in the full AddTask that takes
	/// an out parameter.
	/// </summary>
	public bool AddTask(string parFile, List<Article> otherArticles, long threadID, string name, bool freezone)
	{
		return AddTask(parFile, otherArticles, threadID, name, freezone, ArticleStatusStore.Instance, true);
	}
	
	public bool AddTask(string parFile, List<Article> otherArticles, long threadID, string name, bool freezone, ArticleStatusStore statusStore, bool createTaskDirectory)
	{
		return AddTask(parFile, otherArticles, threadID, name, null, freezone, statusStore, createTaskDirectory);
	}
	
	public bool AddTask(string parFile, List<Article> otherArticles, long threadID, string name, string downloadFolder, bool freezone, ArticleStatusStore statusStore, bool createTaskDirectory)
	{
		DownloadTask temp;
		return AddTask(parFile, otherArticles, threadID, name, null, downloadFolder, freezone, null, statusStore, createTaskDirectory, out temp);
	}
	
	public bool AddTask(string parFile, List<Article> otherArticles, long threadID, string name, string tempFolder, string downloadFolder, bool freezone, ArticleStatusStore statusStore, bool createTaskDirectory)
	{
		DownloadTask temp;
		return AddTask(parFile, otherArticles, threadID, name, tempFolder, downloadFolder, freezone, null, statusStore, createTaskDirectory, out temp);
	}
	
	/// <summary>
	/// Returns false when the PAR2 file yields no recovery set ID, or when a task with the same ID
	/// and download folder already exists. In the second case resultTask is that existing task;
	/// otherwise it stays null.
	/// </summary>
	public bool AddTask(string parFile, List<Article> otherArticles, long threadID, string name, string tempFolder, string downloadFolder, bool freezone, List<string> tempFiles, ArticleStatusStore statusStore, bool createTaskDirectory, out DownloadTask resultTask)
	{
		AppLog.Trace("downloadtask", "AutoDownloadManager.AddTask name= "+name);
		
		if (!initialized)
			throw new Exception("AutoDownloadManager not initialized");
	
		resultTask = null;
		MD5Hash setID = Par2Util.GetRecoverySetID(parFile);

		if (setID == null)
			return false;

		string hashID = setID.ToString();

		lock (this)
		{
			resultTask = FindTaskByRecoverySetID(hashID, downloadFolder);

			if (resultTask != null)
				return false;

			// The caller's list is copied so later changes to it do not affect the task.
			if (otherArticles != null)
				otherArticles = new List<Article>(otherArticles);

			DownloadTask task = new DownloadTask(parFile, otherArticles, hashID, threadID, name, tempFolder, freezone, tempFiles, statusStore, createTaskDirectory);
			// A clashing name gets a numbered suffix, such as "Name (2)".
			task.Name = FindUniqueTaskName(task.Name, downloadFolder);

			if (downloadFolder != null)
				task.OutFolderParent = downloadFolder;

			tasks.Add(task);
			Save();
			Notify();
			resultTask = task;
			return true;
		}
	}
	
	/// <summary>
	/// Like AddTask, but keyed by the given ID rather than one read from a PAR2 file. Because
	/// articles is copied directly, null throws.
	/// </summary>
	public bool AddTaskArticles(List<Article> articles, string ID, long threadID, string name, string tempFolder, string downloadFolder, bool freezone, List<string> tempFiles, ArticleStatusStore statusStore, bool createTaskDirectory, out DownloadTask resultTask)
	{
		if (!initialized)
			throw new Exception("AutoDownloadManager not initialized");
	
		resultTask = null;

		lock (this)
		{
			resultTask = FindTaskByRecoverySetID(ID, downloadFolder);

			if (resultTask != null)
				return false;

			articles = new List<Article>(articles);
			DownloadTask task = new DownloadTask(articles, ID, threadID, name, tempFolder, freezone, tempFiles, statusStore, createTaskDirectory);
			task.Name = FindUniqueTaskName(task.Name, downloadFolder);

			if (downloadFolder != null)
				task.OutFolderParent = downloadFolder;

			tasks.Add(task);
			Save();
			Notify();
			resultTask = task;
			return true;
		}
	}
	
	/// <summary>
	/// Adds a ready-made task keyed by its own ID and output folder. Its name is not made unique.
	/// </summary>
	public bool AddTask(DownloadTask task)
	{
		if (!initialized)
			throw new Exception("AutoDownloadManager not initialized");

		lock (this)
		{
			DownloadTask existing = FindTaskByRecoverySetID(task.RecoverySetID, task.OutFolderParent);

			if (existing != null)
				return false;

			tasks.Add(task);
			Save();
			Notify();
			return true;
		}
	}
	
	/// <summary>
	/// A match needs both the ID and the folder to be equal, so one set can be queued once per
	/// folder. An empty ID matches nothing.
	/// </summary>
	public DownloadTask FindTaskByRecoverySetID(string ID, string downloadFolder)
	{
		lock (this)
		{
			if (ID.IsNotEmpty())
			{
				foreach (DownloadTask task in tasks)
					if (task.RecoverySetID == ID && string.Equals(task.OutFolderParent, downloadFolder))
						return task;
			}

			return null;
		}
	}
	
	public bool IsRunning()
	{
		lock (this)
		{
			foreach (DownloadTask task in tasks)
				if (task.IsRunning)
					return true;
		}

		return false;
	}
	
	public void MoveTask(DownloadTask task, bool moveUp)
	{
		lock (this)
		{
			DownloadTask firstDownloading = GetFirstDownloadTask(true);
			int i = tasks.IndexOf(task);

			if (i != -1)
			{
				if (moveUp)
				{
					if (i > 0)
					{
						tasks.Remove(task);
						tasks.Insert(i - 1, task);
					}
				}
				else
				{
					if (i + 1 < tasks.Count)
					{
						tasks.Remove(task);
						tasks.Insert(i + 1, task);
					}
					else
					{
						tasks.Remove(task);
						tasks.Add(task);
					}
				}

				Save();
				DownloadTask firstDownloading2 = GetFirstDownloadTask(false);

				// If the first Download task in list order is no longer the running one, the
				// running one is canceled with ContinueAfterCancel set. Example: A is running in
				// Download ahead of B, also in Download; moving B up cancels A, and FindNextTask
				// later clears that cancel so A can run again.
				if (firstDownloading != null && firstDownloading2 != null && firstDownloading != firstDownloading2)
				{
					firstDownloading.ContinueAfterCancel = true;
					firstDownloading.Cancel = true;
					firstDownloading.FireCanceled();
				}

				Notify();
			}
		}
	}
	
	/// <summary>
	/// A file is deleted only if it exists and no queued task still uses it as a PAR file or temp
	/// file. A failure on one file is logged and the rest are still tried.
	/// </summary>
	public void DeleteTempFiles(List<string> files)
	{
		if (files == null)
			return;

		foreach (string file in files)
		{
			try
			{
				if (file.ExistsFile())
				{
					if (!IsTempFileUsedByAnyTask(file))
					{
						FileUtil.Delete(file);
						FileUtil.CheckEmptyFolder(file);
					}
				}
			}
			catch (Exception ex)
			{
				AppLog.Log(ex);
			}
		}
	}

	private bool IsTempFileUsedByAnyTask(string file)
	{
		lock (this)
		{
			foreach (DownloadTask task in tasks)
			{
				if (task.ParFile != null && task.ParFile == file)
					return true;

				if (task.TempFiles != null && task.TempFiles.Contains(file))
					return true;
			}
		}

		return false;
	}
	
	/// <summary>
	/// With running true, returns the first Download task that is running. With false, returns the
	/// first Download task in list order, whether or not it runs.
	/// </summary>
	private DownloadTask GetFirstDownloadTask(bool running)
	{
		lock (this)
		{
			foreach (DownloadTask task in tasks)
			{
				if (task.State == DownloadState.Download)
				{
					if (!running || (running && task.IsRunning))
						return task;
				}
			}

			return null;
		}
	}
	
	/// <summary>
	/// Pausing also fires the task's cancel event. Resuming only clears the flag, and the scheduler
	/// picks the task up after Notify.
	/// </summary>
	public void PauseTask(DownloadTask task, bool pause)
	{
		lock (this)
		{
			if (task.Pause != pause)
			{
				task.Pause = pause;
				Save();
				Notify();

				if (pause)
					task.FireCanceled();
			}
		}
	}
	
	/// <summary>
	/// Finished tasks are left alone. Other tasks go back to Initial with their search counters and
	/// wait cleared. Clearing Cancel after Notify is harmless, because the scheduler sees nothing
	/// until the lock is released.
	/// </summary>
	public void RestartTask(DownloadTask task)
	{
		lock (this)
		{
			if (task.State == DownloadState.Finished)
				return;

			task.State = DownloadState.Initial;
			task.IsWaiting = false;
			task.NumSearches = 0;
			task.SearchNextTime = DateTime.Now;
			task.SearchLastTime = DateTime.Now;
			Notify();
			task.Cancel = false;
		}
	}
	
	/// <summary>
	/// The task leaves the list before its cancel event fires, so the scheduler cannot start it
	/// again. With delete set, DeleteTask removes its files on a separate thread.
	/// </summary>
	public void RemoveTask(DownloadTask task, bool delete)
	{
		lock (this)
		{
			task.Cancel = true;
			tasks.Remove(task);
			Save();
			task.DeleteTempFiles();
			task.FireCanceled();

			if (delete)
				new DeleteTask(task);
		}
	}

	/// <summary>
	/// Returns a copy so callers can iterate without holding the lock.
	/// </summary>
	public List<DownloadTask> GetTasks()
	{
		lock (this)
		{
			return new List<DownloadTask>(tasks);
		}
	}

	public void Notify()
	{
		lock (this)
		{
			Monitor.PulseAll(this);
		}
	}
	
	/// <summary>
	/// Tries the name itself, then suffixes (2) through (99). If all are taken, the original name
	/// is returned even though it is a duplicate. IsNameUnique reads the list without locking, so
	/// callers hold the lock.
	/// </summary>
	private string FindUniqueTaskName(string name, string outFolder)
	{
		if (IsNameUnique(name, outFolder))
			return name;

		for (int i = 2; i < 100; i++)
		{
			string test = name + " (" + i + ")";

			if (IsNameUnique(test, outFolder))
				return test;
		}

		return name;
	}

	private bool IsNameUnique(string name, string outFolder)
	{
		foreach (DownloadTask task in tasks)
			if (string.Compare(task.Name, name) == 0 && string.Compare(task.OutFolderParent, outFolder) == 0)
				return false;

		return true;
	}

	/// <summary>
	/// Loads the saved list, waits five seconds, then on each pass either launches one task or
	/// sleeps. Exceptions are logged and the loop goes on; only Exit ends it.
	/// </summary>
	private void Run()
	{
		Program.SetLanguage();
		Load();
		Thread.Sleep(new TimeSpan(0, 0, 5));

		while (true)
		{
			try
			{
				lock (this)
				{
					if (exiting)
					{
						break;
					}

					// GetWaitTime must run first: it clears IsWaiting on tasks whose wait is over,
					// which lets CanRun accept them on this same pass.
					TimeSpan wait = GetWaitTime();
					DownloadTask task = FindNextTask();

					// After a launch the loop passes again at once, so several tasks can start
					// back to back.
					if (task != null)
						LaunchTask(task);
					else
					{
						// Example: if the nearest wait ends in 25 minutes, or nothing is waiting,
						// the thread sleeps 10 minutes. A 30-second wait sleeps 30 seconds plus
						// 200 ticks. Monitor.Wait releases the lock while sleeping.
						if (wait == TimeSpan.MaxValue || wait > MaxWaitTime)
							wait = MaxWaitTime;

						if (wait.TotalMilliseconds > 0)
							Monitor.Wait(this, wait + new TimeSpan(200));
					}
				}
			}
			catch (Exception ex)
			{
				AppLog.Log(ex);
			}
		}
	}

	private class CmdLaunchTask
	{
		private AutoDownloadManager mgr;
		private DownloadTask task;
		
		public CmdLaunchTask(AutoDownloadManager mgr, DownloadTask task)
		{
			this.mgr = mgr;
			this.task = task;
		}
		
		public void Run()
		{
			mgr.LaunchTask_2(this.task);
		}
	}
	
	/// <summary>
	/// Runs on the task's own thread. If Run throws or returns null, the task keeps its state and
	/// waits 10 minutes, or 1 minute while the application is closing. The resulting next state and
	/// wait are applied under the lock, then saved.
	/// </summary>
	void LaunchTask_2(DownloadTask task)
	{
		DownloadTask.RunResult result = null;

		try
		{
			Program.SetLanguage();
			result = task.Run();
		}
		catch (Exception ex)
		{
			AppLog.Log(ex);
		}
		finally
		{
			lock (this)
			{
				task.IsRunning = false;
				task.IsWaiting = false;

				if (result == null)
				{
					int waitMinutes = (AppEvents.ClosingApp ? 1 : 10);
					result = new DownloadTask.RunResult(task.State, new TimeSpan(0, waitMinutes, 0));
				}

				if (result.DoWait)
				{
					task.IsWaiting = true;
					task.WaitStarted = DateTime.Now;
					task.WaitUntil = task.WaitStarted + result.WaitTime;
				}

				if (task.State != result.NextState)
				{
					task.State = result.NextState;
				}

				Save();
				Notify();
			}
		}
	}
	
	/// <summary>
	/// Tasks canceled only to be requeued are reset once they have stopped running. The first
	/// runnable task is then chosen by state priority, then by list order.
	/// </summary>
	private DownloadTask FindNextTask()
	{
		foreach (DownloadTask task in tasks)
		{
			if (task.Cancel && task.ContinueAfterCancel && !task.IsRunning)
			{
				task.Cancel = false;
				task.ContinueAfterCancel = false;
			}
		}

		foreach (DownloadState prio in StatePrios)
		{
			foreach (DownloadTask task in tasks)
				if (task.State == prio && !task.IsRunning && CanRun(task))
					return task;
		}

		return null;
	}
	
	/// <summary>
	/// Returns the shortest time left on any active wait, or MaxValue if there is none. A wait that
	/// has ended, or whose start lies in the future, is cleared instead of counted.
	/// </summary>
	private TimeSpan GetWaitTime()
	{
		TimeSpan wait = TimeSpan.MaxValue;
		DateTime now = DateTime.Now;

		foreach (DownloadTask task in tasks)
		{
			if (!task.IsWaiting)
				continue;

			if (now < task.WaitStarted || now > task.WaitUntil)
			{
				task.IsWaiting = false;
				continue;
			}

			TimeSpan diff = task.WaitUntil - now;

			if (wait == TimeSpan.MaxValue || diff < wait)
				wait = diff;
		}

		// A wait ending exactly now gives zero, which Run would treat as no sleep. One second is
		// used instead.
		if (wait != TimeSpan.MaxValue && wait.TotalSeconds <= 0)
			wait = new TimeSpan(0, 0, 1);

		return wait;
	}
	
	/// <summary>
	/// The task is marked running before its thread starts, while the lock is held. The next pass
	/// then neither picks it again nor leaves it out of the concurrency counts.
	/// </summary>
	private void LaunchTask(DownloadTask task)
	{
		PreloadFileDB();
		task.IsRunning = true;
		task.IsWaiting = false;
		ThreadUtil.StartThread("AutoDownloadMgrTask for "+ task.GetType().Name, new ThreadStart(new CmdLaunchTask(this, task).Run));
	}
	
	/// <summary>
	/// Initial always runs. Scan excludes any other running Scan or PostProcess. Search and
	/// Download are capped by the configured maximum, where -1 means no limit. Repair and
	/// PostProcess exclude any other running Repair, PostProcess or Scan, and wait while a preview
	/// is active.
	/// </summary>
	private bool CanRun(DownloadTask task)
	{
		if (task.IsWaiting || task.Pause || task.Cancel)
			return false;

		if (task.State == DownloadState.Repair || task.State == DownloadState.PostProcess)
			if (PreviewingFiles.Instance.IsPreview())
				return false;

		if (task.State == DownloadState.Initial)
			return true;

		if (task.State == DownloadState.Scan)
			return !(IsOtherTaskRunning(task, DownloadState.Scan) || IsOtherTaskRunning(task, DownloadState.PostProcess));

		if (task.State == DownloadState.Search)
		{
			int maxSimu = AppConfig.Instance.GetMaxParallelSearches();
			return (maxSimu == -1 || (CountOtherTaskRunning(task, DownloadState.Search) < maxSimu));
		}

		if (task.State == DownloadState.Download)
		{
			int maxSimu = AppConfig.Instance.GetMaxParallelDownloads();
			return (maxSimu == -1 || (CountOtherTaskRunning(task, DownloadState.Download) < maxSimu));
		}

		if (task.State == DownloadState.Repair)
			return !((IsOtherTaskRunning(task, DownloadState.Repair) || IsOtherTaskRunning(task, DownloadState.PostProcess)) || IsOtherTaskRunning(task, DownloadState.Scan));

		if (task.State == DownloadState.PostProcess)
			return !((IsOtherTaskRunning(task, DownloadState.Repair) || IsOtherTaskRunning(task, DownloadState.PostProcess)) || IsOtherTaskRunning(task, DownloadState.Scan));

		if (task.State == DownloadState.Finished || task.State == DownloadState.Error)
			return false;

		return false;
	}
	
	/// <summary>
	/// Paused tasks do not count, even while still marked running.
	/// </summary>
	private bool IsOtherTaskRunning(DownloadTask task, DownloadState state)
	{
		foreach (DownloadTask t in tasks)
			if (t != task && t.IsRunning && !t.Pause && t.State == state)
				return true;

		return false;
	}

	private int CountOtherTaskRunning(DownloadTask task, DownloadState state)
	{
		int res = 0;

		foreach (DownloadTask t in tasks)
			if (t != task && t.IsRunning && !t.Pause && t.State == state)
				res++;

		return res;
	}

	private void PreloadFileDB()
	{
		if (!preloadedFileDB)
		{
			try
			{
				preloadedFileDB = true;
				DownloadHistory.Instance.GetAllFiles(true);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Load errors are ignored. Finished tasks whose output folder no longer exists are then
	/// dropped; the loop walks a copy, so removing from the list is allowed.
	/// </summary>
	private void Load()
	{
		if (!persistanceEnabled)
			return;

		lock (this)
		{
			try
			{
				SerializeUtil.Load(this, path, false);
			}
			catch
			{
			}

			foreach (DownloadTask task in new List<DownloadTask>(tasks))
			{
				try
				{
					if (task.State == DownloadState.Finished && task.OutFolder.IsNotEmpty() && !new DirectoryInfo(task.OutFolder).Exists)
					{
						tasks.Remove(task);
						continue;
					}
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Each task is written as a true marker followed by its map, and a final false ends the list.
	/// Deserialize reads it back the same way.
	/// </summary>
	public void Serialize(BinaryWriter w)
	{
		foreach (DownloadTask task in tasks)
		{
			w.Write(true);
			SerializeUtil.WriteMap(w, task.Save());
		}

		w.Write(false);
	}

	public void Deserialize(BinaryReader r, int version)
	{
		tasks.Clear();

		while (r.ReadBoolean())
		{
			Map<string, object> map = SerializeUtil.ReadMap(r);
			DownloadTask task = new DownloadTask(map);
			tasks.Add(task);
		}
	}

	public int SerializeVersion()
	{
		return 103;
	}

	public void SerializeClear()
	{
		tasks.Clear();
	}

	/// <summary>
	/// Write errors are swallowed, so callers cannot tell whether the save succeeded.
	/// </summary>
	public void Save()
	{
		if (!persistanceEnabled)
			return;

		lock (this)
		{
			try
			{
				SerializeUtil.Save(this, path, true);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Saves first, then sets exiting and wakes the scheduler. Task threads that are running are
	/// not stopped here.
	/// </summary>
	public void Exit()
	{
		lock (this)
		{
			Save();
			exiting = true;
			Monitor.PulseAll(this);
		}
	}

	private class DeleteTask
	{
		private DownloadTask task;
		
		public DeleteTask(DownloadTask task)
		{
			this.task = task;
			NntpApp.util.ThreadUtil.StartThread("DeleteTask", new ThreadStart(Run));
		}
		
		private void Run()
		{
			try
			{
				// Waits up to 30 seconds, checking once a second, for the task to stop running.
				// Deletion goes ahead after that even if it is still running.
				for (int i = 0; i < 30; i++)
				{
					if (!task.IsRunning)
						break;

					Thread.Sleep(new TimeSpan(0, 0, 1));
				}

				// The output folder is removed only when it lies under the wizard folder, compared
				// case-insensitively.
				if (task.OutFolder != null && task.OutFolder.ToLower().StartsWith(DownloadTask.GetWizardFolder().ToLower()))
					DeleteFolder(task.OutFolder);
				
				if (task.ParRepair != null)
				{
					foreach (string file in task.ParRepair.GetUsedFiles())
					{
						FileUtil.Delete(file);
						FileUtil.CheckEmptyFolder(file);
					}
				}

				task.DeleteTempFiles();
			}
			catch (Exception ex)
			{
				AppLog.Log("Delete Task", ex);
			}
		}

		/// <summary>
		/// Deletes depth first: subfolders, then files to the recycle bin, then the folder itself.
		/// An error is logged within the folder where it happens, and the caller goes on with its
		/// remaining entries.
		/// </summary>
		private void DeleteFolder(string folder)
		{
			try
			{
				if (!Directory.Exists(folder))
					return;

				foreach (string dir in Directory.GetDirectories(folder))
					DeleteFolder(dir);

				foreach (string file in Directory.GetFiles(folder))
				{
					FileUtil.DeleteRecycleBin(file);
					FileUtil.CheckEmptyFolder(file);
				}

				Directory.Delete(folder);
			}
			catch (Exception ex)
			{
				AppLog.Log("Delete folder '"+folder+"'", ex);
			}
		}
	}
}

}
