/*
 * Keeps an ordered list of images, each holding either a local file path or a news article still
 * to be downloaded, and tracks one selected entry that navigation moves through. List changes and
 * navigation run under the lock on the instance and pulse it, which wakes the background preloader
 * started by PreloadingStart. The preloader first prefetches message IDs for articles that need
 * them. It then repeatedly takes the selection and up to five neighbours and starts a download
 * thread for each article entry without a file, with at most two downloads running at once. A
 * finished download either fills in the entry's path or removes the entry on failure, and OnOpen
 * or OnWait subscribers learn which 1-based position of how many is showing or still loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using NntpApp.util;
using NntpApp.nntp.codec;
using NntpApp.nntp.server;

namespace NntpApp.nntp {
	public class ImageViewerList {
		
		
		/// <summary>
		/// Receives the file path to show, its 1-based position and the list size; the path is null
		/// and the position -1 when Open is called with no item.
		/// </summary>
		public delegate void OpenDlg(string path, int idxCurrent, int idxTotal);
		
		/// <summary>
		/// Raised when the item to show has no usable file yet, with the same 1-based position and
		/// list size that OpenDlg gets.
		/// </summary>
		public delegate void WaitDlg(int idxCurrent, int idxTotal);
		
		/// <summary>
		/// An entry has either a FilePath for a local image or an Article whose FilePath is filled
		/// in once its download ends; Requesting is set when a download thread is started for it,
		/// and Error is set when that download returned no file.
		/// </summary>
		private class ImageItem {
			public Article Article;
			public string FilePath;
			public bool Requesting = false;
			public bool Error = false;
		}
		
		private enum NavAction {
			Previous,
			Next,
			Start,
			End,
			Open,
            PreviousSeries,
            NextSeries,
		}

		/// <summary>
		/// Limit on the download threads counted by runningThreads; the preloader waits on the lock
		/// while this many are running.
		/// </summary>
		private const int MaxThreads = 2;
		
		private List<ImageItem> list = new List<ImageItem>();
		public string Newsgroup;
		
		private ImageItem selected;
		private bool cancel = false;
		private bool started = false;
		/// <summary>
		/// isPrevious and isNext are written under the lock by UpdatePreviousNext but read without
		/// it by IsPrevious and IsNext.
		/// </summary>
		private volatile bool isPrevious = false;
		private volatile bool isNext = false;
		private volatile int runningThreads = 0;
		
		/// <summary>
		/// Hand-off between DownloadImage, which enqueues an entry just before starting a thread,
		/// and that thread, which dequeues one entry under the lock.
		/// </summary>
		private Queue threadImages = new Queue();
		
		private OpenDlg openHandler = null;
		private WaitDlg waitHandler = null;
		
		public ImageViewerList() {
		}
		
		public event OpenDlg OnOpen {
			add {
				OpenDlg _handler;
				OpenDlg _oldValue;
				do {
					_handler = openHandler;
					_oldValue = _handler;
					_handler = (OpenDlg) Delegate.Combine(_handler, value);
					// CompareExchange returns the value it found; if that differs from the
					// snapshot, another thread replaced the delegate in between, and the loop
					// retries from the new value.
					_handler = Interlocked.CompareExchange<OpenDlg>(ref openHandler, _handler, _oldValue);
				} while (_handler != _oldValue);
			}
			remove {
				OpenDlg _handler;
				OpenDlg _oldValue;
				do {
					_handler = openHandler;
					_oldValue = _handler;
					_handler = (OpenDlg) Delegate.Remove(_handler, value);
					_handler = Interlocked.CompareExchange<OpenDlg>(ref openHandler, _handler, _oldValue);
				} while (_handler != _oldValue);
			}
		}
		
		public event WaitDlg OnWait {
			add {
				WaitDlg _handler;
				WaitDlg _oldValue;
				do {
					_handler = waitHandler;
					_oldValue = _handler;
					_handler = (WaitDlg) Delegate.Combine(_handler, value);
					// Same retry loop as OnOpen, applied to the wait handlers.
					_handler = Interlocked.CompareExchange<WaitDlg>(ref waitHandler, _handler, _oldValue);
				} while (_handler != _oldValue);
			}
			remove {
				WaitDlg _handler;
				WaitDlg _oldValue;
				do {
					_handler = waitHandler;
					_oldValue = _handler;
					_handler = (WaitDlg) Delegate.Remove(_handler, value);
					_handler = Interlocked.CompareExchange<WaitDlg>(ref waitHandler, _handler, _oldValue);
				} while (_handler != _oldValue);
			}
		}
		
		/// <summary>
		/// Stops preloading and detaches every OnOpen and OnWait subscriber; the entries and the
		/// selection stay in place.
		/// </summary>
		public void Clear() {
			PreloadingCancel();
			if (openHandler != null)
				foreach (Delegate handler in openHandler.GetInvocationList())
					this.OnOpen -= ((OpenDlg)handler);
			if (waitHandler != null)
				foreach (Delegate handler in waitHandler.GetInvocationList())
					this.OnWait -= ((WaitDlg)handler);
		}
		
		public void AddFile(string file) {
			if (StringUtil.IsNotEmpty(file)) {
				List<string> f = new List<string>();
				f.Add(file);
				this.AddFiles(f);
			}
		}
		
		/// <summary>
		/// Takes only paths that are image files existing on disk and not already listed. Unlike
		/// AddArticles, it neither sets a selection nor updates the previous/next flags. An
		/// exception is logged and skips the rest of the batch.
		/// </summary>
		public void AddFiles(List<string> files) {
			lock (this) {
				try {
					foreach (string filePath in files) {
						if (FileNameUtil.IsImageFile(filePath) && FileUtil.ExistsFile(filePath)) {
							if (this.FindByPath(filePath) == null) {
								ImageItem image = new ImageItem();
								image.FilePath = filePath;
								list.Add(image);
							}
						}
					}
					// Wakes the preloader if it is waiting in Monitor.Wait, so new entries near
					// the selection get downloaded.
					Monitor.PulseAll(this);
				} catch (Exception e) {
					AppLog.Log("ImageViewerList", e);
				}
			}
		}
		
		public void AddArticle(Article article) {
			if (article != null) {
				List<Article> a = new List<Article>();
				a.Add(article);
				this.AddArticles(a);
			}
		}
		
		/// <summary>
		/// An article whose DownloadFile already exists becomes a file entry if that file is an
		/// image. Otherwise it becomes a download entry, but only when a newsgroup is known from
		/// the article or from this list's Newsgroup and the message may be an image. No duplicate
		/// check is made here.
		/// </summary>
		public void AddArticles(List<Article> articles) {
			lock (this) {
				try {
					foreach (Article article in articles) {
						string filePath = article.DownloadFile;
						if (File.Exists(filePath)) {
							if (FileNameUtil.IsImageFile(filePath))
								this._AddFile(filePath);
						}
						else if (StringUtil.IsNotEmpty(article.Newsgroup) || StringUtil.IsNotEmpty(this.Newsgroup)) {
							if (NntpUtil.IsMaybeImageMessage(article))
								this._AddArticle(article);
						}
					}
					Monitor.PulseAll(this);
				} catch (Exception e) {
					AppLog.Log("ImageViewerList", e);
				}
			}
		}
		
		/// <summary>
		/// An unknown path is added first; if AddFile rejects it, FindByPath returns null and the
		/// selection becomes null.
		/// </summary>
		public void SetSelectedFile(string path) {
			lock (this) {
				ImageItem image = this.FindByPath(path);
				if (image == null) {
					this.AddFile(path);
					image = this.FindByPath(path);
				}
				this.selected = image;
				this.UpdatePreviousNext();
				Monitor.PulseAll(this);
			}
		}
		
		/// <summary>
		/// Matches by FilePath, so an article entry whose download has not finished cannot be found
		/// here.
		/// </summary>
		public void RemoveFile(string path) {
			lock (this) {
				ImageItem image = this.FindByPath(path);
				if (image != null) {
					list.Remove(image);
					if (this.selected == image)
						this.selected = null;
					Monitor.PulseAll(this);
				}
			}
		}
		
		/// <summary>
		/// The preloader thread is started once per instance; later calls only pulse the lock.
		/// </summary>
		public void PreloadingStart() {
			lock (this) {
				if (!started) {
					started = true;
					ThreadUtil.StartThread("ImageViewerList", new ThreadStart(this.ImagePreloader));
				}
				Monitor.PulseAll(this);
			}
		}
		
		/// <summary>
		/// cancel is set only here and never cleared. After this call, the preloader and the
		/// download threads return at their next check, and Open and Wait stop notifying.
		/// </summary>
		public void PreloadingCancel() {
			lock (this) {
				cancel = true;
				Monitor.PulseAll(this);
			}
		}
		
		public void NavigateStart() { this.Navigate(NavAction.Start); }
		public void NavigateEnd() { this.Navigate(NavAction.End); }
		public void NavigatePrevious() { this.Navigate(NavAction.Previous); }
		public void NavigateNext() { this.Navigate(NavAction.Next); }

        public void NavigatePreviousSeries() { this.Navigate(NavAction.PreviousSeries); }
        public void NavigateNextSeries() { this.Navigate(NavAction.NextSeries); }

		public void OpenSelected() { this.Navigate(NavAction.Open); }
		
		public bool IsPrevious() { return this.isPrevious; }
		public bool IsNext() { return this.isNext; }
		
		/// <summary>
		/// Selects the first article entry that has no file, is not being downloaded and has not
		/// failed. It updates the flags but raises neither OnOpen nor OnWait.
		/// </summary>
		public void NavigateFirstMissingFile() {
			lock (this) {
				ImageItem itemMissing = null;
				foreach (ImageItem image in list) {
					if (image.FilePath == null && !image.Error && !image.Requesting) {
						itemMissing = image;
						break;
					}
				}
				if (itemMissing != null) {
					this.selected = itemMissing;
					this.UpdatePreviousNext();
				}
			}
		}
		
		/// <summary>
		/// Entries with no FilePath are skipped, and a null path returns null.
		/// </summary>
		private ImageItem FindByPath(string path) {
			lock (this) {
				if (path != null) {
					foreach (ImageItem image in list) {
						if (image.FilePath != null && image.FilePath == path)
							return image;
					}
				}
				return null;
			}
        }

		/// <summary>
		/// Moves the selection under the lock and notifies only when the selection changed or Open
		/// was asked for. A null selection falls back to the first entry. With five entries and
		/// index 2 selected, Previous picks index 1 and Next picks index 3. At index 0, Previous
		/// leaves the selection unchanged, so nothing is raised.
		/// </summary>
		private void Navigate(NavAction action) {
			AppLog.Trace("imageviewer", "Navigate: " + action);
			ImageItem oldSelected = this.selected;
			lock (this) {
				if (list.Count == 0)
					return;
				ImageItem first = list[0];
				ImageItem last = list[list.Count-1]; 
				if (this.selected == null)
					this.selected = first;
				int idxSelected = list.IndexOf(this.selected);
				if (idxSelected == -1)
					this.selected = first;
				if (action == NavAction.Start)
					this.selected = first;
				else if (action == NavAction.End)
					this.selected = last;
				else if (action == NavAction.Previous && (idxSelected > 0))
					this.selected = list[idxSelected-1];
				else if (action == NavAction.Next && (idxSelected < list.Count-1))
					this.selected = list[idxSelected+1];
                else if (action == NavAction.PreviousSeries)
                    this.selected = FindNextSeries(idxSelected, false);
                else if (action == NavAction.NextSeries)
                    this.selected = FindNextSeries(idxSelected, true);
				if (this.selected != null) {
					if (this.selected != oldSelected || action == NavAction.Open) {
						// Wakes the preloader so that its neighbour window follows the new
						// selection.
						Monitor.PulseAll(this);
						// An entry still downloading, or one that failed, gets OnWait instead of
						// OnOpen.
						if ((this.selected.FilePath != null) && (!this.selected.Error))
							this.Open(this.selected);
						else
							this.Wait(this.selected);
					}
				}
				this.UpdatePreviousNext();
			}
        }

        /// <summary>
        /// Each entry met is compared with the starting entry, not with its neighbour; a boundary
        /// is found when the file path, the article download file or the subject differs under
        /// EqualsIgnoringDigits. Take a01, a02, b01, b02, with the digits ignored. Forwards from
        /// a01 returns b01. Backwards from b02 starts at b01, hits a02 and returns b01. Backwards
        /// from b01 runs off the start and returns a01. Backwards from index 0 returns null.
        /// </summary>
        private ImageItem FindNextSeries(int idx, bool moveForwards)
        {
            if (!moveForwards)
                idx = idx - 1;
            if (idx >= list.Count || idx < 0)
                return null;
            ImageItem prev = list[idx];
            ImageItem result = prev;
            ImageItem lastFile = prev;
            while (true)
            {
                if (moveForwards)
                    idx++;
                else
                    idx--;
                // Reaching either end of the list returns the last entry examined, which is the
                // first or last entry.
                if (idx >= list.Count || idx < 0)
                    return result;
                
                lastFile = result;
                result = list[idx];
                bool found = false;
                if (StringUtil.IsNotEmpty(result.FilePath) && StringUtil.IsNotEmpty(prev.FilePath) 
                    && !StringUtil.EqualsIgnoringDigits(result.FilePath, prev.FilePath))
                    found = true;
                if (((result.Article != null) && (prev.Article != null)))
                {
                    if (StringUtil.IsNotEmpty(result.Article.DownloadFile) 
                        && StringUtil.IsNotEmpty(prev.Article.DownloadFile) 
                        && !StringUtil.EqualsIgnoringDigits(result.Article.DownloadFile, prev.Article.DownloadFile))
                        found = true;
                    if (StringUtil.IsNotEmpty(result.Article.Subject) 
                        && StringUtil.IsNotEmpty(prev.Article.Subject)
                        && !StringUtil.EqualsIgnoringDigits(result.Article.Subject, prev.Article.Subject))
                        found = true;
                }
                if (found)
                {
                    if (moveForwards)
                        return result;
                    else
                        return lastFile;
                }
            }
        }
		
		/// <summary>
		/// Monitor.Wait releases the lock while waiting, so navigation and additions keep working;
		/// the thread wakes on any PulseAll.
		/// </summary>
		private void ImagePreloader() {
			// prefetching in one batch before we go into the download loop
			try {
				lock (this) {
					if (cancel)
						return;
					this.PrefetchMessageIDs();
				}
			
				while (true) {
					lock (this) {
						if (cancel) {
							return;
						}
						else if (runningThreads >= MaxThreads) {
							Monitor.Wait(this);
							continue;
						}
						// The window holds the selection, then positions +1, -1, +2, -2 and +3, so
						// the entries shown next in either direction are fetched first.
						List<ImageItem> query = new List<ImageItem>();
						if (this.selected != null) {
							query.Add(selected);
							int pos = this.list.IndexOf(selected);
							if (pos != -1 && pos < this.list.Count-1)
								query.Add(this.list[pos+1]);
							if (pos != -1 && pos > 0)
								query.Add(this.list[pos-1]);
							if (pos != -1 && pos < this.list.Count-2)
								query.Add(this.list[pos+2]);
							if (pos != -1 && pos > 1)
								query.Add(this.list[pos-2]);
							if (pos != -1 && pos < this.list.Count-3)
								query.Add(this.list[pos+3]);
						}
						bool idle = true;
						foreach (ImageItem item in query) {
							if (!item.Requesting && item.FilePath == null && item.Article != null) {
								if (this.list.Contains(item)) {
									idle = false;
									this.DownloadImage(item);
									// Stops starting downloads at the limit; the next pass finds
									// runningThreads at MaxThreads and waits until a download
									// thread finishes and pulses.
									if (runningThreads >= MaxThreads)
										break;
								}
							}
						}
						// Nothing in the window needs downloading, so it sleeps until a list
						// change, navigation or finished download pulses.
						if (idle) {
							Monitor.Wait(this);
							continue;
						}
					}
				}
			} catch (Exception e) {
				AppLog.Log("ImagePreloader", e);
			}
		}
		
		/// <summary>
		/// Runs under the lock before the download loop; a failure is only logged, and the loop
		/// still runs.
		/// </summary>
		private void PrefetchMessageIDs() {
			try {
				List<Article> all = this.GetAllMissingArticles();
				if (all.Count >= 1) {
					Article.PrefetchMessageIDs(all);
				}
			} catch (Exception e) {
				AppLog.Log("Prefetch MsgIDs", e);
			}
		}
		
		/// <summary>
		/// Collects articles of entries without a file whose ServerArticle reports that it needs
		/// message IDs.
		/// </summary>
		private List<Article> GetAllMissingArticles() {
			List<Article> r = new List<Article>();
			lock (this) {
				foreach (ImageItem item in list) {
					if (item.FilePath == null && item.Article != null &&
							item.Article is ServerArticle && ((ServerArticle)item.Article).NeedsMessageIDs()) {
						r.Add(item.Article);
					}
				}
			}
			return r;
		}
		
		/// <summary>
		/// Called under the lock by the preloader. Setting Requesting keeps the entry out of later
		/// windows, and the increment counts against MaxThreads before the thread starts.
		/// </summary>
		private void DownloadImage(ImageItem img) {
			img.Requesting = true;
			runningThreads++;
			this.threadImages.Enqueue(img);
			ThreadUtil.StartThread("DownloadImage", new ThreadStart(this._DownloadImage));
		}
		
		private void _DownloadImage() {
			ImageItem img = null;
			try {
				lock (this) {
					if (cancel || threadImages.Count == 0)
						return;
					img = (ImageItem)threadImages.Dequeue();
				}
				// The download runs outside the lock, so navigation and the preloader are not
				// blocked meanwhile.
				string filePath = this._DownloadImage(img);
				lock (this) {
					img.FilePath = filePath;
					if (filePath == null)
						img.Error = true;
					if (cancel)
						return;
					// A failed entry is removed from the list. If it was selected: with A, B, C
					// and B selected, the selection is set to A, B is removed, and NavigateNext
					// moves to C and notifies. A failed first entry instead clears the selection
					// and NavigateStart picks the new first entry.
					if (filePath == null) { // removed
						if (this.selected == img) {
							int idxSelected = list.IndexOf(this.selected);
							if (idxSelected != -1 && idxSelected > 0) {
								this.selected = list[idxSelected-1];
								list.Remove(img);
								this.NavigateNext();
							}
							else {
								this.selected = null;
								list.Remove(img);
								this.NavigateStart();
							}
						}
						else {
							list.Remove(img);
							this.UpdatePreviousNext();
						}
						// The selection stays null only when the list became empty, and OnOpen
						// then gets a null path and -1.
						if (this.selected == null)
							this.Open(null); // notify load fail
					}
					else if (this.selected == img) {
						this.Open(img); // notify load
					}
				}
			}
			catch (Exception e) {
				AppLog.Log("DownloadImage", e);
			}
			finally {
				// Runs even after the early returns, so the thread count is always released and a
				// preloader waiting at the limit wakes.
				lock (this) {
					runningThreads--;
					Monitor.PulseAll(this);
				}
			}
		}
		
		/// <summary>
		/// Decodes twice. The first pass, with a null target, shows whether the article is a file
		/// and gives its name. The second writes it into the download folder under the fixed-up
		/// name. An article already in the Requested state returns null, which the caller treats as
		/// a failed download.
		/// </summary>
		private string _DownloadImage(ImageItem img) {
			try {
				Article article = img.Article;
				ArticleDecoder dec = new ArticleDecoder();
				dec.UseFlatrate = false;
				ViewState oldState = article.GetState();
				if (oldState == ViewState.Requested)
					return null;
				article.SetState(ViewState.Requested);
				try {
					string group = article.GetNewsgroup(this.Newsgroup);
					dec.Decode(group, article, NntpClient.Priority.High, null);
					if (!dec.IsFile || StringUtil.IsEmpty(dec.FileName) || !FileNameUtil.IsImageFile(dec.FileName))
						return null;
					string path = Path.Combine(AppConfig.Instance.GetDownloadFolder(article, group, String.Empty),
						FileNameUtil.FixDownloadFilename(dec.FileName));
					dec.Decode(group, article, NntpClient.Priority.High, path);
					if (!dec.IsFile)
						return null;
					return dec.GetDownloadPath();
				}
				finally {
					// Restores the earlier state only if nothing else changed it away from
					// Requested during the decode.
					if (article.GetState() == ViewState.Requested)
						article.SetState(oldState);
				}
			} catch (Exception e) {
				AppLog.Log("DownloadImage", e);
				return null;
			}
		}
		
		private void _AddFile(string file) {
			ImageItem image = new ImageItem();
			image.FilePath = file;
			this._Add(image);
		}
		
		private void _AddArticle(Article article) {
			ImageItem image = new ImageItem();
			image.Article = article;
			this._Add(image);
		}
		
		/// <summary>
		/// The first entry added through this path becomes the selection.
		/// </summary>
		private void _Add(ImageItem img) {
			list.Add(img);
			if (this.selected == null)
				this.selected = img;
			this.UpdatePreviousNext();
		}
		
		/// <summary>
		/// With no selection, or one not in the list, the flags are computed as if index 0 were
		/// selected. Three entries give isPrevious false and isNext true; an empty list gives both
		/// false, since 0 &lt; -1 is false.
		/// </summary>
		private void UpdatePreviousNext() {
			int idxSelected = this.selected == null ? -1 : list.IndexOf(this.selected);
			if (idxSelected == -1)
				idxSelected = 0;
			this.isPrevious = idxSelected >= 1;
			this.isNext = idxSelected < list.Count-1;
		}
		
		/// <summary>
		/// Converts the 0-based index to a 1-based position, while an item missing from the list
		/// keeps -1. Does nothing once cancelled.
		/// </summary>
		private void Open(ImageItem item) {
			int idx;
			int size;
			lock (this) {
				if (cancel)
					return;
				idx = list.IndexOf(item);
				if (idx >= 0)
					idx++;
				size = list.Count;
			}
			if (this.openHandler != null)
				this.openHandler(item == null ? null : item.FilePath, idx, size);
		}
		
		/// <summary>
		/// Same position rules as Open, for the wait handlers.
		/// </summary>
		private void Wait(ImageItem item) {
			int idx;
			int size;
			lock (this) {
				if (cancel)
					return;
				idx = list.IndexOf(item);
				if (idx >= 0)
					idx++;
				size = list.Count;
			}
			if (this.waitHandler != null)
				this.waitHandler(idx, size);
		}
	}
}
