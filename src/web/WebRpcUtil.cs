/*
 * Returns the comments for a filegroup, cache first. A cached list from WebCache is returned as
 * is. Otherwise the comments are fetched with one anonymous RPC call to the edit server and stored
 * in WebCache before being returned. The private constructor leaves only the static method usable.
 */
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.nntp.server;

namespace NntpApp.web
{
    // ----------------------------------------------------------------------
    // WebRpcUtil
    // ----------------------------------------------------------------------
    public class WebRpcUtil
    {
        // ------------------------------------------------------------
        // WebRpcUtil
        // ------------------------------------------------------------
        private WebRpcUtil()
        {
        }


        // ------------------------------------------------------------
        // getCmtsForFG
        // ------------------------------------------------------------
        public static List<Comment> GetCommentsForFilegroup(long filegroupID)
        {
            List<Comment> result = WebCache.Instance.GetFilegroupComments(filegroupID);
            // A null from the cache counts as a miss and leads to a server call.
            if (result != null) {
                return result;
            }
            using (RpcClient client = new RpcClient(RpcClient.ServerType.EditAnonymous)) {
                // An exception from the RPC call propagates to the caller, and nothing is cached.
                result = client.GetComments(filegroupID);
            }
            // Whatever the server returned is stored under the filegroup ID for later calls.
            WebCache.Instance.SetFilegroupComments(filegroupID, result);
            return result;
        }
    }
}
