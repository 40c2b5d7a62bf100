using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.autodl;

namespace NntpApp.util
{
	/// <summary>
	/// Removes folders that became empty after a file in them was deleted or moved away
	/// (FileUtil.CheckEmptyFolder). The queue of folders still to check is kept in the config
	/// (AppConfig Get/SetDeleteEmptyFolders), so folders left at exit are checked after the next
	/// start. The download folders set up by the user are never removed.
	/// </summary>
	public class DeleteEmptyFoldersThread
	{
		public static readonly DeleteEmptyFoldersThread Instance = new DeleteEmptyFoldersThread();

		// Pause between the checks of the queue, so the files of a folder that are deleted one
		// after the other are all gone before it is looked at.
		const int CheckIntervalMs = 5000;

		// Folders to check, in the order they were handed in; also the lock of this object.
		List<string> folders = new List<string>();
		bool initialized;
		bool stop;

		/// <summary>
		/// Takes over the queue stored in the config and starts the thread. Entries added before
		/// are kept.
		/// </summary>
		public void Init()
		{
			lock (folders)
			{
				List<string> stored = AppConfig.Instance.GetDeleteEmptyFolders();
				foreach (string folder in folders)
				{
					if (!stored.Contains(folder))
						stored.Add(folder);
				}
				folders.Clear();
				folders.AddRange(stored);
				initialized = true;
				stop = false;
				Store();
			}
			ThreadUtil.StartThread("DeleteEmptyFolders", Run, Stop);
		}

		/// <summary>
		/// Ends the thread and stores the folders not yet done in the config.
		/// </summary>
		public void Exit()
		{
			lock (folders)
			{
				stop = true;
				Monitor.PulseAll(folders);
				if (initialized)
					Store();
			}
		}

		/// <summary>
		/// Queues the folder of a file that was deleted or moved away.
		/// </summary>
		public void AddEntry(string file)
		{
			string folder = Path.GetDirectoryName(file);
			if (StringUtil.IsEmpty(folder))
				return;
			lock (folders)
			{
				if (folders.Contains(folder))
					return;
				folders.Add(folder);
				if (initialized)
					Store();
			}
		}

		void Stop(Thread thread)
		{
			Exit();
		}

		void Run()
		{
			while (true)
			{
				List<string> list;
				lock (folders)
				{
					if (!stop)
						Monitor.Wait(folders, CheckIntervalMs);
					if (stop)
						return;
					if (folders.Count == 0)
						continue;
					list = new List<string>(folders);
				}

				List<string> done = new List<string>();
				foreach (string folder in list)
				{
					if (Check(folder))
						done.Add(folder);
				}

				lock (folders)
				{
					foreach (string folder in done)
						folders.Remove(folder);
					if (done.Count > 0 && !stop)
						Store();
				}
			}
		}

		/// <summary>
		/// Deletes the folder if it is empty. True if the entry is done: the folder is gone now, is
		/// not empty (a later deletion in it queues it again) or is a download folder that stays.
		/// False if deleting failed, to try again later.
		/// </summary>
		bool Check(string folder)
		{
			try
			{
				if (!Directory.Exists(folder) || IsProtected(folder))
					return true;
				if (Directory.GetFileSystemEntries(folder).Length > 0)
					return true;
				Directory.Delete(folder);
				AppLog.Log("Deleted empty folder: " + folder);
				return true;
			}
			catch (Exception e)
			{
				AppLog.Log("Delete empty folder: " + folder, e);
				return false;
			}
		}

		/// <summary>
		/// The main download folder, the download folders of the categories and the target folders.
		/// </summary>
		static bool IsProtected(string folder)
		{
			List<string> keep = new List<string>();
			keep.Add(AppConfig.Instance.GetDownloadFolder());
			foreach (NewsgroupList.Category category in NewsgroupList.Subscribed.CategoriesUnfiltered)
				keep.Add(AppConfig.Instance.GetDownloadFolderType(category.Name));
			foreach (FolderTarget target in AppConfig.Instance.GetFolderTargets())
				keep.Add(target.Path);

			string path = Normalize(folder);
			foreach (string k in keep)
			{
				if (StringUtil.IsNotEmpty(k) && string.Equals(Normalize(k), path, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		static string Normalize(string folder)
		{
			return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		void Store()
		{
			AppConfig.Instance.SetDeleteEmptyFolders(new List<string>(folders));
			AppConfig.Instance.Save();
		}
	}
}
