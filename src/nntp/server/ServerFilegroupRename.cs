/*
 * Renames file groups. The title changes at once on the local object and the GUI refreshes. A
 * background thread then sends the rename to the edit server and announces it to the chat server.
 * Meanwhile a static map from thread ID to new name is applied to thread objects passed through
 * CheckThread or CheckThreadList, so fresh search results show the new title. The entry is dropped
 * if the edit server never accepts the rename.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;
using System.Threading;

namespace NntpApp.nntp.server
{
    public static class ServerFilegroupRename
    {
        private static Map<long, string> NameFilter = new Map<long, string>();

        /// <summary>
        /// Empty names pass: they skip the local update in Rename but are still sent on. Any other
        /// name needs at least 5 characters after trimming, so "  abcd " fails.
        /// </summary>
        public static bool IsValidName(string name)
        {
            if (StringUtil.IsEmpty(name))
                return true;
            if (name.Trim().Length < 5)
                return false;
            return true;
        }

        public static void AddSearchResultFilter(long threadID, string newName)
        {
            lock (NameFilter)
            {
                // Past 5000 entries the whole map is emptied, pending names included, instead of
                // evicting single entries.
                if (NameFilter.Count > 5000)
                    NameFilter.Clear();
                NameFilter[threadID] = newName;
            }
        }

        private static void RemoveSearchResultFilter(long threadID)
        {
            lock (NameFilter)
            {
                NameFilter.Remove(threadID);
            }
        }

        public static void CheckThread(Filegroup thread)
        {
            if (thread == null)
                return;

            lock (NameFilter)
            {
                if (NameFilter.ContainsKey(thread.FilegroupID))
                {
                    string newName = NameFilter[thread.FilegroupID];
                    thread.Title = newName;
                    thread.NiceTitle = newName;
                }
            }
        }

        /// <summary>
        /// Holds the lock across the loop. CheckThread takes the same lock again, which a .NET
        /// monitor allows on the same thread. An empty map returns early.
        /// </summary>
        public static void CheckThreadList(List<Filegroup> threadList)
        {
            if (ListUtil.IsEmpty(threadList))
                return;

            lock (NameFilter)
            {
                if (NameFilter.Count == 0)
                    return;

                foreach (Filegroup thread in threadList)
                {
                    CheckThread(thread);
                }
            }
        }

        /// <summary>
        /// The title is compared before and after trimming, so " X " against "X" does nothing.
        /// Thread IDs of zero or less are never sent.
        /// </summary>
        public static void Rename(Filegroup thread, string oldName, string newName)
        {
            if (newName == thread.Title)
                return;

            newName = newName.Trim();
            if (!IsValidName(newName))
                return;

            if (newName == thread.Title)
                return;

            long threadKey = thread.FilegroupID;
            if (threadKey <= 0)
                return;

            if (StringUtil.IsNotEmpty(newName))
            {
                thread.Title = newName;
                thread.NiceTitle = newName;
                if (thread.Upload != null)
                    thread.Upload.Title = newName;

                AppCommands.Instance.UpdateGUI();
                AddSearchResultFilter(threadKey, newName);
            }

            // The constructor starts the worker itself, so no reference needs to be kept.
            new RenameThread(threadKey, oldName, newName);
        }

        private class RenameThread
        {
            private const int NumRetries = 3;
            private long threadID;
            private string oldName;
            private string newName;

            public RenameThread(long threadID, string oldName, string newName)
            {
                this.threadID = threadID;
                this.oldName = oldName;
                this.newName = newName;
                ThreadUtil.StartThread("RenameFilegroup", new ThreadStart(Run));
            }

            private void Run()
            {
                bool ok = false;
                try
                {
                    // Up to 3 attempts, with a 15 ms pause after each failure.
                    for (int i = 0; i < NumRetries; i++)
                    {
                        try
                        {
                            using (RpcClient proxy = new RpcClient(RpcClient.ServerType.Edit))
                            {
                                proxy.RenameThread(this.threadID, newName);
                            }
                            ok = true;
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(15);
                        }
                    }

                    // The chat notice is sent even when every edit attempt failed, and its errors
                    // are ignored.
                    try
                    {
                        if (StringUtil.IsNotEmpty(newName))
                        {
                            using (RpcClient proxy = new RpcClient(RpcClient.ServerType.Chat))
                            {
                                proxy.ChatRenameFilegroup(this.threadID, this.oldName, newName);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Only the edit result decides whether the filter entry stays; the local title
                    // set in Rename is not reverted here.
                    if (!ok)
                        ServerFilegroupRename.RemoveSearchResultFilter(this.threadID);
                }
            }
        }
    }
}
