/*
 * Decides whether a media file or article can be played or streamed by matching file extensions
 * against the VLC list, the media player list, and types registered with the platform. A file that
 * JoinFileUtil.IsSplitFile accepts is judged by its name without the split extension. When no file
 * name is known, an extension is guessed from the article subject.
 */
using System;
using NntpApp.util;
using NntpApp.nntp.rar;

namespace NntpApp.nntp.audio {
	public static class Player {
		
		private static string[] KnownTypes = {".mp3", ".wma", ".wmv", ".wmp", ".wav", ".avi", ".asf", ".mpg", ".mpeg", ".mpe", ".mov", ".mp4", ".flac", ".ogg", ".bin", ".aac", ".vob" };

		public static bool CanPlayFile( string file ) => CanPlayFile(file, false);
		public static bool CanPlayFile( string file, bool streaming ) {
			if ( file == null ) return false;
			// Both player checks are called with streaming false, so their streaming exclusions
			// don't apply here; only SupportedByOther is skipped when streaming.
			if ( SupportedByVLCPlayer( file, false ) ) return true;
			if ( SupportedByMediaPlayer( file, false ) ) return true;
			if ( !streaming && SupportedByOther( file ) ) return true;
			return false;
		}

		public static bool CanStreamArticle( Article article ) => CanStreamArticle(article, null);
		/// <summary>
		/// Sources are tried in order: the downloaded file, the given filename, then an extension
		/// guessed from the subject.
		/// </summary>
		public static bool CanStreamArticle( Article article, string filename ) {
			if ( article == null ) return false;
			string file = article.DownloadFile;
			if ( file != null ) return CanPlayFile( file, true );
			if ( filename != null ) return CanPlayFile( filename, true );
			file = FindTypeForArticle(article);
			if ( file != null ) return CanPlayFile( file, true );
			return false;
		}
		
		public static bool SupportedByMediaPlayer( string file, bool streaming ) {
			file = file.ToLower();
			// Only a .001 ending triggers split removal here, e.g. movie.avi.001 is judged as
			// movie.avi if IsSplitFile accepts it.
			if ( file.EndsWith( ".001" ) ) file = RemoveSplitExtension(file);
			return file.EndsWith( ".mp3" )
				|| file.EndsWith( ".wma" )
				|| file.EndsWith( ".wmv" )
				|| file.EndsWith( ".wm" )
				|| file.EndsWith( ".wmp" )
				|| file.EndsWith( ".wav" )
				|| ( file.EndsWith( ".avi" ) && !streaming ) 
				|| file.EndsWith( ".asf" );
		}
		
		public static bool SupportedByVLCPlayer( string file, bool streaming ) {
			file = file.ToLower();
			file = RemoveSplitExtension(file);
			return file.EndsWith( ".mp3" )
				|| file.EndsWith( ".wma" )
				|| file.EndsWith( ".wmv" )
				|| file.EndsWith( ".wm" )
				|| file.EndsWith( ".wmp" )
				|| file.EndsWith( ".wav" )
				|| file.EndsWith( ".avi" )
				|| file.EndsWith( ".asf" )
				|| file.EndsWith( ".mpg" )
				|| file.EndsWith( ".mpeg" )
				|| file.EndsWith( ".mpe" )
				|| file.EndsWith( ".divx" )
				|| file.EndsWith( ".mp4" )
				|| file.EndsWith( ".flac" )
				|| file.EndsWith( ".ogg" )
				|| file.EndsWith( ".bin" )
				|| file.EndsWith( ".vob" )
				|| file.EndsWith( ".aac" );
		}
		
		private static string RemoveSplitExtension( string filename ) {
			// Removes the last four characters, the length of a dot plus a three-character
			// extension, e.g. clip.mp3.002 becomes clip.mp3.
			if ( JoinFileUtil.IsSplitFile( filename ) ) filename = filename.Substring( 0, filename.Length - ".XXX".Length );
			return filename;
		}
		
		private static bool IsMediaFile( string file ) {
			file = file.ToLower();
			foreach( string str in KnownTypes ) if ( file.EndsWith( str ) ) return true;
			return false;
		}
		
		public static string FindTypeForArticle( Article article ) {
			// Articles under 10240 bytes get no guess; otherwise the first known extension found
			// anywhere in the lowercased subject is returned, e.g. ".mp3".
			if ( article.Size < 10240 ) return null;
			var subject = article.Subject.ToLower();
			foreach( string str in KnownTypes ) if ( subject.IndexOf( str ) != -1 ) return str;
			return null;
		}
		
		public static bool SupportedByOther( string file ) {
			if ( !IsMediaFile( file ) ) return false;
			// Needs both a known media extension and an application registered on the platform for
			// that extension.
			return PlatformSpecific.Instance.IsFileTypeRegistered( FileNameUtil.GetExtension(file) );
		}
	}
}
