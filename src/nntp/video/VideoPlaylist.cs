using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp.rar;
using NntpApp.task;
using NntpApp.util;

namespace NntpApp.nntp.video
{
    /// <summary>
    /// Builds the ordered list of files to play for a video path. If the path parses as a part of a
    /// multi-part archive, the class collects matching parts from that folder and from recent
    /// download folders. It fills gaps with placeholder items and attaches articles from pending
    /// download tasks by subject. It then listens to download, task and status events to update the
    /// list and raise Changed. Any other path becomes a single existing item. The item list is
    /// guarded by lock(this), and Dispose removes the listeners.
    /// </summary>
    public class VideoPlaylist : IDisposable
    {
        /// <summary>
        /// Exists is false for a placeholder whose part is not on disk. Article is set when a
        /// download task's subject contains Name.
        /// </summary>
        public class Item
        {
            public string Name;
            public string Path;
            public bool Exists;
            public Article Article;
            public byte[] Data;
        }

        public delegate void ChangedHandler();
        
        private List<Item> items = new List<Item>();
        /// <summary>
        /// Stays null for single-file playlists; the event handlers check it and ignore events in
        /// that case.
        /// </summary>
        private UnRarUtil.RarPart partInfo;
        public bool SingleItem;
        /// <summary>
        /// The delegate instances are kept so that these exact handlers can later be removed from
        /// the events.
        /// </summary>
        private FileDownloadedHandler myDownloadedHandler;
        private TaskManager.TaskCreatedHandler myTaskCreated;
        private TaskManager.TaskCreatedListHandler myTaskCreatedList;
        private StatusChangedHandler myStatusChangedHandler;
        public event ChangedHandler Changed;
        
        public VideoPlaylist(string path)
        {
            Init(path);
        }
        
        private void Init(string path)
        {
        	UnRarUtil.RarPart part = null;
        	// Only archive-like names are parsed; a null result still falls back to a single item.
        	if (FileNameUtil.IsArchiveFile(path))
        		part = UnRarUtil.GetPartInfo(path);
        	if (part != null)
        	{
        		this.partInfo = part;
        		ScanParts(path);
				this.RegisterListeners(FileNameUtil.GetFolder(path));
				this.SingleItem = false;
        	}
        	else
        	{
        		Item item = new Item();
        		item.Article = null;
        		item.Path = path;
        		item.Name = FileNameUtil.GetFilenameWithoutFolder(path);
        		item.Exists = true;
        		items.Add(item);
        		SingleItem = true;
        	}
        }
        
        /// <summary>
        /// Part numbers index the parts map. The first file found for each number wins, and the
        /// path's own folder is scanned first, so its files take precedence. Items are then listed
        /// from part 0 to the highest part number, so an item's index equals its part number;
        /// FileDownloaded relies on this. For example, if parts 0 and 2 are found, the list is [0
        /// exists, 1 placeholder, 2 exists].
        /// </summary>
        private void ScanParts(string path)
        {
        	Map<int,string> parts = new Map<int,string>();
        	List<string> folders = GetFolders(path);
        	foreach (string folder in folders)
        	{
        		try
        		{
		        	// An unreadable folder is logged and skipped, and the remaining folders are
		        	// still scanned.
		        	if (!Directory.Exists(folder))
		        		continue;
		        	string[] array = Directory.GetFiles(folder);
		        	foreach (string file in array)
					{
						// A cheap substring filter comes first. A candidate must then parse to the
						// same base name, ignoring case, and the same naming style; a file whose
						// name merely contains the base name is rejected.
						if (file.ToLower().IndexOf(partInfo.BaseName.ToLower()) != -1)
						{
							UnRarUtil.RarPart part = UnRarUtil.GetPartInfo(file);
							if (part == null)
								continue;
							if (partInfo.BaseName.ToLower() != part.BaseName.ToLower())
								continue;
							if (partInfo.NameStyle != part.NameStyle)
								continue;
							if (parts.ContainsKey(part.Part))
								continue;
							parts[part.Part] = file;
						}
					}
        		}
		       	catch (Exception e)
		       	{
		       		AppLog.Log(e);
		       	}
			}
        	// Ensures the opened file itself is listed even if the scan did not find it.
        	if (!parts.ContainsKey(partInfo.Part))
        		parts[partInfo.Part] = path;
        	int max = 0;
        	foreach (int p in parts.Keys)
        		max = Math.Max(max, p);
        	for (int i = 0; i <= max; i++)
        	{
        		string path2 = parts[i];
        		// A part number absent from the map is treated here as a gap and gets a
        		// placeholder named from the base name, index and style.
        		if (path2 == null)
        		{
        			Item item = new Item();
        			item.Exists = false;
        			item.Name = UnRarUtil.CreateRarName(partInfo.BaseName, i, partInfo.NameStyle);
        			item.Path = FileNameUtil.GetFolder(path) + item.Name;
        			items.Add(item);
        		}
        		else
        		{
        			Item item = new Item();
        			item.Exists = true;
        			item.Name = FileNameUtil.GetFilenameWithoutFolder(path2);
        			item.Path = path2;
        			items.Add(item);
        		}
        	}
        	// search tasks for references
        	List<Task> tasks = TaskDownloadScheduler.Instance.GetAllTasks();
        	foreach (Task task in tasks)
        	{
        		if (task is TaskDownload)
        		{
        			TaskDownload td = (TaskDownload)task;
        			Article article = td.GetArticle();
        			Item item = FindItemForArticle(article);
        			if (item != null)
        				item.Article = article;
        		}
        	}
        }
        
        /// <summary>
        /// The subject must contain the base name (case-sensitive). The first item whose Name
        /// appears in the subject is returned, or null if there is none.
        /// </summary>
        private Item FindItemForArticle(Article article)
    	{
        	if (article == null)
        		return null;
        	if (article.Subject == null)
        		return null;
        	if (article.Subject.IndexOf(partInfo.BaseName) == -1)
        		return null;
    		foreach (Item item in items)
    		{
    			if (article.Subject.IndexOf(item.Name) != -1)
    				return item;
    		}
    		return null;
    	}
        
        /// <summary>
        /// The path's folder comes first, followed by each distinct folder of recent downloads.
        /// Set.Add returning true is taken to mean the folder was newly added.
        /// </summary>
        private List<string> GetFolders(string path)
        {
        	List<string> res = new List<string>();
        	Set<string> map = new Set<string>();
        	string folder = FileNameUtil.GetFolder(path);
        	// add current folder
        	res.Add(folder);
        	map.Add(folder);
        	// add download folders of most recent downloads
        	List<string> files = DownloadHistory.Instance.GetNewFiles();
        	foreach (string file in files)
        	{
        		string folder2 = FileNameUtil.GetFolder(file);
        		if (map.Add(folder2))
        			res.Add(folder2);
        	}
        	return res;
        }
        
        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while events change the
        /// list; the Item objects themselves are shared.
        /// </summary>
        public List<Item> GetItems()
        {
        	lock (this)
        	{
        		return new List<Item>(items);
        	}
        }
        
        public void Dispose()
        {
        	UnregisterListeners();
        }
        
        private void UnregisterListeners()
    	{
    		lock (this)
    		{
		    	if (myDownloadedHandler != null) { AppEvents.FileDownloaded -= myDownloadedHandler; myDownloadedHandler = null; }
		    	if (myTaskCreated != null) { TaskManager.Instance.TaskCreated -= myTaskCreated; myTaskCreated = null; }
		    	if (myTaskCreatedList != null) { TaskManager.Instance.TaskCreatedList -= myTaskCreatedList; myTaskCreatedList = null; }
		    	if (myStatusChangedHandler != null) { AppEvents.StatusChanged -= myStatusChangedHandler; myStatusChangedHandler = null; }
    		}
    	}
    	
    	private void RegisterListeners(string folder)
    	{
    		lock (this)
    		{
    			// Removing the old handlers first keeps a repeated call from subscribing twice.
    			UnregisterListeners();
		    	this.myDownloadedHandler = new FileDownloadedHandler(FileDownloaded);
		    	AppEvents.FileDownloaded += myDownloadedHandler;

		    	this.myTaskCreated = new TaskManager.TaskCreatedHandler(TaskCreated);
		    	TaskManager.Instance.TaskCreated += myTaskCreated;

		    	this.myTaskCreatedList = new TaskManager.TaskCreatedListHandler(TaskCreatedList);
		    	TaskManager.Instance.TaskCreatedList += myTaskCreatedList;

		    	this.myStatusChangedHandler = new StatusChangedHandler(StatusChanged);
		    	AppEvents.StatusChanged += myStatusChangedHandler;
    		}
    	}
    	
    	/// <summary>
    	/// Parses a newly appeared file and, if it is a part of this archive, pads the list with
    	/// placeholders up to its part number and then appends it or replaces the existing slot.
    	/// For example, with 2 items and part 4 arriving, placeholders for 2 and 3 are added and
    	/// part 4 is appended. With 3 items and part 1 arriving, items[1] is replaced. Changed is
    	/// raised while the lock is held.
    	/// </summary>
    	private void FileDownloaded(string path)
    	{
    		lock (this)
    		{
    			if (partInfo == null)
    				return;
    			// fast check - to avoid excessive IO on each file download
    			if (path.ToLower().IndexOf(partInfo.BaseName.ToLower()) == -1)
    				return;
    			// slow check
	    		UnRarUtil.RarPart part = UnRarUtil.GetPartInfo(path);
				if (part == null)
					return;
				if (partInfo.BaseName.ToLower() != part.BaseName.ToLower())
					return;
				if (partInfo.NameStyle != part.NameStyle)
					return;
				while (items.Count < part.Part)
				{
					Item item = new Item();
					item.Exists = false;
					item.Name = UnRarUtil.CreateRarName(partInfo.BaseName, items.Count, partInfo.NameStyle);
					item.Path = FileNameUtil.GetFolder(path) + item.Name;
					items.Add(item);
				}
				Item item2 = new Item();
				item2.Exists = true;
				item2.Name = FileNameUtil.GetFilenameWithoutFolder(path);
				item2.Path = path;
				if (items.Count == part.Part)
					items.Add(item2);
				else
					items[part.Part] = item2;
				FireChanged();
    		}
    	}
    	
    	private void TaskCreated(Task task)
    	{
    		TaskCreated(task, true);
    	}
    	
    	/// <summary>
    	/// Only the article lookup runs under the lock; the assignment to the item happens after
    	/// the lock is released.
    	/// </summary>
    	private void TaskCreated(Task task, bool fire)
    	{
    		if (partInfo == null)
    			return;
    		if (task is TaskDownload)
    		{
    			// set article
    			Article article = ((TaskDownload)task).GetArticle();
    			Item item;
    			lock (this)
    			{
	    			item = FindItemForArticle(article);
    			}
				if (item != null)
					item.Article = article;
    		}
    		if (fire)
    			FireChanged();
    	}
        
        /// <summary>
        /// Each task is processed without firing, so the whole batch raises Changed only once.
        /// </summary>
        private void TaskCreatedList(List<Task> tasks)
        {
        	foreach (Task task in tasks)
        		TaskCreated(task, false);
       		FireChanged();
        }
    	
    	/// <summary>
    	/// Changed runs synchronously on whichever thread raised the source event.
    	/// </summary>
    	private void FireChanged()
    	{
    		if (Changed != null)
    			Changed();
    	}
    	
    	private void StatusChanged()
    	{
    		FireChanged();
    	}
	
		/// <summary>
		/// Created or renamed files are treated like completed downloads.
		/// </summary>
		void fsWatcher_Created(object sender, FileSystemEventArgs e)
		{
    		FileDownloaded(e.FullPath);
		}
	
		void fsWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			FileDownloaded(e.FullPath);
		}
    }
}
