/*
 * Plain data for one comment: IDs, author, text, creation time, language and ratings, plus related
 * filegroups by key and a set of spam links.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.server {

public class Comment {
     public long CommentID;
     public long ThreadID;
     public int Rating;
     public string Author;
     public string Text;
     public DateTime Created;
     public string Language;
     public int UserColor;
     public int RatingImage;
     public int RatingAudio;
     public Map<string,Filegroup> Filegroups = new Map<string,Filegroup>();
     public Set<string> SpamLinks = new Set<string>();
}

}
