/*
 * Downloads one article, which may have several parts, into a file: it fetches each part, decodes
 * it and writes it at a running file offset. The scheduler calls RepeatIteration once per part
 * until it returns false, and then calls RepeatFinished. Parts come through an ArticlePreloader
 * request, and progress is reported to a DownloadProgress entry that is shared per thread and
 * group. Data goes to a ".tmp" file, which is renamed when the download ends; if an exception
 * escapes, the scheduler decides whether to retry. Serialization saves the start of the part being
 * decoded, so a restored task resumes there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.codec;
using NntpApp;
using NntpApp.util;
using Thread=System.Threading.Thread;
using Decoder=NntpApp.nntp.codec.Decoder;

namespace NntpApp.task
{
	public class TaskDownload: TaskDownloadScheduler.RepeatTask, ISerializeObject
	{
		public enum ActionFinishedEnum
		{
			None,
			OpenFile
		}
		/// <summary>
		/// Carries the arguments of the list constructor to the thread-pool callback, which takes a
		/// single object.
		/// </summary>
		private class AddToDownloadQueueParams
		{
			public List<Article> articles;
			public string groupName;
			public string threadID;
			public string threadName;
			public bool force;
		}


		static XResource resources = new XResource("Task Download");

		/// <summary>
		/// Set by the scheduler to the exception message when an iteration fails.
		/// </summary>
		public string Error = "";

		public ActionFinishedEnum ActionFinished;
		public string DownloadFolder;
		public string DownloadFile;
		public int Retry;
		public bool UseFlatrate = true;		
		public NntpClient.Priority Priority = NntpClient.Priority.Normal;
		/// <summary>
		/// The article's view state before it was marked Requested; it is restored when the
		/// download is canceled or ends without a finished file.
		/// </summary>
		ViewState originalState = ViewState.Seen;
		string originalFilename;
		string groupName;
		string threadID;
		string threadName;
		Article article;
		/// <summary>
		/// The 1-based part to fetch next, and the byte offset in the output file where its decoded
		/// data goes.
		/// </summary>
		int currentPart;
		long currentFileOffset;
		/// <summary>
		/// The part and offset at the start of the most recent decode; these, not the current
		/// values, are saved, so that a part that was only half written is redone on resume.
		/// </summary>
		int lastPart;
		long lastFileOffset;
		Decoder decoder;
		bool DownloadFinished;
		DownloadProgress.ProgressEntry ProgressEntry;
		/// <summary>
		/// The article bytes not yet credited to ProgressEntry; it is spent by downloadProgress and
		/// credited in full by RepeatFinished.
		/// </summary>
		long ProgressBytesLeft;
		bool ProgressActive;
		/// <summary>
		/// Set when any part is missing, unfetchable, undecodable or lacks a start; the final file
		/// name then gets the incomplete marker.
		/// </summary>
		bool isIncomplete;
		private ArticlePreloader.Request Request;
		private long partBytesLeft;

		public TaskDownload()
		{
		}

		/// <summary>
		/// Marks the article as Requested and announces the task, but does not queue it; Start does
		/// that.
		/// </summary>
		public TaskDownload(string groupName, string threadID, string threadName, Article article)
		{
			this.groupName = groupName;
			this.threadID = threadID;
			this.threadName = threadName;
			this.article = article;			
			
			Size = article.Size;
			Newsgroup = article.GetNewsgroup(groupName);
			Date = article.Date;
			Author = article.Author;
			
			if (article.Newsgroup != null)
				this.groupName = article.Newsgroup;
			// A new download begins at part 1, offset 0.
			currentPart = 1;
			currentFileOffset = 0;
			lastPart = 1;
			lastFileOffset = 0;
			if (QueueText == null)
				QueueText = article.Subject;

			originalState = article.GetState();
			article.SetState(ViewState.Requested);

			TaskManager.Instance.FireTaskCreated(this);

			isIncomplete = !article.IsComplete();
			
			CanBePaused = true;
			
			InitProgress(false);
		}
		
		/// <summary>
		/// Builds no usable task of its own: the article is null, so Start would return at once. It
		/// copies the list and creates one task per article on a pool thread.
		/// </summary>
		public TaskDownload(string groupName, string threadID, string threadName,
			List<Article> articles, bool force)
		{
			if (articles == null || articles.Count == 0)
				return;
			
			AddToDownloadQueueParams p = new AddToDownloadQueueParams();
			p.articles = new List<Article>(articles);
			p.groupName = groupName;
			p.threadID = threadID;
			p.threadName = threadName;
			p.force = force;
			
			ThreadPool.QueueUserWorkItem(new WaitCallback(AddToDownloadQueue), p);
		}
		
		public string GetMessageID()
		{
			return article.MessageID;
		}
		
		public override Article GetArticle()
		{
			return article;
		}
		
		public string GetNewsgroup()
		{
			return groupName;
		}
		
		public void RetryDownload()
		{
			TaskDownloadScheduler.Instance.Add(this);
			TaskManager.Instance.FireTaskCreated(this);

			article.SetState(ViewState.Requested);
			
			if (ProgressEntry != null)
				lock (ProgressEntry)
				{
					ProgressEntry.BeginUpdate();
					ProgressEntry.BytesDone += article.Size - ProgressBytesLeft;
					ProgressEntry.BytesTotal += article.Size;
					ProgressEntry.CountActive++;
					ProgressEntry.CountFinished--;
					ProgressEntry.EndUpdate();
				}
		}
		
		/// <summary>
		/// Creates every task first, then prefetches message IDs for the whole list, including
		/// articles that were skipped, and only then starts the tasks, so scheduling begins after
		/// the IDs are fetched in one round trip.
		/// </summary>
		void AddToDownloadQueue(object objParams)
		{
			AddToDownloadQueueParams parms = (AddToDownloadQueueParams)objParams;
			List<TaskDownload> list = new List<TaskDownload>();

			foreach (Article a in parms.articles)
				if (parms.force || NntpUtil.CanDownload(a))
				{
					TaskDownload task = new TaskDownload(parms.groupName, parms.threadID, parms.threadName, a);					
					list.Add(task);
				}
			
			// get most message ids of all articles in one round trip
			Article.PrefetchMessageIDs(parms.articles);

			foreach (TaskDownload task in list)
				task.Start();
		}
		
		/// <summary>
		/// A task with no article, as from the list constructor, is never queued.
		/// </summary>
		public void Start()
		{
			if (article == null)
				return;

			TaskDownloadScheduler.Instance.Add(this);
		}
		
		/// <summary>
		/// Empty: a repeat task's work happens in RepeatIteration.
		/// </summary>
		public override void Run()
		{
		}

		/// <summary>
		/// Returns true while parts remain, after one part has been downloaded. It returns false
		/// once currentPart passes the part count (download complete) or when canceled (the partial
		/// file is deleted). Exceptions mark the article Error and go on to the scheduler's retry
		/// handling.
		/// </summary>
		public override bool RepeatIteration()
		{
			try
			{
				if (currentPart > article.CountParts())
				{				
					DownloadFinished = true;
					return false;
				}
				
				if (Canceled)
				{
					DeleteFile();
					return false;
				}

				DownloadPart();
				
				return true;
			}
			catch (Exception)
			{
				article.SetState(ViewState.Error);
				throw;
			}
		}
		
		/// <summary>
		/// Runs once per attempt, on success, failure or cancel. It releases the preloader request
		/// and credits the bytes still left, moving the file from active to finished. A finished
		/// download with a file is renamed from ".tmp", possibly with the incomplete marker, and
		/// may be opened. Any other outcome restores the article's earlier state, and a cancel also
		/// deletes the file.
		/// </summary>
		public override void RepeatFinished()
		{
			SetFinished();

			if (Request != null)
			{
				ArticlePreloader.Instance.End(Request);
				Request = null;
			}
			
			if (ProgressEntry != null)
				lock (ProgressEntry)
				{
					ProgressEntry.BeginUpdate();
					ProgressEntry.BytesDone += ProgressBytesLeft;
					ProgressEntry.CountActive--;
					ProgressEntry.CountFinished++;
					ProgressEntry.EndUpdate();
				}
			
			CloseFile();
			TaskManager.Instance.FireTaskFinished(this);

			if (!Canceled) 
				if (DownloadFinished && DownloadFile != null)
				{
					DownloadFile = TaskDownloadUtil.RenameFinal(DownloadFile, isIncomplete);
					article.DownloadFile = DownloadFile;
					
					AppEvents.FireFileDownloaded(DownloadFile);

					if (ActionFinished == ActionFinishedEnum.OpenFile && DownloadFile != null)
						OpenFile(DownloadFile);
				}
				else
					article.SetState(originalState);
			else
			{
				article.SetState(originalState);
				DeleteFile();
			}
		}
		
		private void CloseFile()
		{
		}
	
		/// <summary>
		/// The first call registers this file with the shared progress entry. After a resume, the
		/// bytes left are the sizes of parts from currentPart on, and missing parts are skipped.
		/// Example: three parts of 100 bytes with currentPart 3 give 100 left and 200 counted as
		/// done. A later call with active=true adds one active count, guarded by ProgressActive.
		/// </summary>
		public void InitProgress(bool active)
		{
			if (ProgressEntry == null)
			{
				ProgressEntry = DownloadProgress.GetEntry(threadID, groupName, true);
				lock (ProgressEntry)
				{
					ProgressEntry.BeginUpdate();
					ProgressEntry.CountFiles++;
					if (active)
						ProgressEntry.CountActive++;
					ProgressBytesLeft = 0;
					if (currentPart > 1)
					{
						for (int i = currentPart; i <= article.CountParts(); i++)
						{
							Article part = article.GetPart(i);
							if (part != null)
								ProgressBytesLeft += part.Size;
						}
					}
					else
						ProgressBytesLeft += article.Size;
					ProgressEntry.BytesTotal += article.Size;
					ProgressEntry.BytesDone += article.Size - ProgressBytesLeft;
					ProgressEntry.EndUpdate();
				}
			}
			else if (active && !ProgressActive)
			{
				ProgressActive = true;
				ProgressEntry.BeginUpdate();
				ProgressEntry.CountActive++;
				ProgressEntry.EndUpdate();
			}
		}

		private void DownloadPart()
		{
			// Blocks here while downloads are paused.
			if (AppEvents.IsPaused)
			{
				CloseFile();
				AppEvents.BlockWhenDownloadsPaused();
			}

			if (Progress == -1)
				Progress = 0;
			
			InitProgress(true);

			// A part that is missing from the article is skipped; the file is marked incomplete
			// and the loop goes on to the next part.
			Article part = article.GetPart(currentPart);
			if (part == null)
			{
				AppLog.Log("Part " + currentPart + " of file is missing.");
				isIncomplete = true;
				currentPart++;
				return;
			}

			string[] buf;
			NntpClient client;
			string newsgroupX;
			
			try
			{
				partBytesLeft = part.Size;
				client = new NntpClient(NntpClient.Priority.Normal);
				newsgroupX = article.GetNewsgroup(groupName);

				// One preloader request serves the whole download; it is created on the first part
				// fetched and starts preloading from currentPart.
				if (Request == null)
				{
					ArticlePreloader.Request req = ArticlePreloader.Instance.Begin(
						Priority, int.MaxValue, true, false);
					req.ProgressHandler
						+= new ArticlePreloader.ProgressHandlerDlg(SetProgress);
					ArticlePreloader.Instance.Preload(req, article, groupName,
						currentPart, UseFlatrate, false);
					
					Request = req;
				}
				
				buf = ArticlePreloader.Instance.GetArticle(Request, part.MessageID);
				
				buf = NntpUtil.RemoveArticleHeader(buf);

				// Credits the whole part size at once, capped by downloadProgress.
				this.downloadProgress(null, part.Size);
			}
			catch (Exception ex)
			{
				AppLog.Log("Article not found (" + part.MessageID + ")", ex);
				// Failing to fetch the first part fails the download, which the scheduler may
				// retry; a later part is only skipped and marks the file incomplete.
				if (currentPart == 1)
					throw new Exception(resources.GetString("not_found") + " (" + 
						ex.Message + ")");
				
				isIncomplete = true;
				currentPart++;
				return;
			}
		
			DecoderFileInfo fileInfo = new DecoderFileInfo();
			fileInfo.PartCount = article.CountParts();
			fileInfo.PartIndex = currentPart;
			fileInfo.Subject = article.Subject;
			
			// The decoder is chosen once, from the first part that is decoded, and reused for the
			// rest. The text decoder is a fallback only for part 1 of a small, complete,
			// single-part article.
			if (decoder == null)
			{
				decoder = Decoder.FindDecoder(buf, fileInfo);
				
				// trying text decoder
				if (decoder == null && currentPart == 1
						&& IsMaybeTextArticle(article))
				{
					decoder = new TextDecoder();
					decoder.Init(buf, 0);
					if (!decoder.FindStart(fileInfo))
						decoder = null;
				}
				
				if (decoder == null)
				{
					AppLog.Log("Could not find decoder for article " + 
						part.MessageID);
					isIncomplete = true;
					currentPart++;
					return;
				}
			}
			
			// The output path is fixed once, from the file name the decoder lookup reported.
			// Writing goes to "<name>.tmp" in the download folder.
			if (DownloadFile == null)
			{
				if (fileInfo.FileName == null)
				{
					AppLog.Log("Filename is missing in article " + 
						part.MessageID);
					isIncomplete = true;
					currentPart++;
					return;
				}					

				originalFilename = fileInfo.FileName;
				string downloadFilename = FileNameUtil.FixDownloadFilename(fileInfo.FileName);
				
				if (DownloadFolder == null)
					DownloadFolder = AppConfig.Instance.GetDownloadFolder(
						article, groupName, threadName);

				FileUtil.CreateFolder(DownloadFolder);
				DownloadFile = System.IO.Path.Combine(DownloadFolder,
					downloadFilename + ".tmp");
			}
			
			try
			{
				try
				{
					decoder.Init(buf, 0);
					fileInfo.PartCount = article.CountParts();
					fileInfo.PartIndex = currentPart;
					if (decoder.FindStart(fileInfo))
					{
						// Recorded before decoding, so that a save during the decode points at the
						// start of this part.
						lock (this)
						{
							lastPart = currentPart;
							lastFileOffset = currentFileOffset;
						}
						
						// The part is decoded fully into memory before it is written. Example: if
						// part 1 yields 384000 bytes, part 2 is written starting at offset 384000.
						MemoryStream s = new MemoryStream();
						decoder.Decode(fileInfo, s);
						
						WriteToFile(DownloadFile, currentFileOffset, s);
						currentFileOffset += s.Length;
					}
					else
					{
						AppLog.Log("No start of file found in article " + part.MessageID);
						isIncomplete = true;
					}
				}
				catch (Exception ex)
				{
					// The inner handler logs and marks the file incomplete; the outer one rethrows
					// with the localized "failed_decode" text added in front of the message.
					AppLog.Log("Decoding article failed: " + part.MessageID, ex);
					isIncomplete = true;
					throw;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(resources.GetString("failed_decode") + " (" + 
					ex.Message + ")");
			}
			
			// Reached after a part is written, or after no start was found; a part that throws is
			// not advanced past here.
			currentPart++;
		}

		bool IsMaybeTextArticle(Article article)
		{
			if (article.IsMultipart())
				return false;
			
			if (!article.IsComplete())
				return false;

			// Articles over 1000000 bytes are not tried as text.
			if (article.Size > 1000000)
				return false;
				
			return true;
		}

		void SetProgress(int percent)
		{
			Progress = percent;
		}
		
		/// <summary>
		/// Credits at most what is left of both the current part and the whole file. Example: bytes
		/// 500, partBytesLeft 500 and ProgressBytesLeft 300 give 300, so BytesDone never exceeds
		/// the file's size.
		/// </summary>
		void downloadProgress(StringBuilder data, int bytes)
		{
			long b = Math.Min(partBytesLeft, bytes);
			b = Math.Min(ProgressBytesLeft, b);
			
			if (b > 0)
			{
				lock (ProgressEntry)
				{
					ProgressEntry.BeginUpdate();
					ProgressEntry.BytesDone += b;
					ProgressEntry.EndUpdate();
				}

				partBytesLeft -= b;
				ProgressBytesLeft -= b;
			}
		}
		
		delegate void PlayVideoDlg(string file);
		void OpenFile(string file)
		{
			AppCommands.Instance.OpenFile(file, false, new List<string>(), (List<Article>)null);
		}
		
		void DeleteFile()
		{
			if (DownloadFile != null)
			{
				FileUtil.Delete(DownloadFile);
				FileUtil.CheckEmptyFolder(DownloadFile);
			}
		}
		
		public override XImage GetIcon()
		{
			return article == null ? XImage.None : NntpUtil.GetArticleIcon(
				article, false, null);
		}
		
		/// <summary>
		/// The scheduler sums this over running tasks to limit connections: it is the parts the
		/// preloader still lacks, or all parts before a request exists.
		/// </summary>
		public override int GetMaxConnections()
		{
			if (Request != null)
				return ArticlePreloader.Instance.GetNumMissingParts(Request);
			else
				return article.CountParts();
		}
		
		public override int GetActiveConnections()
		{
			if (Request != null)
				return ArticlePreloader.Instance.GetActiveConnections(Request);
			else
				return 0;
		}

		#region Serialization

		/// <summary>
		/// The field order must match Deserialize exactly. lastPart and lastFileOffset are written
		/// in place of the current position.
		/// </summary>
		public void Serialize(BinaryWriter w)
		{
			SerializeUtil.WriteStringNull(w, QueueText);
			SerializeUtil.WriteStringNull(w, DownloadFolder);
			SerializeUtil.WriteStringNull(w, DownloadFile);
			w.Write((int)ActionFinished);
			SerializeUtil.WriteStringNull(w, originalFilename);
			SerializeUtil.WriteStringNull(w, groupName);
			SerializeUtil.WriteStringNull(w, threadID);
			SerializeUtil.WriteStringNull(w, threadName);
			
			w.Write(article != null);
			if (article != null)
			{
				w.Write(article.SerializeVersion());
				article.SerializeType(w);
			}

			w.Write(lastPart);
			w.Write(lastFileOffset);
			
			string decoderName = decoder == null ? null : decoder.GetName();
			SerializeUtil.WriteStringNull(w, decoderName);
		}

		public void Deserialize(BinaryReader r, int version)
		{
			QueueText = SerializeUtil.ReadStringNull(r);
			DownloadFolder = SerializeUtil.ReadStringNull(r);
			DownloadFile = SerializeUtil.ReadStringNull(r);
			ActionFinished = (ActionFinishedEnum)r.ReadInt32();
			originalFilename = SerializeUtil.ReadStringNull(r);
			groupName = SerializeUtil.ReadStringNull(r);
			threadID = SerializeUtil.ReadStringNull(r);
			threadName = SerializeUtil.ReadStringNull(r);

			bool serializeArticle = r.ReadBoolean();
			if (serializeArticle)
			{
				int sv = r.ReadInt32();
				article = Article.DeserializeType(r, sv);
			}
			else
				article = null;
			
			// The saved last part and offset become the current position, so the interrupted part
			// is fetched again and overwritten at its offset.
			currentPart = r.ReadInt32();
			currentFileOffset = r.ReadInt64();
			
			lastPart = currentPart;
			lastFileOffset = currentFileOffset;
			
			string decoderName = SerializeUtil.ReadStringNull(r);
			if (decoderName != null)
				decoder = Decoder.GetDecoderByName(decoderName);
			else
				decoder = null;
			
			CanBePaused = true;
			
			if (article != null)
				Size = article.Size;

			if (article != null)
			{
				Newsgroup = article.GetNewsgroup(groupName);
				Date = article.Date;
				Author = article.Author;
			}
		}

		public int SerializeVersion()
		{
			return 103;
		}

		public void SerializeClear()
		{
		}
		
		#endregion
		
		/// <summary>
		/// OpenOrCreate keeps the existing partial file, and the seek puts each part at its own
		/// offset, so a resumed part overwrites its earlier bytes in place.
		/// </summary>
		private void WriteToFile(string path, long offset, MemoryStream memStr)
		{
			try
			{
				Stream s = File.Open(DownloadFile, FileMode.OpenOrCreate, FileAccess.Write,
									 FileShare.ReadWrite);
				try
				{
					s.Seek(offset, SeekOrigin.Begin);
					memStr.WriteTo(s);
				}
				finally
				{
					s.Close();
				}
			}
			catch (Exception ex)
			{
				AppLog.Log("Error writing to file", ex);
				throw;
			}
		}
	}
}
