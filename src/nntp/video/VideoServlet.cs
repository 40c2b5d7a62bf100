/*
 * Serves the shared VideoStream as an HTTP response. Content type and length are copied from the
 * stream when known. A GET request then gets the stream copied in 64 KB chunks until Read returns
 * zero or less, after which the stream is closed. PreviewingFiles Enter and Leave bracket this
 * work. Afterwards 1000 space bytes are written, and any errors are ignored.
 */
using System;
using NntpApp.nntp.audio;
using NntpApp.nntp.video;
using NntpApp.util.httpd;

namespace NntpApp.nntp.video
{
    public class VideoServlet : HttpServlet
    {
    	public static readonly VideoServlet Instance = new VideoServlet();
    	
    	private VideoServlet()
    	{
    	}
    	
        public override void Run(NntpApp.util.httpd.HttpRequest req, NntpApp.util.httpd.HttpResponse res)
        {
			PreviewingFiles.Instance.Enter();
			try
			{
				if (VideoStream.Instance.contentType != null)
	            	res.Header["Content-Type"] = VideoStream.Instance.contentType;
	            if (VideoStream.Instance.contentLength > 0)
	            	res.Header["Content-Length"] = VideoStream.Instance.contentLength.ToString();
	            // A non-GET request such as HEAD returns after the headers: the stream is neither
	            // read nor closed and no padding is written, though Leave still runs.
	            if (req.Method != "GET")
	            	return;
	            var outStream = res.Stream;
			    var buffer = new byte[65536];
				try
	            {
		            while (true)
		            {
		                int nRead = VideoStream.Instance.Read(buffer, 0, buffer.Length);
		                if (nRead <= 0)
		                	break;
		                outStream.Write(buffer, 0, nRead);
		            }
	            }
	            finally
	            {
	            	VideoStream.Instance.Close();
	            }
			}
			catch (Exception)
			{
			}
			finally
			{
	            PreviewingFiles.Instance.Leave();
			}
			// Runs after streaming ends or fails; write errors here are also ignored.
			try
			{
		        for (int n = 0; n < 1000; n++)
		        	res.Stream.WriteByte((byte)' ');
			}
			catch (Exception)
			{
			}
        }
    }
}
