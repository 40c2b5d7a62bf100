/*
 * Helpers for the per-user comment limit and for detecting comments that carry nothing.
 */
using System.Collections.Generic;
using NntpApp.util;
using NntpApp.nntp.chat;

namespace NntpApp.nntp.server
{
    public class ServerCommentUtil
    {
        public const int MaxCommentsByUser = 5;

        public static int GetCountCommentsByUser(List<Comment> comments)
        {
            int count = 0;
            string nick = ChatUtil.GetNickname();
            // An exact, case-sensitive match of each author against the current chat nickname.
            foreach (Comment comment in comments) if (comment.Author == nick) count++;
            return count;
        }

        public static bool IsCommentEmpty(Comment comment)
        {
            // A comment is empty when it has no text, a rating of -1, and audio and image ratings
            // of 0; null also counts as empty.
            return comment == null || (StringUtil.IsEmpty(comment.Text) && comment.Rating == -1 && comment.RatingAudio == 0 && comment.RatingImage == 0);
        }
    }
}
