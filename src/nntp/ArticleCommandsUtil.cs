/*
 * Builds a search query for the par2 recovery files that belong to an article, first working out a
 * filename from downloaded articles or from the subject.
 */
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp {
	public static class ArticleCommandsUtil {

		public static string GetFindParFilesQuery( Article article, List<Article> allArticles ) {
			if ( article == null ) return null;
			
			List<Article> tmpList = new List<Article>();
			tmpList.Add( article );
			
			// Filename fallbacks in order: this article's own download, the largest download among
			// allArticles, a quoted name in the subject, and finally the raw subject.
			string filename = _FindFilename( tmpList );
			if ( filename == null ) filename = _FindFilename( allArticles );
			if ( filename == null ) filename = NntpUtil.GetFilenameFromSubject_QuotedOnly( article.Subject );
			if ( filename == null ) filename = article.Subject;
			
			string query = FileToSearchQuery.GetSearchQueryForFile( filename );
			if ( query == null ) return null;
			
			return query += " \".par2\"";
		}
		
		/// <summary>
		/// Returns the DownloadFile of the largest downloaded article, or null if none is
		/// downloaded with a size above 0.
		/// </summary>
		private static string _FindFilename( List<Article> articles ) {
			string file = null;
			int size = 0;
			foreach( Article article in articles ) if ( article.IsDownloaded && article.Size > size ) {
				file = article.DownloadFile;
				size = article.Size;
			}
			return file;
		}
	}
}
