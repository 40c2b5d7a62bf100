/*
 * Holds wishlist entries and sends the matching RPC calls. Each call names its command and then
 * writes or reads fields in a fixed order that must match what the server expects.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp.server;

namespace NntpApp.nntp.upload
{
	public class UploadWishlist
	{
        public long ID;
        public string Link;
        public long UserID;
        public DateTime Date;           
        public string Comment;                  
        public string EMail;
	}

    public static class UploadWishlistRpc
    {
        public static void CreateUploadWishlist(RpcClient rpc, string link, string comment, string email)
        {
            rpc.Call("upload_wishlist");
            rpc.str.SendString(link);
            rpc.str.SendString(comment);
            rpc.str.SendString(email);
            rpc.CheckError();
        }

        public static List<UploadWishlist> QueryUploadWishlist(RpcClient rpc)
        {
            rpc.Call("upload_wishlist_query");
            // Errors are checked before any results are read. Entries then follow, each preceded
            // by a true flag, and the list ends at the first false.
            rpc.CheckError();

            List<UploadWishlist> list = new List<UploadWishlist>();
            while (rpc.str.GetBool()) list.Add(GetUploadWishlist(rpc));
            return list;
        }

        public static void DeleteUploadWishlist(RpcClient rpc, List<long> deleteIDs)
        {
            rpc.Call("upload_wishlist_delete");
            // The count goes first so the receiver knows how many longs follow.
            rpc.str.SendInt(deleteIDs.Count);
            foreach (long id in deleteIDs) rpc.str.SendLong(id);
            rpc.CheckError();
        }

        static UploadWishlist GetUploadWishlist(RpcClient rpc)
        {
            // Fields are read in the order the server writes them; a different order would misread
            // every later field.
            UploadWishlist list = new UploadWishlist();
            list.ID = rpc.str.GetLong();
            list.Link = rpc.str.GetString();
            list.UserID = rpc.str.GetLong();
            list.Date = rpc.str.GetDate();
            list.Comment = rpc.str.GetString();
            list.EMail = rpc.str.GetString();
            return list;
        }
    }
}
