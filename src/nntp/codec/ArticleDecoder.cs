/*
 * Downloads a multi-part article, picks a decoder from the lines of its first part and writes
 * every part's decoded bytes into one output file. Decode gets part 1 from FirstArticleLines, from
 * a preloader request or from a new NntpClient. It runs ProcessFirstPart to choose the decoder and
 * to fill FileName, FileSize and Text, then decodes parts 2 onward into the same stream,
 * optionally fed ahead of time by ArticlePreloader. Progress goes through SetProgress into the
 * shared ProgressEntry and ProgressTask. Cancel and SetPaused run on other threads and wake the
 * decode thread through the sync monitor that CheckPaused waits on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NntpApp.util;
using NntpApp.task;
using NntpApp.nntp.server;
using Encoding = System.Text.Encoding;

namespace NntpApp.nntp.codec {

  public class ArticleDecoder {
    /// <summary>
    /// -1 means no limit. Any other value stops the part loop after that part index, and also turns
    /// off preloading, the final rename and the download-location update.
    /// </summary>
    public int LimitDecodedParts = -1;
    /// <summary>
    /// Passed unchanged to ArticlePreloader.Begin when this decoder starts its own preloader
    /// request.
    /// </summary>
    public int MaxPreloadArticles = Int32.MaxValue;
    public bool RotateDownloads = true;
    public bool StoreDownloadLocation = true;
    public bool AddIncompleteExtension = true;
    public bool UseFlatrate = true;
    /// <summary>
    /// Only has an effect when no ExistingPreloader is given and LimitDecodedParts is -1.
    /// </summary>
    public bool EnableArticlePreloading = true;
    /// <summary>
    /// IsFile, FileName, FileSize, IsText and Text are outputs of ProcessFirstPart. They can be set
    /// twice: once early from HandleProgress and again after part 1 is complete.
    /// </summary>
    public bool IsFile;
    public string FileName;
    public long FileSize;
    public bool AlwaysFirstInQueue = false;
    public bool IsText;
    public string Text;
    public bool CheckDownloadsPaused = false;
    public bool UseStreaming = false;
    public DownloadProgress.ProgressEntry Progress = null;
    public Task ProgressTask = null;
    /// <summary>
    /// A request supplied by the caller: every fetch goes through it, and Decode never ends it.
    /// </summary>
    public ArticlePreloader.Request ExistingPreloader = null;
    public bool KeepPreloadArticle = false;
    /// <summary>
    /// When set, these lines are used as part 1 and that part is not fetched.
    /// </summary>
    public string[] FirstArticleLines = null;
    /// <summary>
    /// Wraps the output file stream; if the wrapper throws, the new file is closed and deleted.
    /// </summary>
    public StreamWrapperDlg StreamWrapper = null;

    /// <summary>
    /// Written by Cancel and SetPaused on other threads and read by the decode loop, hence
    /// volatile.
    /// </summary>
    volatile bool canceled;
    volatile bool paused;
    /// <summary>
    /// Reset to true by each Decode and cleared by the first early detection, so HandleProgress
    /// runs ProcessFirstPart at most once per Decode.
    /// </summary>
    bool tryDetect;
    Article article;
    NntpClient.Priority priority;
    string downloadPath;
    /// <summary>
    /// Set when a part is missing or cannot be fetched. It makes RenameFinal add the incomplete
    /// extension when AddIncompleteExtension is true.
    /// </summary>
    bool incomplete;
    ArticlePreloader.Request request;

    /// <summary>
    /// Progress bookkeeping for one Decode call, reset by InitProgress.
    /// </summary>
    bool progress_started;
    bool progress_finished;
    long progress_oldBytes;
    DateTime progress_lastTime;
    object sync = new object();

    public delegate void ProgressChangedHandler(ArticleDecoder source, int curFile, int totalFiles);
    public delegate void HaveFileInfoHandler(ArticleDecoder source);
    public delegate Stream StreamWrapperDlg(Stream stream);

    public event ProgressChangedHandler ProgressChanged;
    public event HaveFileInfoHandler HaveFileInfo;

    /// <summary>
    /// With a null outFile only part 1 is analysed (Text, FileName, IsFile) and no file is written.
    /// Errors while fetching part 1 propagate after progress is completed; errors after the file is
    /// opened set canceled, and the partial file is then deleted.
    /// </summary>
    public void Decode(string groupName, Article article, NntpClient.Priority priority, string outFile) {
      // canceled is never cleared, so after Cancel every later Decode returns at once.
      if (canceled)
        return;
      groupName = article.GetNewsgroup(groupName);
      if (ExistingPreloader != null)
        this.request = ExistingPreloader;
      // downloadPath must be set before the first SetProgress, because SetProgress only updates
      // the shared Progress when downloadPath is not null. A null outFile therefore leaves
      // Progress untouched.
      this.downloadPath = outFile;
      this.tryDetect = true;
      this.article = article;
      this.priority = priority;
      this.incomplete = false;
      InitProgress();

      SetProgress(0);

      long bytesDecoded = 0;
      Decoder decoder;
      DecoderFileInfo fileInfo;

      try {
        // Part 1 is required: it carries the header the decoder is detected from.
        Article firstPart = article.GetPart(1);
        if (firstPart == null)
          throw new AppException(ErrorCode.ErrDecoder, resources.GetString("err_missing_first"));

				bool isUploadFile = article.IsUploadFile;

				CheckPaused();
				string[] firstArticleLines = null;
				// One retry for part 1; a second failure propagates to the outer catch. Only part
				// 1 gets HandleProgress, for early file detection.
				try {
					firstArticleLines = GetArticle(groupName, firstPart.MessageID, isUploadFile, firstPart.Size,
						 new NntpProtocol.ProgressHandler(HandleProgress), true);
				} catch {
					// Retry on first article
					firstArticleLines = GetArticle(groupName, firstPart.MessageID, isUploadFile, firstPart.Size,
						 new NntpProtocol.ProgressHandler(HandleProgress), true);
				}

				ProcessFirstPart(firstArticleLines, out decoder, out fileInfo);

        // Nothing to decode or nowhere to write: progress is completed so the Progress counters
        // close, and no file is created.
        if (outFile == null || decoder == null) {
          SetProgress(this.article.Size);
          return; // Nichts zu tun
        }

        if (firstArticleLines != null)
          bytesDecoded += NntpUtil.GetArticleSize(firstArticleLines);
        SetProgress(bytesDecoded);
      }
      catch {
        // Completing progress here moves the entry from active to finished before the error
        // propagates.
        SetProgress(this.article.Size);
        throw;
      }

      // FileMode.Create truncates any existing file of that name.
      Stream stream = new BufferedStream(File.Open(outFile, FileMode.Create, FileAccess.Write, FileShare.None));
      if (StreamWrapper != null) {
        try {
          stream = StreamWrapper(stream);
        } catch {
          StreamUtil.Close(stream);
          FileUtil.Delete(outFile);
          FileUtil.CheckEmptyFolder(outFile);
          throw;
        }
      }
      try {
        // The decoder was already initialised and positioned on part 1 by FindDecoder inside
        // ProcessFirstPart, so this call continues from there.
        decoder.Decode(fileInfo, stream);

        // Preloading starts only after part 1 is written, and fetches from part 2 onward in the
        // background.
        if (LimitDecodedParts == -1 && !canceled && ExistingPreloader == null && EnableArticlePreloading) {
          request = ArticlePreloader.Instance.Begin(this.priority, MaxPreloadArticles, CheckDownloadsPaused, RotateDownloads);
          // The preloader reports a percentage, which SetProgress2 passes on to ProgressTask.
          request.ProgressHandler += new ArticlePreloader.ProgressHandlerDlg(SetProgress2);
          ArticlePreloader.Instance.Preload(request, article, groupName, 2, UseFlatrate, UseStreaming);
        }

        // CountParts is evaluated again on each pass.
        for (int idx = 2; idx <= article.CountParts(); idx++) {
          if (canceled)
            break;
          // Example: with LimitDecodedParts 3, parts 1 to 3 are decoded and the loop stops at
          // index 4.
          if (LimitDecodedParts != -1 && idx > LimitDecodedParts)
            break;
          
          Article part = article.GetPart(idx);
          // A missing part is skipped, so its bytes are absent from the output file and the
          // download is marked incomplete.
          if (part == null) {
            incomplete = true;
            continue;
          }

          if (ProgressChanged != null)
            ProgressChanged(this, idx, article.CountParts());

          string[] partArticle;
          try {
            CheckPaused();
            // Later parts are fetched without a progress handler; their progress is counted after
            // decoding.
            partArticle = GetArticle(groupName, part.MessageID, article.IsUploadFile, part.Size, null, false);
            partArticle = NntpUtil.RemoveArticleHeader(partArticle);
          } catch {
            incomplete = true;
            continue;
          }

          // The same decoder instance is reused for each part. PartIndex above 1 tells FindStart
          // that this is a continuation part rather than a part with a file header.
          fileInfo.PartIndex = idx;
          fileInfo.PartCount = article.CountParts();
          decoder.Init(partArticle, 0);
          decoder.FindStart(fileInfo);
          decoder.Decode(fileInfo, stream);

          bytesDecoded += NntpUtil.GetArticleSize(partArticle);
          SetProgress(bytesDecoded);
        }
        // The stream is closed before the rename, and the field is nulled so the finally block has
        // nothing left to close.
        StreamUtil.Close(stream);
        stream = null;
        if (LimitDecodedParts == -1 && !canceled) {
          // RenameFinal returns the final path, which replaces outFile for the status store and
          // for GetDownloadPath.
          outFile = TaskDownloadUtil.RenameFinal(outFile, incomplete && AddIncompleteExtension);
          this.downloadPath = outFile;

          if (StoreDownloadLocation) {
            ArticleStatusStore store = article.ArticleStatusStore;
            ArticleStatusStore.Status status = store.Get(article.MessageID, true);
            status.ArticleState = ViewState.Download;
            status.DownloadPath = outFile;
            store.Set(article.MessageID, status);
            AppEvents.FireFileDownloaded(outFile);
          }
        }
      }
      catch (Exception e) {
        AppLog.Log("ArticleDecoder", e);
        // Marking the decoder canceled makes the finally block delete the partial file.
        this.canceled = true;
        throw e;
      }
      finally {
        StreamUtil.Close(stream);

        // Closing the app is treated like a cancel, so the partial file is removed.
        if (AppEvents.ClosingApp)
          this.canceled = true;
        if (this.canceled) {
          if (outFile != null) {
            FileUtil.Delete(outFile);
            FileUtil.CheckEmptyFolder(outFile);
          }
        }
        try {
          // Completing progress in cleanup must not hide the original exception, so its own errors
          // are swallowed.
          SetProgress(this.article.Size);
        } catch (Exception) {
        }

        // Only a request this decoder began is ended; a caller's ExistingPreloader stays open for
        // the caller.
        if (this.request != null) {
          if (ExistingPreloader == null || this.request != ExistingPreloader)
            ArticlePreloader.Instance.End(this.request);
          this.request = null;
        }
      }
    }

    /// <summary>
    /// Sources are tried in order: FirstArticleLines for part 1, then the preloader request, then a
    /// new NntpClient for each call. With a request, isUpload, partSize and progress are not used.
    /// </summary>
    string[] GetArticle(string groupName, string messageID, bool isUpload, int partSize, NntpProtocol.ProgressHandler progress, bool isFirstPart) {
      if (isFirstPart && FirstArticleLines != null)
        return FirstArticleLines;

      if (this.request != null)
        return ArticlePreloader.Instance.GetArticle(this.request, messageID, KeepPreloadArticle);
      try {
        long fileID = 0, threadID = 0;
        // Only a ServerArticle supplies file and thread IDs; other articles send zeros.
        if (article is ServerArticle) {
          fileID = ((ServerArticle)article).FileID;
          threadID = ((ServerArticle)article).ThreadID;
        }
        NntpClient client = new NntpClient(priority);
        return client.GetArticleLines(groupName, messageID, isUpload, partSize, progress, isFirstPart,
          fileID, threadID, UseFlatrate, UseStreaming, article.Date);
      } catch (Exception e) {
        // A first part reported as not found records the server file ID in FileNotFound, then the
        // error is rethrown.
        if (isFirstPart && AppException.IsCode(e, ErrorCode.ErrArticleNotFound) && article is ServerArticle)
          FileNotFound.Instance.Add(((ServerArticle)article).FileID);
        throw;
      }
    }

    /// <summary>
    /// lines must include the message header: the header supplies the transfer encoding and
    /// charset, while the body drives decoder detection and Text.
    /// </summary>
    void ProcessFirstPart(string[] lines, out Decoder decoder, out DecoderFileInfo decInfo) {
      decoder = null;
      decInfo = null;

      // Entferne Header der Message
      string[] article = NntpUtil.RemoveArticleHeader(lines);

      // A fresh info object means a second call, after the early HandleProgress call, does not see
      // values from the first.
      decInfo = new DecoderFileInfo();
      decInfo.PartIndex = 1;
      decInfo.PartCount = this.article.CountParts();
      decInfo.Subject = this.article.Subject;

      decoder = Decoder.FindDecoder(article, decInfo);
      this.IsFile = (decoder != null);

			this.FileName = decInfo.FileName;
			this.FileSize = decInfo.FileSize;
			// FileSize -1 (Unknown) falls back to the article's total size.
			if (this.FileSize == -1)
				this.FileSize = this.article.Size;

			int txtLength = article.Length;
      if (decoder != null && decInfo.LineBegin != -1)
        txtLength = decInfo.LineBegin;

			ProcessLineDlg tfrEncoding = GetTransferEncoding(lines);
			StringBuilder buf = new StringBuilder();
      for (int idx = 0; idx < txtLength; idx++)
        tfrEncoding(article[idx], buf);
      this.Text = buf.ToString().Trim();
      // A charset named in the header wins over the newsgroup's configured encoding.
      Encoding encoding = NewsgroupEncoding.GetEncodingFromHeader(lines);
      if (encoding == null)
        encoding = NewsgroupEncoding.GetEncodingForNewsgroup(this.article.Newsgroup);
      this.Text = NewsgroupEncoding.ConvertArticleEncoding(this.Text, encoding);
      this.IsText = StringUtil.IsNotEmpty(this.Text);
    }

		/// <summary>
		/// Called while part 1 downloads, with the lines received so far. Once 100 lines are in, it
		/// runs detection a single time and raises HaveFileInfo so listeners learn FileName and
		/// FileSize early. The decoder found here is discarded; Decode detects again on the full
		/// part.
		/// </summary>
		void HandleProgress(List<string> lines, int data) {
			if (HaveFileInfo != null) {
				if (tryDetect && lines != null && lines.Count >= 100) {
					tryDetect = false;
					
					// Try to decode
					Decoder decoder;
					DecoderFileInfo decInfo;
					this.ProcessFirstPart(lines.ToArray(), out decoder, out decInfo);
					if (decoder != null && decInfo != null) {
						HaveFileInfo(this);
					}
				}
			}
		}

    static XResource resources = new XResource("Codec");

    /// <summary>
    /// The header value is matched case-insensitively by substring. A parse error is logged and
    /// falls back to plain lines.
    /// </summary>
    static ProcessLineDlg GetTransferEncoding(string[] article) {
      try {
        MailHeader header = new MailHeader();
        header.Parse(article, 0);
        string ctenc = header.Get("content-transfer-encoding");
        if (ctenc != null) {
          ctenc = ctenc.ToLower();
          if (ctenc.Contains("quoted-printable"))
            return QuotedPrintableEncoding;
          if (ctenc.Contains("base64"))
            return Base64EncodingImpl;
        }
      } catch (Exception e) {
        AppLog.Log(e);
      }
      return NoTransferEncoding;

    }

    /// <summary>
    /// Lines are joined with CRLF between them, not after the last one.
    /// </summary>
    static void NoTransferEncoding(string line, StringBuilder buf) {
      if (buf.Length > 0)
        buf.Append("\r\n");
      buf.Append(line);
    }

    /// <summary>
    /// A soft break joins the next line directly. Example: "abc=" appends "abc" with no CRLF.
    /// </summary>
    static void QuotedPrintableEncoding(string line, StringBuilder buf) {
      bool soft;
      buf.Append(QuotedPrintable.Decode(line, out soft));
      if (!soft)
        buf.Append("\r\n");
    }

    /// <summary>
    /// Decoded base64 lines are concatenated without separators.
    /// </summary>
    static void Base64EncodingImpl(string line, StringBuilder buf) {
      buf.Append(Base64Encoding.DecodeLine(line));
    }

    delegate void ProcessLineDlg(string line, StringBuilder buf);

    public string GetDownloadPath() {
      return this.downloadPath;
    }

    /// <summary>
    /// PulseAll wakes a thread waiting in CheckPaused so it sees the cancel and returns.
    /// </summary>
    public void Cancel() {
      lock (this.sync) {
        this.canceled = true;
        System.Threading.Monitor.PulseAll(this.sync);
      }
    }

    public bool IsCanceled() {
      return this.canceled;
    }

    void InitProgress() {
      this.progress_started = false;
      this.progress_finished = false;
      this.progress_lastTime = DateTime.Now;
      this.progress_oldBytes = 0;
    }

    /// <summary>
    /// The first call adds the article size and counts to Progress. Each call then adds only the
    /// increase, and reaching the size finishes the entry once. Example: size 1000, calls with 300,
    /// 800 and 1200 add 300, then 500, then 200 (1200 is clamped to 1000) and mark the entry
    /// finished; later calls return at once.
    /// </summary>
    void SetProgress(long bytesReceived) {
      if (this.progress_finished)
        return;
      if (!this.progress_started) {
        // Bei der ersten Änderung die Dateigröße und Anzahl der Dateien ermitteln
        this.progress_started = true;
        if (this.Progress != null && this.downloadPath != null)
        lock (this.Progress) {
          this.Progress.BeginUpdate();
          this.Progress.BytesTotal += this.article.Size;
          this.Progress.CountActive++;
          this.Progress.CountFiles++;
          this.Progress.EndUpdate();
        }
      }
      bytesReceived = Math.Min(bytesReceived, this.article.Size);
      long diff = 0;
      if (bytesReceived > this.progress_oldBytes) {
        diff = bytesReceived - this.progress_oldBytes;
        if (this.Progress != null && this.downloadPath != null)
        lock (this.Progress) {
          this.Progress.BeginUpdate();
          this.Progress.BytesDone += bytesReceived - this.progress_oldBytes;
          this.Progress.EndUpdate();
        }
        this.progress_oldBytes = bytesReceived;
      }

      if (bytesReceived >= this.article.Size) {
        this.progress_finished = true;
        if (this.Progress != null && this.downloadPath != null)
        lock (this.Progress) {
          this.Progress.BeginUpdate();
          this.Progress.CountActive--;
          this.Progress.CountFinished++;
          this.Progress.EndUpdate();
        }
      }

			// Example: 250 of 1000 bytes gives 25 percent. Rate is the bytes added since the
			// previous call divided by the seconds elapsed, and is not updated on the final call.
			if (this.ProgressTask != null && this.article.Size > 0) {
				int percent = (int)((bytesReceived * 100) / this.article.Size);
				this.ProgressTask.Progress = percent;

				TimeSpan d = DateTime.Now - this.progress_lastTime;
				this.progress_lastTime = DateTime.Now;
				if (bytesReceived < this.article.Size)
					this.ProgressTask.Rate = (d.TotalSeconds > 0.0) ? (long)(diff / d.TotalSeconds) : 0;
			}
		}

    void SetProgress2(int percent) {
      if (this.ProgressTask != null) {
				this.ProgressTask.Progress = percent;
				if (this.request != null)
					this.ProgressTask.SetActiveConnections(ArticlePreloader.Instance.GetActiveConnections(this.request));
      }
    }

    /// <summary>
    /// The app-wide pause check runs first, then the local one. The loop re-checks its condition
    /// after each wake-up and exits on cancel as well as on resume.
    /// </summary>
    void CheckPaused() {
      if (this.CheckDownloadsPaused)
        AppEvents.BlockWhenDownloadsPaused();
      lock (this.sync) {
        while (paused && !canceled)
          System.Threading.Monitor.Wait(this.sync);
      }
    }

    /// <summary>
    /// With a preloader request this is the number of parts still missing; otherwise it is the
    /// article's part count.
    /// </summary>
    public int GetMaxConnections() {
      ArticlePreloader.Request req = this.request;
      if (req != null)
        return ArticlePreloader.Instance.GetNumMissingParts(req);
      if (article != null)
        return article.CountParts();
      return 0;
    }

    /// <summary>
    /// PulseAll lets a thread waiting in CheckPaused notice a resume.
    /// </summary>
    public void SetPaused(bool paused) {
      lock (this.sync) {
        this.paused = paused;
        System.Threading.Monitor.PulseAll(this.sync);
      }
    }

  }
}
