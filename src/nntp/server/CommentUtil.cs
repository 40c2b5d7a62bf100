/*
 * Sends comment moderation requests, deleting a comment or banning comment writing for it, through
 * an edit RPC client on a background thread, so callers return at once and see no result or error.
 */
using System.Threading;

namespace NntpApp.nntp.server {
public class CommentUtil {

     public static void DeleteComment(long commentID) {
          ThreadStart deleteComment = delegate {
                // The client is disposed when the call returns or throws.
                using (RpcClient client = RpcClient.Edit()) {
                      client.DeleteComment(commentID);
                }
          };

          NntpApp.util.ThreadUtil.StartThread("DeleteComment", deleteComment);
     }

     public static void BanWritingComments(long commentID) {
          ThreadStart banComment = delegate {
                using (RpcClient client = RpcClient.Edit()) {
                      client.BanComment(commentID);
                }
          };

          NntpApp.util.ThreadUtil.StartThread("BanComment", banComment);
     }
}

}
