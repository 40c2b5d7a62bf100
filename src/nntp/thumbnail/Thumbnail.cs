using System;

using NntpApp.nntp.server;

namespace NntpApp.nntp.thumbnail
{
    /// <summary>
    /// Preview of one image or movie file on the server. The image data may arrive after the file
    /// fields, so Content stays null until then.
    /// </summary>
    public class Thumbnail
    {
        public long FileID;
        public string Newsgroup;
        public long ThreadID;
        public string FileName;
        public string Author;
        public int OrigWidth;
        public int OrigHeight;
        public int ThumbWidth;
        public int ThumbHeight;
        public DateTime FileDate;
        public bool IsMovie;
        public int TotalParts;
        public string MessageID;
        public string Title;
        public int FileSize;
        public byte[] Content;

        public bool IsContent
        {
            get { return Content != null && Content.Length > 0; }
        }

        /// <summary>
        /// The file as a server article, so it can be downloaded like a search result. The subject
        /// carries the file name in quotes, where NntpUtil.GetFilenameFromSubject finds it.
        /// </summary>
        public Article GetArticle()
        {
            ServerArticle article = new ServerArticle();
            article.FileID = FileID;
            article.ThreadID = ThreadID;
            article.Subject = (String.IsNullOrEmpty(Title) ? "" : Title + " - ") + "\"" + FileName + "\"";
            article.Author = Author;
            article.Size = FileSize;
            article.Date = FileDate;
            article.TotalParts = TotalParts;
            article.MessageID = MessageID;
            article.Newsgroup = Newsgroup;
            return article;
        }
    }
}
