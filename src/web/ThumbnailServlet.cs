using System.Collections.Generic;
using NntpApp.nntp.thumbnail;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
	/// <summary>
	/// Serves /t/&lt;file ID&gt;: the image of a thumbnail that a page or feed showed. The last
	/// MaxCount thumbnails are kept; WebNntpUtil also finds articles through them.
	/// </summary>
	public class ThumbnailServlet : HttpServlet
	{
		public const string Prefix = "/t/";
		private const int MaxCount = 2000;

		public static readonly ThumbnailServlet Instance = new ThumbnailServlet();

		private Dictionary<long, Thumbnail> thumbnails = new Dictionary<long, Thumbnail>();
		private Queue<long> order = new Queue<long>();

		private ThumbnailServlet()
		{
		}

		public static string GetLink(long fileID)
		{
			return Prefix + fileID;
		}

		/// <summary>
		/// Keeps the thumbnail under its file ID, replacing an older one with the same ID; the
		/// oldest are dropped beyond MaxCount.
		/// </summary>
		internal void AddThumbnail(Thumbnail thumbnail)
		{
			lock (thumbnails) {
				if (!thumbnails.ContainsKey(thumbnail.FileID))
					order.Enqueue(thumbnail.FileID);
				thumbnails[thumbnail.FileID] = thumbnail;
				while (order.Count > MaxCount)
					thumbnails.Remove(order.Dequeue());
			}
		}

		/// <summary>
		/// The kept thumbnail, or null.
		/// </summary>
		public Thumbnail GetThumbnail(long fileID)
		{
			lock (thumbnails) {
				Thumbnail thumbnail;
				thumbnails.TryGetValue(fileID, out thumbnail);
				return thumbnail;
			}
		}

		public override void Run(HttpRequest req, HttpResponse res)
		{
			if (!WebSession.CheckLogin(req, res)) {
				res.SetStatus(403, "Forbidden");
				return;
			}

			Thumbnail thumbnail = GetThumbnail(StringUtil.ToLong(req.Path.Substring(Prefix.Length), 0));
			if (thumbnail == null || !thumbnail.IsContent) {
				res.SetStatus(404, "Not found");
				return;
			}

			byte[] data = thumbnail.Content;
			res.Header["Content-Type"] = GetContentType(data);
			res.Header["Content-Length"] = data.Length.ToString();
			res.Header["Cache-Control"] = "private, max-age=86400";
			res.Stream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// PNG and GIF by their signature, anything else is taken as JPEG.
		/// </summary>
		private static string GetContentType(byte[] data)
		{
			if (data.Length >= 4 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
				return "image/png";
			if (data.Length >= 3 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
				return "image/gif";
			return "image/jpeg";
		}
	}
}
