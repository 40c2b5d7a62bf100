/*
 * Serves GET requests under the view prefix for one article, either as an HTML page built from a
 * viewer template or as the raw file bytes. Run checks the login, finds the article from the rest
 * of the path and picks a ViewHandler from the file extension. An article that already has a saved
 * download file is served from disk. Otherwise ArticleDecoder decodes it, and the result is shown
 * inline through SendInline, sent with SendFile when the file exists, or streamed into the
 * response by FileStreamTask. A `dl` query parameter skips the inline page and forces the raw
 * content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.util;
using NntpApp.util.httpd;
using NntpApp.nntp;
using NntpApp.nntp.codec;
using NntpApp.nntp.audio;
using NntpApp.nntp.verify;

namespace NntpApp.web
{	
	public class ViewServlet : HttpServlet
	{
		/// <summary>
		/// Run strips exactly this many characters from the request path to get the article ID, so
		/// `/view/abc` yields `abc`.
		/// </summary>
		public const string Prefix = "/view/";
	
		public ViewServlet()
		{
		}
		
		public override void Run(HttpRequest req, HttpResponse res)
		{
			// For any other method the response is left untouched.
			if (req.Method != "GET")
				return;
				
			// Requests without a valid login are redirected to the login page with a 302 before
			// any article lookup.
			if (WebSession.CheckLogin(req, res) == false)
			{
				res.SetStatus(302, "Found");
				res.Header["Location"] = "/login";
				return;
			}
			
			// Only the presence of `dl` matters, not its value; downloadLink adds it to the
			// current path so the inline page can link to the raw file.
			bool download = req.Params.Get("dl") != null;
			string downloadLink = req.Path + "?dl";
			
			Article article = WebNntpUtil.FindArticleByID(req.Path.Substring(Prefix.Length));
			if (article == null)
			{
				SendNotFound(res);
				return;
			}
						
			string downloadDir = String.Empty;
			string cachePath = String.Empty;
			ViewHandler handler;
			
			string downloadFile = article.DownloadFile;
			// A file already saved for this article is served without decoding again, and its
			// handler is chosen from that file's name.
			if (downloadFile != null)
			{
				handler = GetViewHandler(Path.GetFileName(downloadFile));
				if (handler == null)
				{
					SendNotFound(res);
					return;
				}
				
				// download (cached) which was downloaded with NNTP
				if (!download && SendInline(req, res, handler, downloadLink, downloadFile, null))
					return;
					
				// Reached when `dl` was given or SendInline declined, either because the handler
				// has no View delegate or because the delegate returned null.
				SendFile(req, res, handler.ContentType, downloadFile, handler.SetContentDisposition);
				return;
			}	
			
			// A first decode limited to one part with no target path is used to learn the
			// attachment's file name or, for an article without one, its text.
			ArticleDecoder decoder = new ArticleDecoder();
			decoder.LimitDecodedParts = 1;
			decoder.Decode(article.Newsgroup, article, NntpClient.Priority.High, null);
			if (decoder.FileName == null)
			{
				// ArticleViewer reads these two fields instead of taking parameters, so they must
				// be set before SendInline calls the delegate; the subject becomes the page title.
				tmpArticle = article;
				tmpArticleText = decoder.Text;
				SendInline(req, res, new ViewHandler("text/plain", new ViewHandlerDlg(ArticleViewer), false), null, null, article.Subject);
				return;
			}

			handler = GetViewHandler(decoder.FileName);
			if (handler == null)
			{
				SendNotFound(res);
				return;
			}
				
			string downloadPath = NntpUtil.GetDownloadPath(article, article.Newsgroup, decoder.FileName, downloadDir);
			
			// A full decode to disk runs for single-part articles, or when a non-streaming inline
			// viewer such as the .nfo/.txt one needs the complete file; the decoder's reported
			// path then replaces the computed one.
			if (article.CountParts() == 1 ||
				(!download && handler.View != null && !handler.Streaming))
			{
				decoder = new ArticleDecoder();
				decoder.Decode(article.Newsgroup, article, NntpClient.Priority.High, downloadPath);
				downloadPath = decoder.GetDownloadPath();
			}
		
			// download with NNTP
			if (!download && SendInline(req, res, handler, downloadLink, downloadPath, null))
				return;
				
			// already downloaded
			if (File.Exists(downloadPath))
			{
				// Serves the file from disk once decoding has produced it there.
				SendFile(req, res, handler.ContentType, downloadPath, handler.SetContentDisposition);
				return;
			}			
			
			// stream to external program or browser			
			if (handler.SetContentDisposition)
				res.Header["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(decoder.FileName) + "\"";
			
			// Otherwise FileStreamTask fetches the article and writes it straight into the
			// response with the handler's content type, after the headers set above.
			FileStreamTask streamTask = new FileStreamTask(article.Newsgroup, downloadDir, cachePath, article, res);
			streamTask.ContentType = handler.ContentType;
			streamTask.Run();
		}
		
		private void SendNotFound(HttpResponse res)
		{
			res.SetStatus(404, "File not found");
		}
		
		private void SendFile(HttpRequest req, HttpResponse res, string contentType, string path, bool setContentDisposition)
		{
			// Copies the file in 64 KiB chunks; Content-Length is taken from the file size before
			// copying starts.
			byte[] buf = new byte[65536];
			
			res.Header["Content-Type"] = contentType;
			res.Header["Content-Length"] = new FileInfo(path).Length.ToString();
			
			if (setContentDisposition)
				res.Header["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(path) + "\"";
			
			Stream to = res.Stream;
			// FileShare.Read lets other readers open the file meanwhile; the file is closed in
			// finally even if a write fails, while the response stream is left open.
			Stream from = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				int read;
				while ((read = from.Read(buf, 0, buf.Length)) > 0)
				{
					to.Write(buf, 0, read);
				}
			}
			finally
			{
				from.Close();
			}
		}	
		
		private bool SendInline(HttpRequest req, HttpResponse res, ViewHandler handler, string downloadLink, string path, string title)
		{		
			// Returning false lets the caller fall back to sending the raw file.
			if (handler == null || handler.View == null)
				return false;

			WebContext ctx = ZalraDorServlet.GetContext(req, res);
			
			WebElement content = handler.View(ctx, downloadLink, path);
			if (content == null)
				return false;
			
			if (title == null)
			{
				// Without a title the file name is used with a trailing `.tmp` dropped, so
				// `clip.avi.tmp` shows as `clip.avi`.
				string fileName = Path.GetFileName(path);
				if (fileName.EndsWith(".tmp")) 
					fileName = fileName.Substring(0, fileName.Length - ".tmp".Length);
				title = fileName;
			}
				
			// A true result means the whole page has been printed and flushed, so the caller must
			// not write anything further.
			WebPage page = new WebPage();
			if (title != null)
				page.Title = title;
			
			page.Add(content);
			page.InitContentBox(ctx);
			page.Print(ctx);
			ctx.Flush();

			return true;
		}
		
		private delegate WebElement ViewHandlerDlg(WebContext ctx, string linkDownload, string filePath);
		
		/// <summary>
		/// View is null for types sent only as raw data, and Streaming marks types that Run does
		/// not decode fully before viewing; SetContentDisposition is not set by the constructor and
		/// stays false unless assigned.
		/// </summary>
		private class ViewHandler
		{
			public string ContentType;
			public ViewHandlerDlg View;
			public bool Streaming;
			public bool SetContentDisposition;
			
			public ViewHandler(string contentType, ViewHandlerDlg view, bool streaming)
			{
				this.ContentType = contentType;
				this.View = view;
				this.Streaming = streaming;
			}
		}
		
		/// <summary>
		/// Matches the lower-cased extension in this order: images are served raw, .nfo/.txt and
		/// verify files get an inline viewer, and mp3, avi and mpeg are streamed. Anything else
		/// becomes a streamed octet-stream sent as an attachment.
		/// </summary>
		private static ViewHandler GetViewHandler(string filename)
		{
			filename = filename.ToLower();
			if (filename.EndsWith(".jpg") || 
		        filename.EndsWith(".jpeg") ||
		        filename.EndsWith(".jpe"))
				return new ViewHandler("image/jpeg", null, false);
		    else if (filename.EndsWith(".gif"))
		        return new ViewHandler("image/gif", null, false);
		    else if (filename.EndsWith(".png"))
		        return new ViewHandler("image/png", null, false);
		    else if (filename.EndsWith(".nfo") ||
		             filename.EndsWith(".txt"))
		        return new ViewHandler("text/plain", new ViewHandlerDlg(NfoViewer), false);
			else if (filename.EndsWith(".mp3"))
				return new ViewHandler("audio/mpeg", null, true);
			else if (filename.EndsWith(".avi"))
				return new ViewHandler("video/x-msvideo", null, true);
			else if (filename.EndsWith(".mpg") || 
					 filename.EndsWith(".mpeg"))
				return new ViewHandler("video/mpeg", null, true);
			else if (VerifyUtil.IsVerifyFile(filename))
				return new ViewHandler("application/octet-stream", new ViewHandlerDlg(VerifyViewer), false);

			ViewHandler handler = new ViewHandler("application/octet-stream", null, true);
			handler.SetContentDisposition = true;
			return handler;
		}
		
		private static WebElement ImageViewer(WebContext ctx, string linkDownload, string filePath)
		{
			TemplateWrapper tplPage = new TemplateWrapper(ViewServlet.GetTemplate(ctx).Get("Image"));
			tplPage.Set("link", linkDownload);
			return tplPage;
		}
		
		private static WebElement NfoViewer(WebContext ctx, string linkDownload, string filePath)
		{
			TemplateWrapper tplPage = new TemplateWrapper(ViewServlet.GetTemplate(ctx).Get("NFO"));
			// Reads the whole file into memory; the converted text is inserted without escaping.
			tplPage.SetNoEsc("nfo", WebNfoFile.Convert(File.ReadAllBytes(filePath)));
			return tplPage;
		}
		
		private static WebElement VerifyViewer(WebContext ctx, string linkDownload, string filePath)
		{			
			// Builds a table of the files listed by the verify file.
			List<VerifyFileInfo> infos = VerifyManager.ListFiles(filePath);
			
			TemplateWrapper tplPage = new TemplateWrapper(ViewServlet.GetTemplate(ctx).Get("Verify"));
			tplPage.Set("files", new WebTableVerifyFile(infos));
			return tplPage;
		}
		
		/// <summary>
		/// Unlike the other viewers this is an instance method, because it reads the article and
		/// text that Run stored in the fields below; the text is encoded with the system default
		/// encoding and then converted like an NFO file.
		/// </summary>
		private WebElement ArticleViewer(WebContext ctx, string linkDownload, string filePath)
		{
			TemplateWrapper tplPage = new TemplateWrapper(ViewServlet.GetTemplate(ctx).Get("Article"));
			tplPage.Set("from", tmpArticle.Author);
			tplPage.Set("subject", tmpArticle.Subject);
			tplPage.SetNoEsc("date", WebNntpUtil.FormatDate(tmpArticle.Date));
			tplPage.SetNoEsc("text", WebNfoFile.Convert(System.Text.Encoding.Default.GetBytes(tmpArticleText)));
			return tplPage;
		}
		
		private Article tmpArticle;
		private string tmpArticleText;
		
		/// <summary>
		/// Every viewer takes its section from the same "viewer" template.
		/// </summary>
		private static Template GetTemplate(WebContext ctx)
		{
			return ctx.GetTemplate("viewer");
		}
	}
}
