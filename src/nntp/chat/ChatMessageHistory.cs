/*
 * Records chat messages in a per-user history capped at 20 and a shared history capped at 300, all
 * behind one lock on the singleton. Each lookup renews a user's last-access time, and a background
 * thread started by the constructor checks once a minute and drops users not accessed for over an
 * hour.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using NntpApp.util;

namespace NntpApp.nntp.chat
{
	/// <summary>
	/// Keeps the last messages of each user and of the whole chat, so that
	/// a message repeating the user's previous one can be detected.
	/// </summary>
	public class ChatMessageHistory {
		/// <summary>
		/// One user's history; LastAccessed decides when Cleanup removes it.
		/// </summary>
		private class Entry {
			public DateTime LastAccessed = DateTime.Now;
			public List<ChatMessage> List = new List<ChatMessage>();
		}

		private const int NumUserMessages = 20;
		private const int NumAllMessages = 300;

		private Map<string, Entry> usernameToMessages = new Map<string, Entry>();
		private List<ChatMessage> allMessages = new List<ChatMessage>();

		private ChatMessageHistory() {
			ThreadUtil.StartThread("ChatMessageHistory", new ThreadStart(Cleanup));
		}

		public static ChatMessageHistory Instance = new ChatMessageHistory();

		public void AddMessage(ChatMessage msg) {
			if(msg == null) return;

			string username;
			// Only plain messages, comments and filegroup renames are stored, keyed by the
			// commenting user for comments and by the sender otherwise; other types and messages
			// without an author are ignored.
			if(msg.MessageType == ChatMessage.MessageTypeEnum.Message)
				username = msg.User;
			else if(msg.MessageType == ChatMessage.MessageTypeEnum.Comment)
				username = msg.CommentUser;
			else if(msg.MessageType == ChatMessage.MessageTypeEnum.RenameFilegroup)
				username = msg.User;
			else
				return;

			if(StringUtil.IsEmpty(username)) return;

			lock(this) {
				Entry e = Get(username, true);

				e.List.Add(msg);
				// Oldest goes first: with 20 stored, adding a 21st drops index 0.
				while(e.List.Count > NumUserMessages)
					e.List.RemoveAt(0);

				if(msg.MessageType != ChatMessage.MessageTypeEnum.PrivateMessage) {
					allMessages.Add(msg);
					if(allMessages.Count > NumAllMessages)
						allMessages.RemoveAt(0);
				}
			}
		}

		public List<ChatMessage> GetAllMessages() {
			lock(this) {
				return new List<ChatMessage>(allMessages);
			}
		}

		/// <summary>
		/// Compares a plain message with the sender's latest other stored message. The loop keeps
		/// the last entry that is not this same object, so it works whether or not msg was already
		/// added: with history ["hi", "hi" (msg)] it compares against the first "hi" and returns
		/// true.
		/// </summary>
		public bool IsDuplicate(ChatMessage msg) {
			if(msg == null) return false;
			if(msg.MessageType != ChatMessage.MessageTypeEnum.Message) return false;
			if(StringUtil.IsEmpty(msg.Message) || StringUtil.IsEmpty(msg.User)) return false;

			lock(this) {
				Entry e = Get(msg.User, false);
				if(e == null || e.List == null || e.List.Count == 0) return false;

				ChatMessage last = null;
				foreach(ChatMessage m in e.List)
					if(m != msg) last = m;

				if(last != null && last.Message == msg.Message && last != msg)
					return true;
			}

			return false;
		}

		public List<ChatMessage> GetMessagesForUser(string username) {
			lock(this) {
				Entry e = Get(username, false);
				if(e == null) return new List<ChatMessage>();
				return new List<ChatMessage>(e.List);
			}
		}

		/// <summary>
		/// The Map indexer yields null for an unknown name, which is treated as no entry, and
		/// create decides whether one is added. Any hit, even a read, renews LastAccessed and so
		/// delays cleanup.
		/// </summary>
		private Entry Get(string username, bool create) {
			Entry e = usernameToMessages[username];
			if(e == null) {
				if(create)
					usernameToMessages[username] = e = new Entry();
			}

			if(e != null)
				e.LastAccessed = DateTime.Now;

			return e;
		}

		private void Cleanup() {
			while(true) {
				Thread.Sleep(TimeSpan.FromMinutes(1));

				// Errors are logged and the loop carries on, so the thread keeps running.
				try {
					lock(this) {
						// Keys are copied first so entries can be removed while iterating. Only
						// per-user histories expire; the shared list is limited by count alone.
						foreach(string username in new List<string>(usernameToMessages.Keys)) {
							Entry e = usernameToMessages[username];
							if(e == null) continue;

							if((DateTime.Now - e.LastAccessed).TotalMinutes > 60)
								usernameToMessages.Remove(username);
						}
					}
				} catch(Exception ex) {
					AppLog.Log(ex);
				}
			}
		}
	}
}
