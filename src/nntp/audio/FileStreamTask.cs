/*
 * Streams a posted file to an HTTP response while it is still being downloaded and decoded to
 * disk. Run first fetches part one of the article, decoding it again each time more lines arrive,
 * so the response header and early bytes go out quickly. It then hands the full download to an
 * ArticleDecoder. The decoder's output is wrapped in MyYStream, which writes every byte to the
 * file and copies it to a buffered response stream. httpSentBytes is the count the two phases
 * share so that bytes already sent from part one are not sent twice.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NntpApp.task;
using NntpApp.util;
using NntpApp.util.httpd;
using NntpApp.nntp.codec;
using NntpApp.nntp.server;

namespace NntpApp.nntp.audio
{

public class FileStreamTask : Task
{
	/// <summary>
	/// Seconds after MyYStream is created during which a failed response write still aborts the
	/// download. After that, the download goes on to disk alone.
	/// </summary>
	private const int MinSecondsContinueWithoutHttp = 60;
	/// <summary>
	/// Sent as Content-Type when set before Run. When null, it is filled in from the decoded file
	/// name.
	/// </summary>
	public string ContentType;
	
	private string newsgroup, threadName, threadID;
	private Article article;
	private HttpResponse response;
	private ArticleDecoder decoder;
	private StreamBufferOutputStream httpStream;
	private bool httpSentHeader;
	/// <summary>
	/// Count of decoded bytes already written to the response during the first part. MyYStream
	/// later skips this many bytes.
	/// </summary>
	private int httpSentBytes;
	private string httpSentFilename;
	/// <summary>
	/// Set once copying to the response fails. Later callbacks then do nothing, and
	/// ReceiveFirstPart reports failure.
	/// </summary>
	private bool httpError;

	public FileStreamTask(string newsgroup, string threadName, string threadID, Article article, HttpResponse response)
	{
		this.newsgroup = newsgroup;
		this.threadName = threadName;
		this.threadID = threadID;
		this.article = article;
		this.response = response;

		// These handlers only act once Run has created the decoder. Before that they do nothing.
		OnCanceled += new System.Threading.ThreadStart(FileStreamTask_OnCanceled);
		OnPausedChanged += new System.Threading.ThreadStart(FileStreamTask_OnPausedChanged);		
		CanBeCanceled = true;
		CanBePaused = true;
	}
	
	public void Run()
	{
		Size = article.Size;
        this.Newsgroup = newsgroup;
		QueueText = article.Subject;
		Author = article.Author;
		TaskManager.Instance.FireTaskCreated(this);

		try
		{
			// The old state is restored in the finally below unless the download finished and left
			// the article in Download state.
			ViewState oldState = article.GetState();
			article.SetState(ViewState.Requested);
			bool finished = false;

			try
			{
				string filename;
				string[] firstLines;

				// Any of these leads to a 404: a missing first part, three failed fetches, or a
				// failed copy to the response.
				if (!ReceiveFirstPart(out filename, out firstLines))
				{
					response.SetStatus(404, "Not found");
					return;
				}

				string path = NntpUtil.GetDownloadPath(article, newsgroup, filename, threadName);
				decoder = new ArticleDecoder();
				decoder.FirstArticleLines = firstLines;
				decoder.EnableArticlePreloading = (article.Size >= 30 * 1024 * 1024);
				decoder.AlwaysFirstInQueue = true;
				decoder.UseFlatrate = false;
				decoder.UseStreaming = true;
				decoder.Progress = DownloadProgress.GetEntry(threadID, newsgroup, true);
				// The decoder calls WrapStream with its file stream. That is how the rest of the
				// data reaches the response.
				decoder.StreamWrapper = new ArticleDecoder.StreamWrapperDlg(WrapStream);
				decoder.ProgressTask = this;
				decoder.Decode(newsgroup, article, NntpClient.Priority.High, path);

				// The buffered response stream is drained before the final flush. Errors here are
				// ignored, so the task still counts as finished.
				try
				{
					if (httpStream != null)
						httpStream.WaitUntilFinishedWriting();

					response.Stream.Flush();
				}
				catch
				{
				}

				finished = true;
			}
			finally
			{
				if (!finished || article.GetState() != ViewState.Download)
					article.SetState(oldState);
			}
		}
		catch (Exception ex)
		{
			AppLog.Log("Streaming", ex);
		}
		finally
		{
			TaskManager.Instance.FireTaskFinished(this);
		}
	}

	/// <summary>
	/// Fetches the first part with up to three attempts, passing partial lines to
	/// ReceiveFirstPartCallback as they arrive. It then calls the callback once more with the
	/// complete lines. On success it returns the file name found by the header step and the raw
	/// lines for the decoder.
	/// </summary>
	private bool ReceiveFirstPart(out string outFilename, out string[] outArticleLines)
	{
		outFilename = null;
		outArticleLines = null;

		try
		{
			Article part = article.GetPart(1);

			if (part == null)
			{
				AppLog.Log("Streaming: No first part for article found");
				return false;
			}

			NntpClient client = new NntpClient(NntpClient.Priority.High);
			long fileID = 0;
			long threadDBID = 0;

			// Only server articles carry file and thread database IDs. Other articles pass zero.
			if (article is ServerArticle)
			{
				fileID = ((ServerArticle)article).FileID;
				threadDBID = ((ServerArticle)article).ThreadID;
			}

			string[] lines = null;

			for (int i = 0; i < 3; i++)
			{
				try
				{
					lines = client.GetArticleLines(newsgroup, part.MessageID, article.IsUploadFile, part.Size, new NntpProtocol.ProgressHandler(ReceiveFirstPartCallback), true, fileID, threadDBID, false, true, article.Date);
					break;
				}
				catch (Exception ex)
				{
					AppLog.Log(ex);
				}
			}

			if (lines == null)
				return false;

			ReceiveFirstPartCallback(new List<string>(lines), article.Size);

			if (httpError)
				return false;

			outFilename = httpSentFilename;
			outArticleLines = lines;
			return true;
		}
		catch (Exception ex)
		{
			AppLog.Log("Streaming", ex);
			return false;
		}
	}
	
	/// <summary>
	/// Each call decodes all lines received so far, from the start, into a fresh memory stream, so
	/// the decoded length grows from call to call.
	/// </summary>
	private void ReceiveFirstPartCallback(List<string> lines, int bytesDone)
	{
		try
		{
			if (lines == null || httpError)
				return;

			DecoderFileInfo fileInfo = new DecoderFileInfo();
			Decoder dec = Decoder.FindDecoder(lines.ToArray(), fileInfo);

			if (dec == null || fileInfo.FileName == null)
				return;

			// The header is set only on the first call that finds both a decoder and a file name.
			if (!httpSentHeader)
			{
				httpSentHeader = true;

				if (ContentType == null)
					ContentType = MimeType.GetByFilename(fileInfo.FileName);

				response.Header["Content-Type"] = ContentType;

				if (fileInfo.FileSize > 0)
					response.Header["Content-Length"] = fileInfo.FileSize.ToString();

				httpSentFilename = fileInfo.FileName;
			}

			MemoryStream ms = new MemoryStream();

			try
			{
				// Partial input can make the decoder throw. Whatever it wrote before failing is
				// still used.
				dec.Decode(fileInfo, ms);
			}
			catch
			{
			}

			try
			{
				int start = httpSentBytes;
				// The last 1024 decoded bytes are held back. Example: with nothing sent and 5000
				// bytes decoded, bytes 0 to 3975 are sent and httpSentBytes becomes 3976. A later
				// call with 9000 bytes sends 9000 - 3976 - 1024 = 4000 more. Bytes held back at
				// the end are not lost, because MyYStream skips only httpSentBytes.
				int num = (int)ms.Length - start - 1024;

				if (num > 0)
				{
					ms.Seek(start, SeekOrigin.Begin);
					StreamUtil.Copy(ms, response.Stream, num);
					httpSentBytes += num;
				}
			}
			catch
			{
				httpError = true;
			}
		}
		catch (Exception ex)
		{
			AppLog.Log(ex);
		}
	}

	private Stream WrapStream(Stream fileStream)
	{
		// NoCloseStream keeps closing the buffer from closing the response stream itself. 10000000
		// is passed as the buffer size.
		this.httpStream = new StreamBufferOutputStream(new NoCloseStream(response.Stream), 10000000);
		return new MyYStream(this, fileStream, httpStream, httpSentBytes);
	}
	
	public override XImage GetIcon()
	{
		if (article == null)
			return XImage.None;

		return NntpUtil.GetArticleIcon(article, false, null);
	}

	public override Article GetArticle()
	{
		return article;
	}

	private void FileStreamTask_OnCanceled()
	{
		if (decoder != null)
			decoder.Cancel();
	}

	private void FileStreamTask_OnPausedChanged()
	{
		if (decoder != null)
			decoder.SetPaused(Paused);
	}

	/// <summary>
	/// Called by MyYStream after it gives up on the response. It sets a decoder flag and leaves the
	/// download running.
	/// </summary>
	private void StreamingCanceled()
	{
		if (decoder != null)
			decoder.CheckDownloadsPaused = true;
	}

	/// <summary>
	/// Write-only stream that copies decoder output to both the file and the response. File writes
	/// come first and their errors propagate. Response errors are fatal only during the first
	/// MinSecondsContinueWithoutHttp seconds.
	/// </summary>
	private class MyYStream : Stream
	{
		private FileStreamTask task;
		private Stream file, http;
		private long length;
		private DateTime started;
		private int skipHttpBytes;

		public MyYStream(FileStreamTask task, Stream file, Stream http, int skipHttpBytes)
		{
			this.file = file;
			this.http = http;
			this.task = task;
			this.skipHttpBytes = skipHttpBytes;
			started = DateTime.Now;
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
	
		public override void Write(byte[] buffer, int offset, int count)
		{
			file.Write(buffer, offset, count);

			if (http != null)
			{
				try
				{
					// Example: with 3976 bytes left to skip and a 4096-byte write, 3976 bytes are
					// skipped and the remaining 120 go to the response.
					if (skipHttpBytes > 0)
					{
						int skip = Math.Min(count, skipHttpBytes);

						if (skip > 0)
						{
							offset += skip;
							count -= skip;
							skipHttpBytes -= skip;
						}
					}

					if (count > 0)
						http.Write(buffer, offset, count);
				}
				catch
				{
					// Within the first 60 seconds the error propagates and stops the download.
					// After that, the response is dropped and only the file keeps receiving data.
					if (!ContinueWithoutHttp())
						throw;

					HttpStreamingCanceled();
				}
			}

			length += count;
		}
	
		public override void WriteByte(byte value)
		{
			file.WriteByte(value);

			if (http != null)
			{
				try
				{
					if (skipHttpBytes > 0)
						skipHttpBytes--;
					else
						http.WriteByte(value);
				}
				catch
				{
					if (!ContinueWithoutHttp())
						throw;

					HttpStreamingCanceled();
				}
			}

			length++;
		}
	
		public override void Close()
		{
			// The file is closed first. Its error is rethrown only after the response stream has
			// also been closed.
			Exception ex = null;

			try
			{
				if (file != null)
				{
					file.Close();
					file = null;
				}
			}
			catch (Exception ex2)
			{
				ex = ex2;
			}

			if (http != null)
			{
				try
				{
					http.Close();
				}
				catch
				{
				}

				http = null;
			}

			if (ex != null)
				throw ex;
		}
	
		public override void Flush()
		{
			if (file != null)
				file.Flush();

			try
			{
				// Nothing is flushed to the response while bytes still need skipping.
				if (http != null && skipHttpBytes <= 0)
					http.Flush();
			}
			catch
			{
				if (!ContinueWithoutHttp())
					throw;

				HttpStreamingCanceled();
			}
		}

		private bool ContinueWithoutHttp()
		{
			int sec = (int)(DateTime.Now - started).TotalSeconds;
			return (sec >= MinSecondsContinueWithoutHttp);
		}

		/// <summary>
		/// Setting http to null sends later writes to the file only, and the task is told just
		/// once.
		/// </summary>
		private void HttpStreamingCanceled()
		{
			if (http != null)
			{
				this.task.StreamingCanceled();
				http = null;
			}
		}

		public override long Length { get { return length; } }
		public override long Position { get { return length; } set { NotSupported(); } }
		public override int Read(byte[] buffer, int offset, int count) { NotSupported(); return 0; }
		public override long Seek(long offset, SeekOrigin origin) { NotSupported(); return 0; }
		public override void SetLength(long value) { NotSupported(); }
		private void NotSupported() { throw new NotSupportedException(); }
	}
}

}
