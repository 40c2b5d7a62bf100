using System.Collections.Generic;
using System.Text;
using NntpApp.nntp.thumbnail;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Grid of thumbnails. Each image comes from ThumbnailServlet (/t/&lt;file ID&gt;), which gets
	/// the thumbnails here when they print, and links to the file (/view/u&lt;file ID&gt;); the
	/// caption links to the file group.
	/// </summary>
	public class WebThumbnails : WebElement
	{
		private List<Thumbnail> thumbnails;

		public WebThumbnails(List<Thumbnail> thumbnails)
		{
			this.thumbnails = thumbnails;
		}

		public override void Print(WebContext ctx)
		{
			StringBuilder buf = new StringBuilder();
			buf.Append("<div class=\"thumbnails\">\r\n");
			foreach (Thumbnail thumbnail in thumbnails) {
				ThumbnailServlet.Instance.AddThumbnail(thumbnail);

				string title = GetTitle(thumbnail);
				buf.Append("<div class=\"thumbnail\">");
				buf.Append("<a href=\"" + WebNntpUtil.LinkViewArticle(thumbnail.FileID) + "\">");
				buf.Append("<img src=\"" + ThumbnailServlet.GetLink(thumbnail.FileID) + "\"");
				if (thumbnail.ThumbWidth > 0 && thumbnail.ThumbHeight > 0)
					buf.Append(" width=\"" + thumbnail.ThumbWidth + "\" height=\"" + thumbnail.ThumbHeight + "\"");
				buf.Append(" alt=\"" + HttpUtil.Escape(title) + "\" title=\"" + HttpUtil.Escape(title) + "\" border=\"0\"></a><br>");
				if (thumbnail.ThreadID > 0)
					buf.Append(WebUtil.Link("/filegroup/" + thumbnail.ThreadID + "?view=img", HttpUtil.Escape(WebUtil.LimitLength(title, 30))));
				else
					buf.Append(HttpUtil.Escape(WebUtil.LimitLength(title, 30)));
				buf.Append("</div>\r\n");
			}
			buf.Append("</div>\r\n");
			ctx.Write(buf.ToString());
		}

		/// <summary>
		/// The title, or the file name when there is none.
		/// </summary>
		internal static string GetTitle(Thumbnail thumbnail)
		{
			return StringUtil.IsNotEmpty(thumbnail.Title) ? thumbnail.Title : (thumbnail.FileName ?? string.Empty);
		}
	}
}
