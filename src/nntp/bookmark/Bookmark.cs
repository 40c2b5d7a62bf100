/*
 * Serializable bookmark to a link, filegroup or newsgroup, whose name is its display text and
 * which compares equal only when all five fields match.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.bookmark {
	[Serializable]
	public class Bookmark {
		
		public string Link;
		public string Name;
		public BookmarkType TargetType;
		
		public Filegroup Filegroup;
		public Newsgroup Newsgroup;
		
		public override string ToString() => Name;

		public override bool Equals( object obj ) {
			Bookmark b = obj as Bookmark;
			if ( b == null ) return false;
			return String.Equals( Link, b.Link ) && String.Equals( Name, b.Name ) && TargetType == b.TargetType && Object.Equals( Filegroup, b.Filegroup ) && Object.Equals( Newsgroup, b.Newsgroup );
		}
	}
}
