/*
 * Sends upload calls over an RpcClient. Each method starts a call by name, writes its arguments on
 * rpc.str in a set order, then calls CheckError before reading any result. GetUploadList reads a
 * total count and then uploads, each one preceded by a true flag, until a false flag ends the
 * list; GetUpload reads one record field by field. Reads must follow the server's field order
 * exactly, since one wrong read shifts every later value.
 */
using System;
using System.Collections.Generic;
using NntpApp.nntp.server;

namespace NntpApp.nntp.upload
{
    /// <summary>
    /// Upload calls on the upload server. Values are sent and read in a fixed order that the server
    /// must share.
    /// </summary>
    public static class UploadRPC
    {
        public static void DeleteUpload(RpcClient rpc, long uploadID)
        {
            rpc.Call("upload_delete");
            rpc.str.SendLong(uploadID);
            rpc.CheckError();
        }

        public static void SetUploadState(RpcClient rpc, long uploadID, string newState, string newStateParam)
        {
            rpc.Call("upload_set_state");
            rpc.str.SendLong(uploadID);
            rpc.str.SendString(newState);
            rpc.str.SendString(newStateParam);
            rpc.CheckError();
        }

        public static void SetAutoUpload(RpcClient rpc, long uploadID, bool enable)
        {
            rpc.Call("upload_set_auto");
            rpc.str.SendLong(uploadID);
            rpc.str.SendBool(enable);
            rpc.CheckError();
        }

        /// <summary>
        /// Returns the uploads from offset on, at most count of them; numTotalResults is the
        /// number of all uploads the query matches.
        /// </summary>
        public static List<Upload> GetUploadList(RpcClient rpc, string query, long ID, int offset, int count, out int numTotalResults)
        {
            rpc.Call("upload_list");
            rpc.str.SendString(query);
            rpc.str.SendLong(ID);
            rpc.str.SendInt(offset);
            rpc.str.SendInt(count);
            rpc.CheckError();

            // The total is read before the records, so it arrives even when the loop adds none;
            // e.g. offset 40 and count 20 over 45 matches give 45 here and five uploads.
            numTotalResults = rpc.str.GetInt();
            List<Upload> list = new List<Upload>();
            while (rpc.str.GetBool()) list.Add(GetUpload(rpc));
            return list;
        }

        /// <summary>
        /// Reads one upload record; reordering these reads would misassign every following field.
        /// </summary>
        static Upload GetUpload(RpcClient rpc)
        {
            Upload up = new Upload();
            up.ID = rpc.str.GetLong();
            up.Title = rpc.str.GetString();
            // The link count precedes the links; a count of 0 gives an empty array and reads no
            // strings.
            up.Links = new string[rpc.str.GetInt()];
            for (int i = 0; i < up.Links.Length; i++) up.Links[i] = rpc.str.GetString();
            up.Comment = rpc.str.GetString();
            up.AddSignature = rpc.str.GetBool();
            // Newsgroup and State use GetStringA rather than GetString; each must match how the
            // server writes that field.
            up.Newsgroup = rpc.str.GetStringA();
            up.CategoryID = rpc.str.GetLong();
            up.IsComment = rpc.str.GetBool();
            up.State = rpc.str.GetStringA();
            up.StateParam = rpc.str.GetString();
            up.Uploaded = rpc.str.GetDate();
            up.Created = rpc.str.GetDate();
            up.FilegroupID = rpc.str.GetLong();
            up.FileSize = rpc.str.GetLong();
            up.Author = rpc.str.GetString();
            up.MyUpload = rpc.str.GetBool();
            up.NumComments = rpc.str.GetInt();
            up.AvgRating = rpc.str.GetInt();
            up.Flags = rpc.str.GetInt();
            up.Type = rpc.str.GetInt();
            return up;
        }
    }
}
