/*
 * Drives one download job through a state machine: Initial, Scan, Search, Download, Repair,
 * PostProcess, and finally Finished or Error. Each call to Run performs the step for the current
 * State and returns a RunResult naming the next state and an optional wait. Run never assigns
 * State itself, so whoever calls it must apply RunResult.NextState before the next call. Scan
 * builds a PAR2, PAR1 or article-based repair object, and the later steps share that repair status
 * and the SearchDatabase. Save and Load turn the task into a map and back, and the task also keeps
 * a log of message tokens for display.
 */
using System;using System.Collections.Generic;using System.Threading;using System.Reflection;using System.IO;using NntpApp.util;using NntpApp.par;
using NntpApp.nntp.server;
namespace NntpApp.nntp.autodl	
{
	public class DownloadTask
	{
		/// <summary>
		/// Shared by every task in the process, so IDs are unique per process run; guarded by
		/// syncIDCounter.
		/// </summary>
		static long IDCounter = 1;
		static object syncIDCounter = new object();
		#region error tokens
		/// <summary>
		/// Each token below is written through Log, and Error also stores it as ErrorMsg; the
		/// trailing notes say which take the exception as argument {0}.
		/// </summary>
		public const string LogMessageTokenException = "log_error"; //{0}, Exception
		public const string ErrorParFileNotFound = "err_no_parfile";
		public const string ErrorParFileInvalid = "err_par_invalid";//{0}, Exception
        public const string ErrorInternal = "err_internal";//{0}, Exception
        public const string ErrorRepairFailed = "err_repair_failed";//{0}, Exception
        public const string ErrorPostProcessFailed = "err_postprocess_failed"; //{0}, Exception
        public const string ErrorSearchFailed = "err_search_failed";//{0}, Exception
        public const string ErrorDownloadFailed = "err_download_failed";//{0}, Exception
#endregion
        #region public
        public long				ID;								// id of download artikel
		public string			Name;							// Name of the article download (if empty it is the base name of ParFile)
		public string			ParFile;						// the first or last par file
		public string			BaseName;						// the base name of the par file (without volume numbers and extensions)
		public string			DownloadFolder;					// normally the folder of ParFile
		public List<Article>	Articles;						// a list of all articles in this group that may be downloaded or null
		public List<Article>	OtherArticles;					// all other articles that are currently not searched for
		public DownloadState	State = DownloadState.Initial;	// actual downloadstate		
		public ParRepair		ParRepair;						// instance of a repair for this task
		public ParRepairStatus  ParRepairStatus;				// information about the repair or null if downloadeState==INITIAL
		public SearchResultDatabase SearchDatabase;				// instance of a search result or null
		public bool				DownloadIfIncomplete;			// if neighter all files could be repaired nor completely searched, then download available files
		public volatile bool	IsRunning;						// is this downloadtask running (thread inside? )
		public bool				IsWaiting;						// is this downloadtask waiting
		public DateTime			WaitUntil;						// waitunti
		public DateTime			WaitStarted;					// waitstart
		public int				NumSearches;					// the number of search cycles already passed
		public DateTime			SearchLastTime;					// search last at
		public DateTime			SearchNextTime;					// serch the next time
		public int				CompletePercent;				// complete, so percentage how many files are ready
		public int				AvailablePercent;				// percetage, how many files could be found
		public long				Size;							// the whole size that has to be loaded
		public long				BytesDone;						// so many bytes we've done untill now.
		public string			ErrorMsg;						// some last error message
		public string			OutFolderParent;				// the folder, where OutFolder will be located
		public string			OutFolder;						// the output folder
		public volatile bool	Cancel;							// true, if this download should be canceled
		public bool				ContinueAfterCancel;			// continue after log defines trigger (for debugging only)
		public bool				Pause;							// true, if download should be paused
		/// <summary>
		/// Replaced as a whole rather than edited: Scan fills it from the repair's file
		/// descriptions, and PostProcess refills it from the files really present in OutFolder.
		/// </summary>
		public List<FileItem>	FileItems = new List<FileItem>();//all final files -> used to show in the UI and to identify them for postprocessing
        public bool DeleteWhenFinished = true;					// remove rar and par files when finished
        /// <summary>
        /// Run resets this to -1 before and after each step. UpdateProgress writes it only in the
        /// Download state, and ParProgress_Changed writes it only in the Repair state.
        /// </summary>
        public int				Progress = -1;					// Additional fine-grained result progress to display
		public List<LogMessage>	LogMessages = new List<LogMessage>();//all the status messages
        public string			RecoverySetID;					// a hex-encoded string uniquely defining the recovery set or null
		public long				KnownThreadID = 0;				// the thread id if we know it or 0
		public string			NfoFile;						// If there is an nfo file, this is the link to it
		public string			PreviewFile;					// If there is an image file, this is the link to it.
		public bool				Freezone;						// On the free server? No file size limit. Higher priority.
		public List<string> TempFiles = new List<string>();      // extracted files will be moved to these temp files and deleted on exit

        /// <summary>
        /// Passed to DownloadFileSearch on every Search step; it is not persisted by Save.
        /// </summary>
        public ArticleStatusStore statusStore = null;

		/// <summary>
		/// When false, CreateOutFolder uses OutFolderParent directly instead of making a named
		/// subfolder; Save persists it and Load defaults it to true.
		/// </summary>
		private bool createTaskDirectory = true;
        #endregion

		/// <summary>
		/// Builds a task from a par file. BaseName comes from the par file name with volume parts
		/// stripped, an empty name falls back to BaseName, and a null downloadFolder falls back to
		/// the par file's own folder.
		/// </summary>
		public DownloadTask(string parfile, List<Article> otherArticles, string recoverySetID, long knownThreadID, string name, string downloadFolder, bool freezone, List<string> tempFiles, ArticleStatusStore statusStore, bool createTaskDirectory)
		{
			this.ParFile = parfile;
			this.BaseName = Par2Util.GetBasename(FileNameUtil.GetFilenameWithoutFolder(ParFile));
			this.createTaskDirectory = createTaskDirectory;
			if (StringUtil.IsEmpty(name)) name = this.BaseName;
			if (downloadFolder != null) this.DownloadFolder = downloadFolder; else this.DownloadFolder = FileNameUtil.GetFolder(this.ParFile);
			AppLog.Trace("downloadtask", "new DownloadTask: downloadFolder= "+this.ParFile);
			this.OtherArticles = otherArticles;
			this.statusStore = statusStore;
			this.Init(name, recoverySetID, knownThreadID, freezone, tempFiles);
			AppLog.Trace("downloadtask", "new DownloadTask: name= "+this.Name);
		}

		/// <summary>
		/// Builds a task from a plain article list with no par file, so Scan will use
		/// ArticleRepair. A null downloadFolder falls back to the configured download folder, and
		/// an empty name becomes "Download" in Init.
		/// </summary>
		public DownloadTask(List<Article> articles, string recoverySetID, long knownThreadID, string name, string downloadFolder, bool freezone, List<string> tempFiles, ArticleStatusStore statusStore, bool createTaskDirectory)
		{
			this.statusStore = statusStore;
			this.createTaskDirectory = createTaskDirectory;
            this.Articles = articles;
			if (downloadFolder != null) this.DownloadFolder = downloadFolder; else this.DownloadFolder = AppConfig.Instance.GetDownloadFolder();
			
			this.Init(name, recoverySetID, knownThreadID, freezone, tempFiles);
		}

		/// <summary>
		/// Restores a saved task. The ID is not part of the saved map, so a fresh one is assigned
		/// after Load.
		/// </summary>
		public DownloadTask(Map<string, object> hash)
		{
			Load(hash);
			AssignID();
		}
        #region event
		public delegate void CancelDlg();
		private CancelDlg canceledHandler = null;
		public event CancelDlg OnCanceled // make it synchronized
		{
			add					{ CancelDlg handler, newHandler;
							      // Lock-free subscribe: the combined delegate is swapped in only
							      // if the field still holds the value that was read. Otherwise
							      // another thread changed it meanwhile, and the loop retries with
							      // the new value so that no handler is lost.
							      do{ handler = canceledHandler; newHandler = (CancelDlg)Delegate.Combine(handler, value); }while(Interlocked.CompareExchange(ref canceledHandler, newHandler, handler) != handler); }
			remove				{ CancelDlg handler, newHandler;
							      // Same compare-and-swap retry as add, using Delegate.Remove.
							      do{ handler = canceledHandler; newHandler = (CancelDlg)Delegate.Remove(handler, value); }while(Interlocked.CompareExchange(ref canceledHandler, newHandler, handler) != handler); }
		}
        #endregion
		#region init

		/// <summary>
		/// Normalises the display name. It is trimmed, a trailing ".part" is removed
		/// case-insensitively and the rest trimmed again, so " Movie.PART " becomes "Movie". A null
		/// or empty result becomes "Download".
		/// </summary>
		void Init(string name, string recoverySetID, long knownThreadID, bool freezone, List<string> tempFiles)
		{
			if (name!=null)
			{
				name = name.Trim();
				if (name.ToLower().EndsWith(".part")) name = name.Substring(0, name.Length-".part".Length).Trim();
			}
			if (StringUtil.IsEmpty(name)) name = "Download";
			this.Name = name;
			this.Freezone = freezone;
			this.RecoverySetID = recoverySetID;
			this.KnownThreadID = knownThreadID;
			// A null list is replaced so later code can add to TempFiles without checking.
			this.TempFiles = tempFiles == null ? new List<string>() : tempFiles;
			AssignID();
		}

		void AssignID()
		{
			lock(syncIDCounter)
			{
				// The post-increment under the lock gives the first task ID 1, the next 2, and so
				// on.
				ID = IDCounter++;
			}
		}
		#endregion

        #region count, states
        /// <summary>
        /// ParRepairStatus is null until Scan has built it and is cleared again by Initial, so call
        /// this only after a successful Scan.
        /// </summary>
        public List<FileDescription> GetFiles()
		{
			return this.ParRepairStatus.FileDescriptions;
		}
        #endregion
        #region DownloadTask.RunResult Run()
		/// <summary>
		/// Called continously
		/// </summary>
		/// <returns>the time after which the function should be called again</returns>
		public RunResult Run()
		{
			Progress = -1;
			try
			{
				// Dispatches on the current state. Finished, Error or any other unhandled state
				// falls through to an internal error.
				if (State == DownloadState.Initial) return Initial();
				else if (State == DownloadState.Scan) return Scan();
				else if (State == DownloadState.Download) return Download();
                else if (State == DownloadState.PostProcess) return PostProcess();
                else if (State == DownloadState.Repair) return Repair();
				else if (State == DownloadState.Search) return Search();
				return Error(ErrorInternal);
			}
			catch(Exception e)
			{
				// An interrupted or aborted thread is not logged as an error: the task resets
				// through Initial and returns Scan so the job restarts cleanly.
				if (IsThreadInterruptedException(e)) return Initial();
				LogError(e);
				return Error(ErrorInternal);
			}
			finally
			{
				Progress = -1;
			}
        }
        #endregion
        #region private
        bool IsThreadInterruptedException(Exception e)
		{
			return e != null && (e is ThreadInterruptedException || e is ThreadAbortException);
		}
		/// <summary>
		/// Ensures the output folder exists and drops all repair and search state, so the following
		/// Scan rebuilds it from scratch.
		/// </summary>
		RunResult Initial()
		{
			CreateOutFolder();
			ParRepair = null;
			ParRepairStatus = null;
			SearchDatabase = null;
			
			return GoScan();
		}
		RunResult Scan()
		{
			Log("status_Scan");
			try
			{
				if (ParRepair != null)
				{
					// A repair left over from an earlier scan is stopped first, and failures while
					// stopping are ignored so the new scan can proceed.
					try { ParRepair.Stop(); }catch(Exception){}
					ParRepair = null;
					ParRepairStatus = null;
				}
				// PAR2 is checked before PAR1. A task without a usable par file falls back to its
				// article list, and one with neither fails with ErrorParFileNotFound.
				if (ParFile != null && Par2Util.IsPar2File(ParFile))
				{
					Par2Repair r = new Par2Repair(ParFile);
					ParRepair = r;
					ParRepairStatus = new ParRepairStatus(r);
					// Article-based repairs get no progress subscription, so Progress stays -1 for
					// them during Repair.
					r.Progress.Changed += new ProgressStatusChanged(this.ParProgress_Changed);
				}
				else if (ParFile != null && Par2Util.IsPar1File(ParFile)) 
				{
					Par1Repair r = new Par1Repair(ParFile);
					ParRepair = r;
					ParRepairStatus = new ParRepairStatus(r);
					r.Progress.Changed += new ProgressStatusChanged(this.ParProgress_Changed);
				}
				else if (Articles != null)
				{
					ArticleRepair r = new ArticleRepair(Articles);
					ParRepair = r;
					ParRepairStatus = new ParRepairStatus(r);
				}
				else return Error(ErrorParFileNotFound);

				// The initial scan fills ParRepairStatus.FileDescriptions, which the UI list, the
				// search database, Size and the routing below all read.
				ParRepair.InitialScan();
				List<FileItem> files = new List<FileItem>();
                if (ParRepairStatus != null && ParRepairStatus.FileDescriptions != null)
                {
                    foreach (FileDescription desc in ParRepairStatus.FileDescriptions)
                    {
                        FileItem i = new FileItem();
                        i.Name = desc.FileName;
                        i.Size = desc.FileLength;
                        files.Add(i);
                    }
                }
                FileItems = files;

				if (this.ParRepairStatus.Status == RepairStatus.Invalid) return Error(ErrorParFileInvalid);
				// Kept when already present. After Initial it is null, so a rescan always starts a
				// new database.
				if (SearchDatabase == null) SearchDatabase = new SearchResultDatabase(this, Articles);

				foreach (FileDescription desc in ParRepairStatus.FileDescriptions)
				{
					// Every file already found on disk is offered to the search database so an
					// info or preview file can be picked up without downloading.
					foreach(string filename in desc.FoundFiles)
						SearchDatabase.CheckInfoOrPreview(filename);
				}

                long size = 0;
                // Size is the sum of all described file lengths. For example, two files of 700 and
                // 300 bytes give Size 1000.
                foreach (FileDescription desc in ParRepairStatus.FileDescriptions) size += desc.FileLength;
                Size = size;

				UpdateProgress();
				// Routing order matters: too few recovery blocks leads to Search first, then
				// complete files lead to PostProcess, and only a fixable set goes to Repair. Any
				// other status is treated as an internal error.
				if (this.ParRepairStatus.Status == RepairStatus.NeedMorePars) return GoSearch();
				if (this.ParRepairStatus.Status == RepairStatus.NoRepairNeeded) return GoPostProcess();
				if (this.ParRepairStatus.CanFix()) return GoRepair();
				return Error(ErrorInternal);
			}
			catch(Exception e)
			{
				if (IsThreadInterruptedException(e)) return Initial();
				LogError(e);
				return Error(ErrorParFileInvalid);
			}
        }
        
		RunResult Repair()
		{
			try
			{
				// Reaching Repair without a prior Scan cannot be handled here.
				if (ParRepair == null || ParRepairStatus == null) return Error(ErrorInternal);

				// Rescans what is on disk now, since downloads may have added or completed files
				// since the last check.
				ParRepair.QuickScan();
				ParRepair.ScanFolder();
				UpdateProgress();
				if (this.ParRepairStatus.Status == RepairStatus.Invalid) return Error(ErrorParFileInvalid);
				if (this.ParRepairStatus.Status == RepairStatus.NeedMorePars) 
				{
					// An article-based task has nothing more to search for, so missing blocks end
					// it as a failed download instead of looping back to Search.
					if (Articles != null) return Error(ErrorDownloadFailed);
					return GoSearch();
				}
				if (this.ParRepairStatus.Status == RepairStatus.NoRepairNeeded) return GoPostProcess();
				if (!this.ParRepairStatus.CanFix()) return Error(ErrorInternal);
				Log("status_Repair");
				
				ParRepair.Repair();
				// The folder is rescanned after repairing, and only NoRepairNeeded or Repaired
				// counts as success.
				ParRepair.ScanFolder();
				UpdateProgress();
				if (this.ParRepairStatus.Status != RepairStatus.NoRepairNeeded &&
					this.ParRepairStatus.Status != RepairStatus.Repaired) return Error(ErrorRepairFailed);
				return GoPostProcess();
			}
			catch(Exception e)
			{
				if (IsThreadInterruptedException(e)) return Initial();
				LogError(e);
				return Error(ErrorRepairFailed);
			}
        }
        
		RunResult Search()
		{
			try
			{
				DownloadFileSearch s = new DownloadFileSearch(this, Articles, OtherArticles, statusStore);
				// TimeSpan.MinValue means the search may run now; any other value makes the task
				// stay in Search and wait that long.
				TimeSpan waitTime = s.GetWaitTime();
				if (waitTime != TimeSpan.MinValue) return new RunResult(DownloadState.Search, waitTime);
				s.Run();
				UpdateProgress();
				
				// Downloading starts when the search found new articles, when everything is
				// available, or when the user allows partial downloads. Otherwise the task
				// searches again after one minute.
				if (s.FoundNewArticles || SearchDatabase.GetDownloadAvailablePercent() >= 100 || DownloadIfIncomplete) return GoDownload();
				return new RunResult(DownloadState.Search, new TimeSpan(0, 1, 0));
			}
			catch(Exception e)
			{
				if (IsThreadInterruptedException(e)) return Initial();
				LogError(e);
				return Error(ErrorSearchFailed);
			}
		}
		RunResult Download()
		{
			try
			{
				// Without download permission only freezone tasks proceed; the others stay in
				// Download and retry after one minute.
				if (!ServerPermission.DownloadAllowed && !Freezone) return new RunResult(DownloadState.Download, new TimeSpan(0, 1, 0));
				FileDownloader d = new FileDownloader(this);
				d.Run();
				// After the downloader returns, the repair status decides the next step: fixable
				// or complete leads to Repair, which verifies again before post-processing.
				if (ParRepairStatus.CanFix() || ParRepairStatus.Status == RepairStatus.NoRepairNeeded) return GoRepair();
				// A paused or cancelled task stays in the Download state with no wait rather than
				// going back to searching.
				if (Pause || Cancel) return GoDownload();
				if (IsOtherDownloadCurrentlyRunning()) return new RunResult(DownloadState.Download, new TimeSpan(0, 0, 30));
				// Still not fixable after downloading, so more blocks or articles must be searched
				// for.
				return GoSearch();
			}
			catch(Exception e)
			{
				if (IsThreadInterruptedException(e)) return Initial();
				LogError(e);
				return Error(ErrorDownloadFailed);
			}
        }
        
		RunResult PostProcess()
		{
			// Do post processing
			try
			{
				// Post-processing means everything is present, so CompletePercent is forced to 100
				// and AvailablePercent raised to at least 100.
				CompletePercent = 100;
                AvailablePercent = Math.Max(AvailablePercent, 100);
				
				// A final quick scan guards against files changing between Repair and now.
				ParRepair.QuickScan();
				if (this.ParRepairStatus.Status != RepairStatus.NoRepairNeeded &&
					this.ParRepairStatus.Status != RepairStatus.Repaired) return Error(ErrorRepairFailed);
				CreateOutFolder();
				DownloadPostProcessing postProcessor = new DownloadPostProcessing(this, ParRepairStatus.FileDescriptions, OutFolder);
				Log("status_PostProcess");
				bool ok = postProcessor.Run();
				// The UI list is rebuilt from the actual output files even when post-processing
				// failed, so partial results stay visible.
				FileItems = GetDownloadItemsFromOutFolder(OutFolder);
				if (!ok) return Error(ErrorPostProcessFailed);
            }
			catch(Exception e)
			{
				if (IsThreadInterruptedException(e)) return Initial();
				LogError(e);
				return Error(ErrorPostProcessFailed);
			}
			return GoFinished();
		}

		/// <summary>
		/// Returns an empty list for an empty path or on any error.
		/// </summary>
		List<FileItem> GetDownloadItemsFromOutFolder(string outpath)
		{
			List<FileItem> res = new List<FileItem>();
			try
			{
				if (StringUtil.IsNotEmpty(outpath))
					_GetDownloadItemsFromFolder(res, new DirectoryInfo(outpath));
			}catch{}
			return res;
		}

		/// <summary>
		/// Recurses into subfolders before listing this folder's own files, so deeper files come
		/// first in the list. A folder that throws is skipped while its siblings are still listed.
		/// </summary>
		void _GetDownloadItemsFromFolder(List<FileItem> items, DirectoryInfo dir)
		{
			try
			{
				if (!dir.Exists) return;
				foreach(DirectoryInfo d in dir.GetDirectories()) _GetDownloadItemsFromFolder(items, d);
				foreach(FileInfo f in dir.GetFiles())
				{
					FileItem item = new FileItem();
					item.Name = f.Name;
					item.Size = f.Length;
					item.Path = f.FullName;
					items.Add(item);
                }
			}
			catch{}
		}
        #endregion
		#region public
		public static string GetWizardFolder()
		{
			// The folder name is taken from resources with "wizard" as the default and lies inside
			// the configured download folder.
			return Path.Combine(AppConfig.Instance.GetDownloadFolder(), Resources.Instance.Get("wizard_folder", "wizard"));
        }
        
		public bool IsOtherDownloadCurrentlyRunning()
		{
			// Always returns false, so the 30-second wait in Download is not reached.
			return false;
		}
		#endregion
		#region computation
		#region create the folder
		/// <summary>
		/// Runs at most once per task: once OutFolder is set, including by Load, it is returned
		/// unchanged.
		/// </summary>
		string CreateOutFolder()
		{
			if (OutFolder != null) return OutFolder;
			string wizardFolder = GetWizardFolder();
			// if we have a parent, then all folders come from the parent
            // (this can be the case if the input was an nzb so there can be more than one download in one download task)
			if (OutFolderParent != null) wizardFolder = OutFolderParent; 
			// This placeholder is always overwritten: either by OutFolderParent or by the first
			// loop candidate.
			string res = "tmp";
			if (!createTaskDirectory) res = OutFolderParent; 
            else
            {
                string n = Name;
                // Path separators are turned into spaces so the name stays one folder level. It is
                // then filtered and cut to the platform's maximum file name length.
                n = n.Replace("\\", " ");
                n = n.Replace("/", " ");
                AppLog.Trace("downloadtask", "DownloadTask.CreateOutFolder: name="+n);
                n = StringUtil.Left(SecurityUtil.CheckFilename(n, false), PlatformSpecific.Instance.GetMaximumFilenameLength()).Trim();
                // Tries "Name", then "Name (2)" up to "Name (99)", taking the first one that does
                // not exist. If all exist, res is left at the "(99)" path.
                for (int i = 1; i < 100; i++)
                {
                    res = Path.Combine(wizardFolder, n + (i != 1 ? " (" + i + ")" : string.Empty));
                    if (!Directory.Exists(res))
                    {
						break;
                    }
                }
			}
			FileUtil.CreateFolder(res);
			OutFolder = res;
			return res;
		}
		#endregion
		#region Error, GoXXX
		/// <summary>
		/// Logs the token, keeps it as ErrorMsg for display, and moves to Error without a wait.
		/// </summary>
		RunResult Error(string error)
		{
			Log(error);
			ErrorMsg = error;
			return new RunResult(DownloadState.Error);
		}
		RunResult GoRepair() { return new RunResult(DownloadState.Repair); }
		RunResult GoSearch() { return new RunResult(DownloadState.Search); }
		RunResult GoPostProcess() { return new RunResult(DownloadState.PostProcess); }
		/// <summary>
		/// Only the transition to Finished writes a status message; the other Go methods just
		/// return the next state.
		/// </summary>
		RunResult GoFinished() { Log("status_Finished"); return new RunResult(DownloadState.Finished); }
		RunResult GoDownload() { return new RunResult(DownloadState.Download); }
		RunResult GoScan() { return new RunResult(DownloadState.Scan);}
        #endregion
        #region update
        //recalculates the progress values
        public void UpdateProgress()
		{
			int v = 0;
			if (SearchDatabase != null)
			{
				long total;
				// BytesDone is written through the out parameter, and the total is not used.
				v = SearchDatabase.GetDownloadCompletePercent(out BytesDone, out total);
			}
			CompletePercent = v;

			v = 0;
			if (SearchDatabase != null) v = SearchDatabase.GetDownloadAvailablePercent();
			// Negative values from the database are clamped to 0.
			v = Math.Max(0, v);
			AvailablePercent = v;

			if (State == DownloadState.Download)
				Progress = CompletePercent;
        }
		/// <summary>
		/// Reverses Save. The casts require each key to hold a value of the saved type.
		/// </summary>
		public void Load(Map<string, object> hash)
		{
		    
			Name = (string)hash["name"];
			ParFile = (string)hash["parfile"];
			BaseName = (string)hash["basename"];
			DownloadFolder = (string)hash["downloadfolder"];
			State = (DownloadState)hash["state"];
			DownloadIfIncomplete = (bool)hash["downloadIfIncomplete"];
			IsWaiting = (bool)hash["isWaiting"];
			WaitUntil = (DateTime)hash["waitUntil"];
			WaitStarted = (DateTime)hash["waitStarted"];
			NumSearches = (int)hash["numSearches"];
			SearchLastTime = (DateTime)hash["searchLastTime"];
			SearchNextTime = (DateTime)hash["searchNextTime"];
			CompletePercent = (int)hash["completePercent"];
			AvailablePercent = (int)hash["availablePercent"];
			Size = (long)hash["size"];
			ErrorMsg = (string)hash["errorMsg"];
			OutFolder = (string)hash["outFolder"];
			OutFolderParent = (string)hash["outFolderParent"];
			Pause = (bool)hash["pause"];
			Cancel = (bool)hash["cancel"];
			DeleteWhenFinished = (bool)hash["deleteWhenFinished"];
			RecoverySetID = (string)hash["recoverySetID"];
            KnownThreadID = (long)hash["knownThreadID"];
			if (hash["createTaskDirectory"] != null) this.createTaskDirectory = (bool)hash["createTaskDirectory"];
			else this.createTaskDirectory = true;

			// Three log formats are accepted: the current "logmessages" list of maps, a "log" list
			// of LogMessage objects, and a "log" list of plain strings.
			if (hash["logmessages"] is List<object>)
			{
				List<object> l = hash["logmessages"] as List<object>;
				List<LogMessage> log = new List<LogMessage>();
				foreach(Map<string, object> v in l)
				{
					LogMessage m = new LogMessage();
					m.MessageToken = (string)v["token"];
					if (v["values"] != null) m.Values = ((List<object>)v["values"]).ToArray();
					else m.Values = new object[0];
					// Timestamps are stored as ticks by Save and rebuilt here.
					m.TimeStamp = new DateTime((long)v["timestamp"]);
					log.Add(m);
				}
				LogMessages = log;
			}
			else if (hash["log"] is List<LogMessage>)
			{
				try
				{
					List<LogMessage> t = new List<LogMessage>((List<LogMessage>)hash["log"]);
					LogMessages = t;
				}
				catch(Exception e)
				{
					AppLog.Log(e);
					LogMessages = new List<LogMessage>();
				}
			}
			else
			{
				List<string> msgs = LoadList<string>(hash, "log");
				if (msgs != null) { LogMessages.Clear(); foreach(string m in msgs) LogMessages.Add(new LogMessage(m)); }
			}
			int maxEntries = 1500;
			// Keeps only the newest 1500 messages. For example, 2000 entries give GetRange(500,
			// 1500), dropping the oldest 500.
			if (LogMessages.Count > maxEntries) LogMessages = new List<LogMessage>(LogMessages.GetRange(LogMessages.Count-maxEntries, maxEntries));
			NfoFile = (string)hash["nfoFile"];
			PreviewFile = (string)hash["previewFile"];
			// Read with ContainsKey so maps without this key load as non-freezone.
			this.Freezone = hash.ContainsKey("freezone") && (bool)hash["freezone"];
            
            Articles = LoadList<Article>(hash, "articles");
			OtherArticles = LoadList<Article>(hash, "otherArticles");

            List<object> file_Items = hash["file_Items"] as List<object>;
			if (file_Items == null)
			{
				// When no item list was saved, a finished task lists its output folder instead.
				// Unfinished tasks keep the list they already have.
				if (State == DownloadState.Finished) FileItems = GetDownloadItemsFromOutFolder(OutFolder);
			}
			else
			{
				List<FileItem> items = new List<FileItem>();
				foreach(Map<string, object> a in file_Items)
				{
					FileItem i = new FileItem();
					i.Name = (string)a["name"];
					i.Path = (string)a["path"];
					i.Size = (long)a["size"];
					// Entries without a name are dropped.
					if (i.Name != null) items.Add(i);
				}
				FileItems = items;
            }
            
			List<string> tmp = LoadList<String>(hash, "tempFiles");
			TempFiles = tmp==null ? new List<string>() : tmp;
		}

		/// <summary>
		/// Returns null when the key does not hold a List&lt;object&gt;. Elements that are not of
		/// type T are skipped silently, so the result can be shorter than the stored list.
		/// </summary>
		static List<T> LoadList<T>(Map<string, object> hash, string name)
		{
			List<object> l = hash[name] as List<object>;
			if (l == null) return null;
			List<T> res = new List<T>(l.Count);
			foreach(object o in l)
				if (o is T) res.Add((T)o);
			return res;
		}

		public Map<string, object> Save()
		{
			Map<string, object> hash = new Map<string, object>();
			hash["name"] = Name;
			hash["parfile"] = ParFile;
			hash["basename"] = BaseName;
			hash["downloadfolder"] = DownloadFolder;
			// Only Finished and Error are persisted. Every other state is saved as Initial, so a
			// restored task starts again with a fresh scan.
			hash["state"] = (int) (State == DownloadState.Finished || State == DownloadState.Error ? State : DownloadState.Initial);
			hash["downloadIfIncomplete"] = DownloadIfIncomplete;
			hash["isWaiting"] = IsWaiting;
			hash["waitUntil"] = WaitUntil;
			hash["waitStarted"] = WaitStarted;
			hash["numSearches"] = NumSearches;
			hash["searchLastTime"] = SearchLastTime;
			hash["searchNextTime"] = SearchNextTime;
			hash["completePercent"] = CompletePercent;
			hash["availablePercent"] = AvailablePercent;
			hash["size"] = Size;
			hash["errorMsg"] = ErrorMsg;
			hash["outFolder"] = OutFolder;
			hash["outFolderParent"] = OutFolderParent;
			hash["pause"] = Pause;
			hash["cancel"] = Cancel;
			hash["deleteWhenFinished"] = DeleteWhenFinished;
            hash["recoverySetID"] = RecoverySetID;
            hash["knownThreadID"] = KnownThreadID;
			hash["createTaskDirectory"] = createTaskDirectory;

			List<object> fileitems = new List<object>();
			foreach(FileItem fi in FileItems)
			{
				Map<string, object> hash2 = new Map<string, object>();
				hash2["name"] = fi.Name;
				hash2["path"] = fi.Path;
				hash2["size"] = fi.Size;
				fileitems.Add(hash2);
			}
			hash["file_Items"] = fileitems;

			List<object> logs = new List<object>();
			foreach(LogMessage m in LogMessages)
			{
				Map<string, object> m2 = new Map<string, object>();
				m2["token"] = m.MessageToken;
				// The values array is copied into a list, and Load turns it back into an array.
				m2["values"] = new List<object>(m.Values);
				m2["timestamp"] = m.TimeStamp.Ticks;
				logs.Add(m2);
			}
			hash["logmessages"] = logs;

			hash["nfoFile"] = NfoFile;
			hash["previewFile"] = PreviewFile;
			hash["freezone"] = Freezone;
			// Article lists are kept only while the task can still need them; a finished task is
			// saved without them.
			if (State != DownloadState.Finished)
			{
				hash["articles"] = Articles;
				hash["otherArticles"] = OtherArticles;
			}
			hash["tempFiles"] = TempFiles;
			return hash;
		}
		#endregion
		#endregion
		public void FireCanceled()
		{
			// Exceptions from handlers are swallowed. Because a multicast delegate stops at the
			// first throwing handler, the handlers after it are not called.
			try { if (canceledHandler != null) canceledHandler(); } catch(Exception){}
		}
		public void DeleteTempFiles()
		{
			if (TempFiles != null && TempFiles.Count > 0)
			{
				// The list is swapped out before deletion is handed on, so a second call does not
				// pass the same files again and new temp files go to the fresh list.
				List<string> td = new List<string>(TempFiles);
				TempFiles = new List<string>();
				AutoDownloadManager.Instance.DeleteTempFiles(td);
			}
		}
		public void Log(string msg, params object[] args)
		{
			// A null token is ignored. The list is locked so that log writes from several threads
			// do not corrupt it.
			if (msg == null) return;
			lock(LogMessages) {LogMessages.Add(new LogMessage(msg, args));}
		}
		public void LogError(Exception e)
		{
			// The exception is kept both as a task message for the UI and in the application log.
			if (e!=null)
			{ Log(LogMessageTokenException, e); AppLog.Log("Download wizard", e); }
		}
		
		/// <summary>
		/// Subscribed in Scan for PAR1 and PAR2 repairs. Progress reports from other phases, such
		/// as the initial scan, are ignored.
		/// </summary>
		void ParProgress_Changed(string title, int percent)
		{
			if (State == DownloadState.Repair)
				Progress = percent;
		}
		#region class LogMessage
		/// <summary>
		/// Holds a message token, its format values and the local time it was created. The
		/// parameterless constructor and setters let Load rebuild entries field by field.
		/// </summary>
		[Serializable]
		[Obfuscation(Exclude=true)]
		public class LogMessage
		{
			string msgToken;
			object[] values;
			DateTime timeStamp;

			public LogMessage(){}
			public LogMessage(string msgToken, params object[] args)
			{
				timeStamp = DateTime.Now;
				this.msgToken = msgToken;
				values = args;
			}

			public string MessageToken { get{return msgToken;} set{msgToken = value;} }
			public object[] Values { get{return values;} set{values = value;}}
			public DateTime TimeStamp { get {return timeStamp;} set {timeStamp = value;} }
		}
		#endregion
		#region Class RunResult
		/// <summary>
		/// DoWait is false when the next state should follow immediately, and true when WaitTime
		/// gives a delay before calling Run again.
		/// </summary>
		public class RunResult
		{
			public DownloadState NextState;
			public bool DoWait;
			public TimeSpan WaitTime;

			public RunResult(DownloadState nextState) { this.NextState = nextState; DoWait = false; }
			public RunResult(DownloadState nextState, TimeSpan waitTime) { this.NextState = nextState; this.DoWait = true; this.WaitTime = waitTime; }
		}
        #endregion
        #region Class FileItem
        /// <summary>
        /// One file shown to the user. Path is set only for files listed from the output folder,
        /// not for entries built by Scan.
        /// </summary>
        public class FileItem
		{
			public string Name, Path;
			public long Size;

			public FileItem(){}
		}
        #endregion
    }
}
