/*
 * Runs a background pass that inspects one or more file groups of news articles and builds a list
 * of candidate download items that can each be handed to the auto-download manager. Start runs Run
 * on its own thread. For each group, Run tries detection strategies in a fixed order: par/par2
 * files, NZB files, complete rar series, a single direct file, audio/image sets, then SeriesFinder
 * series. It stops at the first strategy that yields items. Every new item goes through
 * AddDownloadItem, which derives its totals, renames all items and raises ItemsChanged. Small
 * files downloaded only for inspection are tracked so that Cancel can delete them once Run has
 * ended.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using NntpApp.util;
using NntpApp.par;
using NntpApp.nntp.rar;
using NntpApp.nntp.verify;
using NntpApp.nntp.server;

namespace NntpApp.nntp.autodl {
    public class DownloadWizardSelectLoader {
        /// <summary>
        /// A candidate download produced by one strategy. Items built from par files carry paths in
        /// PathParFiles and the group's articles in OtherArticles. All other items list their
        /// articles directly in Articles. Hash identifies the described file set, so ProcessParFile
        /// can attach further par volumes of the same set to an existing item.
        /// </summary>
        public class DownloadItem {
            public DownloadWizardSelectLoader Loader;
			public string Hash;
            public string Name;
            public List<VerifyFileInfo> Files = new List<VerifyFileInfo>();
            public List<Article> OtherArticles;                            // set only on the first item of 'PathParFiles'
			public List<Article> Articles = new List<Article>();             // do not use ref, because files may be added later and then this will be unsynchronized
			public List<string> PathParFiles = new List<string>();
            /// <summary>
            /// NumFiles and Size are not set by the strategies; AddDownloadItem derives them from
            /// Files.
            /// </summary>
            public int NumFiles;
			public long Size;
			public Filegroup Filegroup;
            public string FilegroupName;                                      // title of the Filegroup might be changed later, so we have to cache it here
            public bool Freezone;
			public DownloadTask Task;                                         // optional
			
			public DownloadItem(DownloadWizardSelectLoader loader) {
				this.Loader = loader;
			}
			
			/// <summary>
			/// Uses no temp folder and asks for a task directory to be created.
			/// </summary>
			public DownloadTask StartDownload(string downloadFolder) {
				return StartDownload(null, downloadFolder, true);
			}
			
			/// <summary>
			/// The par route wins: if at least one par file was downloaded, the first path and
			/// OtherArticles go to AddTask. Otherwise the article list and Hash go to
			/// AddTaskArticles. An item with neither returns null. Task is only overwritten when
			/// the manager hands back a task through the out parameter.
			/// </summary>
			public DownloadTask StartDownload(string tempFolder, string downloadFolder, bool createTaskDirectory) {
				List<string> tempFiles = new List<string>();
				// A copy taken under the loader's lock, so the worker can keep adding paths while
				// the task is created.
				if (Loader != null) tempFiles = Loader.GetTempFiles();
				
				if (PathParFiles.Count >= 1) {
					DownloadTask task;
					AutoDownloadManager.Instance.AddTask(PathParFiles[0], OtherArticles, this.Filegroup.FilegroupID, Name, tempFolder, downloadFolder, Freezone, tempFiles, Loader.statusStore, createTaskDirectory, out task);
					if (task != null) this.Task = task;
					return task;
				} else if (Articles.Count >= 1) {
					DownloadTask task;
					AutoDownloadManager.Instance.AddTaskArticles(Articles, Hash, this.Filegroup.FilegroupID, Name, tempFolder, downloadFolder, Freezone, tempFiles, Loader.statusStore, createTaskDirectory, out task);
					if (task != null) this.Task = task;
					return task;
				} else {
					return null;
				}
			}
		}
		
		/// <summary>
		/// Orders items by Name, which UpdateTaskNames may already have sanitized, truncated or
		/// suffixed.
		/// </summary>
		public class SortName : DelegateComparer<DownloadItem> {
			public override IComparable Get(DownloadWizardSelectLoader.DownloadItem item) {
				return item.Name;
			}
		}

        /// <summary>
        /// Raised on the worker thread with a fresh copy of the item list, so handlers can keep it
        /// while more items are added. It is suppressed once cancel is set.
        /// </summary>
        public delegate void ItemsChangedDlg(List<DownloadItem> items);
        public event ItemsChangedDlg ItemsChanged;

        public delegate void FinishedDlg();
        /// <summary>
        /// Raised from Run's finally block, so it fires after a normal end, a cancel or an
        /// exception alike.
        /// </summary>
        public event FinishedDlg Finished;

        ArticleStatusStore statusStore;
		List<DownloadItem> items = new List<DownloadItem>();
		/// <summary>
		/// Written by Cancel and polled by the worker without a lock; volatile makes the worker see
		/// the change.
		/// </summary>
		volatile bool cancel;
		/// <summary>
		/// threadRunning becomes true once Start launches Run, and threadFinished becomes true when
		/// Run ends. RunDeleteTempFiles waits only while the first is true and the second is false.
		/// </summary>
		bool threadRunning;
		bool threadFinished;
		bool deleteTempThreadStarted;
		/// <summary>
		/// Each constructor sets exactly one of filegroups and filegroup; Run handles whichever is
		/// non-null.
		/// </summary>
		List<Filegroup> filegroups;
        Filegroup filegroup;
		/// <summary>
		/// Paths of par/NZB files fetched for inspection. Guarded by lock(this) because Cancel's
		/// deletion thread and StartDownload read it.
		/// </summary>
		List<string> tempFiles = new List<string>();
		/// <summary>
		/// Handed to NntpUtil.DownloadFile for the inspection downloads; it must be set before
		/// Start to take effect.
		/// </summary>
		public string TempFolder;
		
		public DownloadWizardSelectLoader(List<Filegroup> filegroups, ArticleStatusStore store) {
			this.filegroups = filegroups;
            this.statusStore = store;
		}
		
		public DownloadWizardSelectLoader(Filegroup filegroup, ArticleStatusStore store) {
			this.filegroup = filegroup;
			this.statusStore = store;
		}
		
		/// <summary>
		/// Repeated calls start at most one deletion thread, because the flag is tested and set
		/// under the same lock.
		/// </summary>
		public void Cancel() {
            lock (this) {
                this.cancel = true;

                // start thread that waits for Run() (of this class) to finish and then deletes
                // the temp.files that were downloaded so far.
                if (!deleteTempThreadStarted) {
                    deleteTempThreadStarted = true;
                    ThreadUtil.StartThread("DownloadWizardTempFiles", new ThreadStart(RunDeleteTempFiles));
                }
            }
		}
		
		/// <summary>
		/// The thread is started at most once; threadRunning is never reset, so later calls do
		/// nothing.
		/// </summary>
		public void Start() {
			try {
				lock (this) {
					if (!threadRunning) {
						threadRunning = true;
						ThreadUtil.StartThread("DownloadWizardSelectLoader", new ThreadStart(Run));
					}
				}
			} catch (Exception ex) {
				AppLog.Log("DownloadWizardSelectLoader (1)", ex);
			}
        }

        /// <summary>
        /// In list mode each group may be swapped for the server's version by GetThreadArticles,
        /// and that version is written back into the list supplied to the constructor. The test
        /// flag strips par articles so later strategies can be exercised.
        /// </summary>
        private void Run() {
			try {
				if (filegroups != null) {
					for (int i=0; i<filegroups.Count; i++) {
						if (cancel) break;
						Filegroup thread = filegroups[i];
						List<Article> articles = GetThreadArticles(ref thread);
					    if (thread != null) filegroups[i] = thread;
						if (ClientTest.Instance.TestDownloadWizardNoPar) articles = RemoveParFiles(articles);
						Run(thread, articles);
					}
				}
				
				// Single-group mode uses the group's own articles as they are: nothing is fetched
				// from the server and no par search runs.
				if (filegroup != null) this.Run(filegroup, filegroup.Articles);
			
            } catch (Exception ex) {
				AppLog.Log("DownloadWizardSelectLoader (2)", ex);
            } finally {
				try {
					if (Finished != null) Finished();
				} catch (Exception ex) {
					AppLog.Log(ex);
				}
				
                // threadFinished is set in finally, so RunDeleteTempFiles is woken by PulseAll
                // even when Run threw.
                lock (this) {
					threadFinished = true;
					Monitor.PulseAll(this);
				}
            }
		}

        /// <summary>
        /// Each strategy returns the number of items it created, and the next one runs only while
        /// that count is still zero. The cancel flag is checked after every strategy so a cancelled
        /// run stops between network-bound steps.
        /// </summary>
        private void Run(Filegroup thread, List<Article> articles) {
            try {
                Article.SetArticleStatusStoreInArticles(articles, statusStore);                
                
                // The status store is applied before this guard, so articles are tagged even when
                // the group is then skipped.
                if (articles == null || articles.Count == 0 || thread == null) return;
                
                // If this contains par/par2 data that holds complete binaries, we download all articles.
                int downloadedParFiles = ProcessParFiles(thread, articles);
				if (cancel) return;
				
                // Check for NZB files to download.
				if (downloadedParFiles == 0 && !ClientTest.Instance.TestDownloadWizardNoNzb)
				{
					downloadedParFiles = ProcessNZBFiles(thread, articles);
					if (cancel) return;
				}
				
				// Check for rar archives whose parts are all complete.
				if (downloadedParFiles == 0)
				{
					downloadedParFiles = ProcessRarArchives(thread, articles);
					if (cancel) return;
				}
				
				// If this is a single file article, download it if it's complete.
				if (downloadedParFiles == 0 && articles.Count == 1)
				{
					downloadedParFiles = ProcessDirectDownload(thread, articles);
					if (cancel) return;
				}
				
				// Check for audio/image files. Do not download them if some files are incomplete.
				if (downloadedParFiles == 0) {
					downloadedParFiles = ProcessAudioImage(thread, articles);
					if (cancel) return;
				}

				// Find series of files using the SeriesFinder
				if (downloadedParFiles == 0) {
					downloadedParFiles = ProcessUsingSeriesFinder(thread, articles);
					if (cancel) return;
				}
            } catch (Exception ex) {
				AppLog.Log("DownloadWizardSelectLoader (3)", ex);
            }
        }

		// Check for rar files. Only series whose parts are all complete are used, and nothing
		// is used if there are too many different series.
		private int ProcessRarArchives(Filegroup thread, List<Article> articles) {
			// Complete articles are grouped by lowercase rar base name and part number. After the
			// subject sort, the first article for a duplicate part wins. A series is used only if
			// its parts are numbered 0 to count-1 without gaps. For example, {0,1,2} is used,
			// while {0,1,3} and {1,2} are skipped because key 2 or key 0 is absent.
			try {
				// clone, because we're gonna sort
				articles = new List<Article>(articles);
				
				Article.SortBySubject(articles);
				
				Map<string,Map<int,Article>> hBaseNames = new Map<string,Map<int,Article>>();
				List<string> baseNames = new List<string>();
				int maxPart = 0;
				
				foreach (Article article in articles) {
					try {
						if (!article.IsComplete()) continue;
						
						// determine filename
						string filename = NntpUtil.GetFilenameFromSubject(article.Subject);
						if (StringUtil.IsEmpty(filename)) continue;
						
						// decode filename
						UnRarUtil.RarPart rp = UnRarUtil.GetPartInfo(filename);
						if (rp == null) continue;
						
						if (rp.Part > maxPart) maxPart = rp.Part;
						
						string baseLower = rp.BaseNameLowerCase;
						Map<int,Article> parts = null;
						
						if (!hBaseNames.ContainsKey(baseLower)) {
							hBaseNames[baseLower] = parts = new Map<int,Article>();
							baseNames.Add(baseLower);
						} else {
							parts = hBaseNames[baseLower];
						}
						
						if (!parts.ContainsKey(rp.Part)) parts[rp.Part] = article;
					} catch (Exception ex) {
						AppLog.Log(ex);
					}
				}
				
                // Gives up on 25 or more distinct base names, or on 5 or more when every part
                // number seen was 0.
                if (baseNames.Count >= 25 || (baseNames.Count >= 5 && maxPart == 0)) {
                    return 0;
                }
                
                int num = 0;
				foreach (string baseName in baseNames) {
					bool complete = true;
					
					// add to 'arts'
					Map<int,Article> parts = hBaseNames[baseName];

					List<Article> arts = new List<Article>();
                    int count = parts.Count;
					for (int i=0; i<count; i++) {
						if (!parts.ContainsKey(i)) {
							complete = false;
							break;
						}
						arts.Add(parts[i]);
					}
					if (!complete) continue;
					
					// create VerifyFileInfoList
					List<VerifyFileInfo> vis = ToVerifyFileInfoList(arts);
					string hash = VerifyUtil.GetFileHash(vis);
		
					// create DownloadItem
					string name = (baseNames.Count == 1) ? FixFilegroupName(thread.Title) : baseName;
					
					DownloadItem di = new DownloadItem(this);
					di.Hash = hash;
					di.Files = vis;
					di.Filegroup = thread;
					di.FilegroupName = name;
					di.Name = name;
					di.Freezone = (thread != null) && thread.FlagUpload;
					di.Articles = arts;
					
					this.AddDownloadItem(di);
					num++;
				}
				
				return num;
            } catch (Exception ex) {
                AppLog.Log(ex);
                return 0;
            }
		}
		
        // Check for audio/image files. Do not download them if some files are incomplete.
        private int ProcessAudioImage(Filegroup thread, List<Article> articles) {
            // A single incomplete article rejects the whole group. Otherwise one item holds all
            // articles, including those that are neither audio nor image.
            try {
				// have to clone, because we're gonna sort
				if (articles.Count == 0) return 0;
				articles = new List<Article>(articles);
				
				Article.SortBySubject(articles);
				
				int audioFiles = 0;
				int imageFiles = 0;
				foreach (Article article in articles) {
					if (!article.IsComplete()) return 0;
					if (NntpUtil.IsMaybeImageMessage(article)) imageFiles++;
                    if (NntpUtil.IsAnyExtension(article.Subject, NntpUtil.ExtensionAudio)) audioFiles++;
				}
				// Integer halving sets the threshold: with 5 articles, 5/2 = 2, so 2 audio files
				// are enough. One article may count as both image and audio.
				bool isAudio = audioFiles >= articles.Count/2;
				bool isImage = imageFiles >= articles.Count/2;

				if (!isAudio && !isImage) return 0;

				List<VerifyFileInfo> vis = ToVerifyFileInfoList(articles);
				string hash = VerifyUtil.GetFileHash(vis);
                
                DownloadItem di = new DownloadItem(this);
                di.Hash = hash;
                di.Files = vis;
				di.Filegroup = thread;
				di.FilegroupName = FixFilegroupName(thread.Title);
				di.Name = FixFilegroupName(thread.Title);
				di.Freezone = (thread != null) && thread.FlagUpload;
                di.Articles = articles;

                AddDownloadItem(di);

                return 1;
            } catch (Exception ex) {
                AppLog.Log(ex);
                return 0;
            }
        }
		
        // Returns the number of parfiles downloaded.
		private int ProcessParFiles(Filegroup thread, List<Article> articles) {
			// To avoid downloading all articles (which might be a lot) just to find out
			// whether we have par files with enough blocks to recover all files.
			// So, first sort the articles by size. Then one by one add articles and
			// download them if all of them together are not too large.
			articles = SortSmallestArticlesFirst(articles);
			// The 500000-byte budget is shared by both passes. The second pass accepts par or
			// par2, and finished skips par2 articles already handled in the first pass.
			Set<Article> finished = new Set<Article>();
			
			long maxTotalSize = 500000;
			int downloadNum = 0;
			
			for (int downloaded=1; downloaded<=2; downloaded++) { // first par2 then par
				foreach (Article article in articles) {
					if (cancel) break;
					
					try {
						if (downloaded == 1) {
							if (!VerifyUtil.IsPar2Article(article)) {
								continue;
							}
						} else {
							if (!VerifyUtil.IsParOrPar2Article(article)) {
								continue;
							}
						}
						
						if (!finished.Add(article)) {
							continue;
						}
		
						// An article larger than the remaining budget ends the pass if an item was
						// already accepted, or if it exceeds 3 MiB (3145728 bytes). Example: the
						// first par2 is 1000000 bytes and nothing is accepted yet, so it is
						// downloaded and the budget drops to -500000. Because of the ascending
						// sort, the next article then stops the pass once an item exists. The
						// break leaves only this pass; the second pass still runs.
						if ((article.Size > maxTotalSize) && ((downloadNum > 0) || (article.Size > 3 * 1024*1024)))
						{
							break;
						}
						
						// The budget is charged before the download, so a failed download still
						// uses it up.
						maxTotalSize -= article.Size;
						
						string tempFile = DownloadFile(article, thread);
						if (cancel) break;
						
						if (tempFile != null) {
							// The full size-sorted list becomes OtherArticles of a newly created
							// item.
							if (ProcessParFile(thread, article, tempFile, articles)) {
								downloadNum ++;
							}
						}
					} catch (Exception ex) {
						AppLog.Log(ex);
					}
				}
			}
			
			return downloadNum;
		}
		
        /// <summary>
        /// Lists the files a downloaded par file describes and rejects par files that describe
        /// none. A par file whose hash matches an existing item is only appended to that item's
        /// PathParFiles, which is how several volumes of one set end up in a single item. That path
        /// raises no ItemsChanged. Both outcomes return true, so both count as a download.
        /// </summary>
        private bool ProcessParFile(Filegroup thread, Article article, string path, List<Article> otherArticles) {
			try {
				// Check if file exists.
				if (!FileUtil.ExistsFile(path)) return false;
			
				// Get files and check whether there is at least one.
				List<VerifyFileInfo> files = VerifyManager.ListFiles(path);
				
				if (files == null || files.Count == 0) return false;
				files.Sort(new VerifyFileInfo.SortFilename());
				
				// Check if there is already a DownloadItem with the same hash
				// (which means that everything is already in that downloadItem,
				// so don't download this par file).
				string hash = VerifyUtil.GetFileHash(path);
				foreach (DownloadItem item in items) {
					if (item.Hash == hash) {
						item.PathParFiles.Add(path);
						return true;
					}
				}
				
				// Create new DownloadItem
				DownloadItem di = new DownloadItem(this);
				di.Hash = hash;
				di.Files = files;
				di.PathParFiles.Add(path);
				di.Filegroup = thread;
				di.FilegroupName = FixFilegroupName(thread.Title);
				// This Name is provisional: AddDownloadItem runs UpdateTaskNames, which rebuilds
				// Name from FilegroupName.
				di.Name = thread.Title;
				di.Freezone = (thread != null) && thread.FlagUpload;
				di.OtherArticles = otherArticles;
                
                AddDownloadItem(di);
                
				return true;
            } catch (Exception ex) {
                AppLog.Log("DownloadWizardSelectLoader (4)", ex);
                return false;
            }
        }
		
		/// <summary>
		/// Drops incomplete articles and returns 0 if none remain. Run calls this only for
		/// one-article groups, so the item holds at most that article.
		/// </summary>
		private int ProcessDirectDownload(Filegroup thread, List<Article> origArticles) {
			List<Article> articles = new List<Article>();
			
			foreach (Article article in origArticles) {
				if (article.IsComplete()) articles.Add(article);
			}

			if (articles.Count == 0) return 0;
			
			List<VerifyFileInfo> vis = ToVerifyFileInfoList(articles);
			string hash = VerifyUtil.GetFileHash(vis);
			
			DownloadItem di = new DownloadItem(this);
            di.Hash = hash;
            di.Files = vis;
			di.Filegroup = thread;
			di.FilegroupName = FixFilegroupName(thread.Title);
			di.Name = thread.Title;
			di.Freezone = (thread != null) && thread.FlagUpload;
            di.Articles = articles;

            AddDownloadItem(di);
			
			return 1;
		}
		
        /// <summary>
        /// Only articles whose subject contains ".nzb" in any case are considered, smallest first.
        /// They share a 10 MiB budget and a limit of 10 files. The size is subtracted before the
        /// check, so the article that overdraws the budget is not fetched. Example: NZBs of 3, 4
        /// and 5 MiB leave 7, then 3, then -2 MiB, so only the first two are downloaded. maxNum
        /// reaches -1 on the eleventh NZB, which stops the loop.
        /// </summary>
        private int ProcessNZBFiles(Filegroup thread, List<Article> articles) {
            int downloadNum = 0;
			
            // here we also sort to avoid downloading articles which are too large
            articles = SortSmallestArticlesFirst(articles);
            
            int maxTotalSize = 10 * 1024 * 1024;     // 10MB
            int maxNum = 10;
			foreach (Article article in articles) {
				try {
					if (article.Subject.ToLower().Contains(".nzb")) {
                        maxTotalSize -= article.Size;
						if (maxTotalSize < 0) {
							break;
						}
                        
                        maxNum--; if (maxNum < 0) break;


						string tempFile = DownloadFile(article, thread);
						if (cancel) break;

						if (tempFile != null) {
						    if (ProcessNZBFile(thread, article, tempFile)) {
							    downloadNum ++;
						    }
						}
                    }
				} catch (Exception ex) {
					AppLog.Log(ex);
				}
			}
			
			return downloadNum;
		}
		
		/// <summary>
		/// Each file entry of the NZB becomes an Article. If those entries include par files that
		/// ProcessParFiles turns into items, those par items stand for this NZB and no item is
		/// built for the NZB itself. Otherwise one item covers every entry. It is named from the
		/// NZB filename, or from the cleaned group title when no title can be derived.
		/// </summary>
		private bool ProcessNZBFile(Filegroup thread, Article article, string file) {
            NntpApp.nntp.newzbin.NewzbinFile nzb = new NntpApp.nntp.newzbin.NewzbinFile();
            nzb.Load(file);
            
            List<Article> articles = new List<Article>();
            foreach (NntpApp.nntp.newzbin.NewzbinFile.NFile nfile in nzb.Files) articles.Add(NntpApp.nntp.newzbin.NewzbinUtil.Convert(nfile));
            
			if (articles.Count == 0) return false;
			
			if (cancel) return false;
			
			// Check if contains any par files that might extend the usability. If no, exit.
			int downloadedParFiles = this.ProcessParFiles(thread, articles);
			if (downloadedParFiles > 0) return true;
			
			Article.SortBySubject(articles);
			
			string title = NntpApp.nntp.newzbin.NewzbinUtil.GetTitleFromFilename(System.IO.Path.GetFileName(file));
			if (StringUtil.IsEmpty(title)) title = FixFilegroupName(thread.Title);
			
			List<VerifyFileInfo> vis = ToVerifyFileInfoList(articles);
			string hash = VerifyUtil.GetFileHash(vis);
			
			DownloadItem di = new DownloadItem(this);
			di.Hash = hash;
			di.Files = vis;
			di.Filegroup = thread;
			di.FilegroupName = title;
			di.Name = title;
			di.Freezone = (thread != null) && thread.FlagUpload;
            di.Articles = articles;

            AddDownloadItem(di);
			
			return true;
		}
        
        /// <summary>
        /// Repeatedly takes the largest qualifying series and removes its articles from a working
        /// copy, so the next search cannot return them. The loop ends when no series qualifies, on
        /// cancel, or once more than a second has passed since start. That check sits at the top of
        /// the loop and FindLargestSeries has its own one-second limit, so the total time can reach
        /// about two seconds.
        /// </summary>
        private int ProcessUsingSeriesFinder(Filegroup thread, List<Article> articles) {
            DateTime start = DateTime.Now;
			int numFound = 0;
			
			try {
                articles = new List<Article>(articles);
                Article.SortBySubject(articles);
				while (true) {
					// Don't do too much to avoid slow calls
					if ((DateTime.Now - start).TotalSeconds > 1) {
						break;
					}
					
					// find the largest series you can find
					List<Article> largestSeries = FindLargestSeries(articles);
					if (largestSeries == null || cancel) {
						break;
					}
					
					Article.SortBySubject(largestSeries);
					
					// create VerifyFileInfoList
					List<VerifyFileInfo> vis = ToVerifyFileInfoList(largestSeries);
					string hash = VerifyUtil.GetFileHash(vis);

					// create DownloadItem
					DownloadItem di = new DownloadItem(this);
					di.Hash = hash;
					di.Files = vis;
					di.Filegroup = thread;
					di.FilegroupName = FixFilegroupName(thread.Title);
					di.Name = thread.Title;
					di.Freezone = (thread != null) && thread.FlagUpload;
					di.Articles = largestSeries;
					
					this.AddDownloadItem(di);
					
					numFound++;

					foreach (Article remove in largestSeries) articles.Remove(remove);
				}
				
			} catch (Exception ex) {
				AppLog.Log("ProcessMissingParFiles", ex);
			}
			
			return numFound;
        }
        
		// Find the largest series of articles
		private List<Article> FindLargestSeries(List<Article> articles)
		{
			if ((articles == null) || (articles.Count == 0)) return null;
			
			DateTime start = DateTime.Now;
			
			List<Article> largestSeries = null;
			
			for (int i=0; i<articles.Count; i++) {
				// Don't do too much to avoid slow calls
				if ((DateTime.Now - start).TotalSeconds > 1) {
					break;
				}
				
				SeriesFinder sf = new SeriesFinder();
				bool ret = sf.Find(articles, articles[i], false);
				
				// Only proceed if at least one article was found and if (currently) all file articles are complete.
				if (ret && (sf.FoundArticles != null) && (sf.FoundArticles.Count >= 1))
				{
				    if (sf.MissingInfo == null || sf.MissingInfo.Count == 0)
					{
					    if (!this.ContainsIncompleteFiles(sf.FoundArticles))
					    {
						    // Only continue if the total size is at least 16KB. Otherwise some useless headers might be downloaded.
						    long totalSize = Article.GetSize(sf.FoundArticles);
						    
						    if (totalSize >= 16384)
						    {
						        // only use SeriesFinder result if it is the largest series we can find
							    if ((largestSeries == null) || (sf.FoundArticles.Count > largestSeries.Count))
							    {
								    largestSeries = sf.FoundArticles;
							    }
						    }
						}
					}
				}
			}
			
			return largestSeries;
		}

		private bool ContainsIncompleteFiles(List<Article> articles) {
			if (articles != null && articles.Count >= 1) {
				foreach (Article article in articles) {
					if (!article.IsComplete()) return true;
				}
			}
			
			return false;
		}
		
		
        /// <summary>
        /// Each article becomes one entry, found and sized, with the filename parsed from its
        /// subject and the subject kept as comment. These lists feed both the item hash and
        /// AddDownloadItem's totals.
        /// </summary>
        private List<NntpApp.nntp.verify.VerifyFileInfo> ToVerifyFileInfoList(List<Article> articles) {
            List<NntpApp.nntp.verify.VerifyFileInfo> vis = new List<NntpApp.nntp.verify.VerifyFileInfo>();
            
            foreach (Article article in articles) {
                NntpApp.nntp.verify.VerifyFileInfo vi = new NntpApp.nntp.verify.VerifyFileInfo();
                vi.Filename = NntpUtil.GetFilenameFromSubject(article.Subject);
                vi.Comment = article.Subject;
                vi.IsSize = true;
                vi.Size = article.Size;
                vi.Status = VerifyStatus.Found;
                vis.Add(vi);
            }
            
            return vis;
        }
		
		/// <summary>
		/// Sorts a copy ascending by size and leaves the caller's list untouched. List.Sort is not
		/// stable, so articles of equal size may come out in any order.
		/// </summary>
		private List<Article> SortSmallestArticlesFirst(List<Article> articles) {
            articles = new List<Article>(articles);
            articles.Sort(delegate(Article a, Article b) {
                return a.Size.CompareTo(b.Size);
            });
			
            return articles;
        }
                
        /// <summary>
        /// Uses the group's own articles when it has any. Otherwise, for a positive FilegroupID, it
        /// asks the server up to three times, stopping after the first attempt that does not throw.
        /// The returned group replaces the caller's through ref, and the fetched list is stored as
        /// its Articles. Par files found by the later search are appended only to a new combined
        /// list, not to the group's Articles.
        /// </summary>
        private List<Article> GetThreadArticles(ref Filegroup thread) {
			List<Article> articles = new List<Article>();
			
			if (thread.Articles != null) articles.AddRange(thread.Articles);
			
			if (articles.Count == 0 && thread.FilegroupID > 0) {
				for (int i=0; i<3; i++) { // try 3 times in case of errors
					try {
						using (RpcClient nr = RpcClient.SearchAnonymous()) {
							List<Article> list = new List<Article>();
							Filegroup f;
							list = nr.GetThreadFiles(thread.FilegroupID, out f, this.statusStore);
							if (f != null) thread = f;
							if (list != null) articles.AddRange(list);
							thread.Articles = articles;
							break;
						}
					} catch (Exception ex) {
						AppLog.Log(ex);
					}
				}
			}
			
			// If this filegroup contains no par files, search for par files. This is useful in case
			// the filegroup contains only partial articles (i.e. not the whole filegroup was added)
			// and the par files might be part of another filegroup (because the poster sometimes
			// splits a filegroup into multiple filegroups).
			if (articles.Count > 0 && !this.ContainsAnyParFiles(articles))
			{
			    List<Article> parArticles = this.FindParFiles(articles);
			    if (parArticles.Count >= 1)
			    {
			        List<Article> combined = new List<Article>(articles.Count + parArticles.Count);
			        combined.AddRange(articles);
			        combined.AddRange(parArticles);
			        
			        articles = combined;
			    }
			}
			
			return articles;
		}
		
        private bool ContainsAnyParFiles(List<Article> articles) {
            return ListUtil.ContainsAny(articles,
                delegate(Article a) { return IsParFile(a); }
            );
        }
        
        private bool IsParFile(Article article) {
            return VerifyUtil.IsParOrPar2Article(article);
        }
        
		/// <summary>
		/// Keeps the original order and returns a new list.
		/// </summary>
		private List<Article> RemoveParFiles(List<Article> articles) {
			List<Article> ret = new List<Article>(articles.Count);
			foreach (Article article in articles) if (!VerifyUtil.IsParOrPar2Article(article)) ret.Add(article);
			return ret;
		}
		
        /// <summary>
        /// NumFiles and Size are recomputed from Files. The item is added even after cancel; only
        /// the notification is skipped.
        /// </summary>
        private void AddDownloadItem(DownloadItem item) {
			item.NumFiles = item.Files.Count;
			item.Size = 0L;
			foreach (VerifyFileInfo vfi in item.Files) item.Size += vfi.Size;
			
            items.Add(item);
			// Renames every item, not just the new one, since adding a par item can change how its
			// siblings in the same group are named.
			UpdateTaskNames();

            if (!cancel) {
                if (ItemsChanged != null) ItemsChanged(new List<DownloadItem>(this.items));
            }
        }
        
        // Searches the server for par files matching the given articles.
        private List<Article> FindParFiles(List<Article> articles) {
            try {
                for (int i=1; i<=2; i++) {
                    bool first = (i == 1);
                    
			        foreach (Article article in articles) {
			            if (first != FileNameUtil.IsArchiveArticle(article)) continue;
				        
				        string query = ArticleCommandsUtil.GetFindParFilesQuery(article, articles);
				        
				        // create new query
				        if (query != null) {
					        using (RpcClient nr = RpcClient.SearchAnonymous()) {
						        List<Article> list = nr.SearchFiles(query, "ALL", true, true);
						        list = ListUtil.Filter(list, delegate(Article a) { return IsParFile(a); });
						        
						        if (list.Count >= 1) {
						            return list;
						        }
						    }
						    // NOTE: we break here because searching for other filenames not
						    // that likely to be successful and might take long.
						    break;
				        }
			        }
			    }
			} catch (Exception ex) {
			    AppLog.Log(ex);
			}
            
            return new List<Article>();
        }
        
		/// <summary>
		/// First collects, per file group, the sorted base names of each item's first par file;
		/// Map's indexer yields null for a missing group. An item keeps its sanitized,
		/// length-limited FilegroupName when its group has at most one par name or it has no par
		/// file itself. Otherwise ten characters are reserved for a suffix. Example: items with par
		/// bases "movie-cd1" and "movie-cd2" differ only at index 8, so they become "Title (CD 1)"
		/// and "Title (CD 2)".
		/// </summary>
		public void UpdateTaskNames() {
			lock (this) {
				Map<Filegroup,List<string>> hParNames = new Map<Filegroup,List<string>>();
                foreach (DownloadItem item in items) {
                    List<string> pars = hParNames[item.Filegroup];
                    if (pars == null) hParNames[item.Filegroup] = pars = new List<string>();

				    if (item.PathParFiles.Count >= 1) {
						string file = item.PathParFiles[0];
					    pars.Add(Par2Util.GetBasename(FileNameUtil.GetFilenameWithoutFolder(file)));
						pars.Sort();
				    }
                }
                
				foreach (DownloadItem item in items) {
					List<string> pars = hParNames[item.Filegroup];
					string filegroupName = item.FilegroupName;
					
					if (pars.Count <= 1 || item.PathParFiles.Count == 0) {
						item.Name = StringUtil.Left(SecurityUtil.CheckFilename(filegroupName, false), PlatformSpecific.Instance.GetMaximumFilenameLength()).Trim();
					} else {
					    // Reaching this branch means the filegroup has two or more par names and
					    // this particular item has at least one of its own in PathParFiles.
					    string path = item.PathParFiles[0];
					    string parBaseName = Par2Util.GetBasename(FileNameUtil.GetFilenameWithoutFolder(path));
						item.Name = StringUtil.Left(SecurityUtil.CheckFilename(filegroupName, false), PlatformSpecific.Instance.GetMaximumFilenameLength() - 10).Trim() + " (" + GetParShort(pars, parBaseName) + ")";
					}
				}
			}
		}
		
		/// <summary>
		/// Each tag is replaced by a single space, which can leave double or trailing spaces, e.g.
		/// "Movie (DivX)" becomes "Movie ". UpdateTaskNames trims the ends.
		/// </summary>
		private string FixFilegroupName(string title) {
			title = title.Replace(" (German)", " ");
			title = title.Replace(" (MVCD)", " ");
			title = title.Replace(" (xViD)", " ");
			title = title.Replace(" (ratDVD)", " ");
			title = title.Replace(" (2 CD)", " ");
			title = title.Replace(" (3 CD)", " ");
			title = title.Replace(" (DivX)", " ");
			
			return title;
		}
        
		/// <summary>
		/// Falls back to the item's full par base name when the names do not form a one-character
		/// series.
		/// </summary>
		private string GetParShort(List<string> baseNames, string baseName) {
			int idx = FindSeriesIdx(baseNames);
			if (idx == -1) return baseName;
			
			char ch = baseName[idx];
			return "CD " + GetSeriesNumber(ch);
		}
		
		/// <summary>
		/// Returns the single index at which every name differs from the first, provided all names
		/// have the same length and both characters there are among 1-5 or a-c after lowercasing.
		/// Example: "x.cd1" and "x.cd2" give 4, while "x1y1" and "x2y2" give -1 because two
		/// positions differ. With a single name the result is -1, since no difference is ever seen.
		/// </summary>
		private int FindSeriesIdx(List<string> baseNames) {
			if (baseNames.Count == 0) return -1;
			string first = baseNames[0].ToLower();
			int firstLen = first.Length;
			int charDiffIdx = -1;
			
			for (int i=1; i<baseNames.Count; i++) {
				string el = baseNames[i].ToLower();
				if (el.Length != firstLen) return -1;

				for (int j=0; j<firstLen; j++) {
					if (el[j] != first[j]) {
						if (!IsValidSeriesChar(el[j])) return -1;
						if (!IsValidSeriesChar(first[j])) return -1;
						if (charDiffIdx == -1) charDiffIdx = j;
						else if (charDiffIdx != j) return -1;
					}
				}
			}
			
			return charDiffIdx;
		}
		
		/// <summary>
		/// Letters a-c, in either case, count like 1-3; any other character gives 0.
		/// </summary>
		private int GetSeriesNumber(char ch) {
			switch (ch) {
				case '1':
				case 'a':
				case 'A': return 1;
				case '2':
				case 'b':
				case 'B': return 2;
				case '3':
				case 'c':
				case 'C': return 3;
				case '4': return 4;
				case '5': return 5;
			}
			
			return 0;
		}
		
		private bool IsValidSeriesChar(char ch) {
			return "12345abc".IndexOf(ch) != -1;
		}
		
		/// <summary>
		/// Joins the par base name and the group name as "par - group" when both are non-empty,
		/// uses whichever one exists, and falls back to "unnamed".
		/// </summary>
		private string GetTaskName(string filegroupName, string parFileName) {
			if (StringUtil.IsEmpty(filegroupName)) filegroupName = null;
			if (parFileName != null) parFileName = Par2Util.GetBasename(FileNameUtil.GetFilenameWithoutFolder(parFileName));
			if (StringUtil.IsEmpty(parFileName)) parFileName = null;
			
			if (parFileName != null && filegroupName != null) return parFileName + " - " + filegroupName;
			else if (filegroupName != null) return filegroupName;
			else if (parFileName != null) return parFileName;
			else return "unnamed";
		}
        
		/// <summary>
		/// The path is recorded before cancel is checked again, so a file that finished after
		/// Cancel is still deleted. Returning null then makes callers stop.
		/// </summary>
		private string DownloadFile(Article article, Filegroup filegroup) {
			if (cancel) return null;
			
			string tempFile = NntpUtil.DownloadFile(article, filegroup, NntpClient.Priority.High, TempFolder);
			if (tempFile != null) {
				lock (this) {
					tempFiles.Add(tempFile);
				}
				if (cancel) return null;
			}

            return tempFile;
		}
		
		// thread safe
		private List<string> ExchangeTempFiles() {
			lock (this) {
				List<string> ret = new List<string>(this.tempFiles);
				tempFiles.Clear();
				return ret;
			}
		}
		
		// thread safe
		public List<string> GetTempFiles() {
			lock (this) {
				return new List<string>(this.tempFiles);
			}
		}
		
		/// <summary>
		/// Waits on the monitor until Run has ended; when Start was never called, threadRunning is
		/// false and deletion proceeds at once. The wait sits in a loop so an early wake-up does
		/// not end it before threadFinished is set.
		/// </summary>
		private void RunDeleteTempFiles() {
			try {
				lock (this) {
					while (threadRunning && !threadFinished) Monitor.Wait(this);
				}
				
				AutoDownloadManager.Instance.DeleteTempFiles(ExchangeTempFiles());
			} catch (Exception ex) {
				AppLog.Log(ex);
			}
		}
		
		private static XResource resources = new XResource("Download Wizard Select");
	}
}
