/*
 * Remembers, per news server, which file and file-group IDs recently failed to turn up, so callers
 * can ask whether they are still inside the quiet period: 60 seconds for files and 120 for file
 * groups. Both maps are guarded by the instance lock. An entry is removed once an article is
 * found, and each map is wiped whole when it reaches 10,000 entries.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Cryptography;

using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
	class NewsServerNotFound
	{
		public static readonly NewsServerNotFound Instance = new NewsServerNotFound();
		
		/// <summary>
		/// Pairs a server ID with a file or file-group ID. The hash is the XOR of both, cut to int,
		/// so server 3 with entry 5 hashes to 6.
		/// </summary>
		private class Key
		{
			private long ServerID;
			private long EntryID;
			public Key(long serverID, long entryID)
			{
				this.ServerID = serverID;
				this.EntryID = entryID;
			}
			public override int GetHashCode()
			{
				return (int)(ServerID ^ EntryID);
			}
			public override bool Equals(object obj)
			{
				Key key = (Key)obj;
				return (ServerID == key.ServerID && EntryID == key.EntryID);
			}
		}
		
		private const int TimespanFileNotFound = 60;
		private const int TimespanFilegroupNotFound = 120;
		
		/// <summary>
		/// Each map stores the time of the first recorded miss for each key.
		/// </summary>
		private Dictionary<Key, DateTime> fileNotFound = new Dictionary<Key, DateTime>();
		private Dictionary<Key, DateTime> filegroupNotFound = new Dictionary<Key, DateTime>();
		
		private NewsServerNotFound()
		{
		}

		public void AddEntry(NewsServer server, long fileID, long filegroupID, bool articleFound)
		{
			lock (this) {
				// A null server or a server ID of zero or less records nothing; an ID of zero or
				// less skips only its own map.
				if (server == null || server.ID <= 0) return;
				
				if (fileID > 0) {
					Key key = new Key(server.ID, fileID);
					if (articleFound) {
						if (fileNotFound.ContainsKey(key)) {
							fileNotFound.Remove(key);
						}
					} else {
						// An existing entry keeps its original time, so repeated misses do not
						// extend the window.
						if (!fileNotFound.ContainsKey(key)) {
							// At the limit the whole map is cleared, not just the oldest entry.
							if (fileNotFound.Count >= 10000) fileNotFound.Clear();
							fileNotFound[key] = DateTime.Now;
						}
					}
				}

				if (filegroupID > 0) {
					Key key = new Key(server.ID, filegroupID);
					if (articleFound) {
						if (filegroupNotFound.ContainsKey(key)) {
							filegroupNotFound.Remove(key);
						}
					} else {
						if (!filegroupNotFound.ContainsKey(key)) {
							if (filegroupNotFound.Count >= 10000) filegroupNotFound.Clear();
							filegroupNotFound[key] = DateTime.Now;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// A hit within the window in either map returns true. For example, a file missed 90
		/// seconds ago is outside its 60 seconds, but a file-group miss from that same moment is
		/// still inside its 120.
		/// </summary>
		public bool ExistsNotFoundEntry(NewsServer server, long fileID, long filegroupID)
		{
			lock (this) {
				if (server == null || server.ID <= 0) return false;
				
				if (fileID > 0) {
					Key key = new Key(server.ID, fileID);
					if (fileNotFound.ContainsKey(key)) {
						TimeSpan span = DateTime.Now - fileNotFound[key];
						// Math.Abs also counts stored times that lie in the future, such as after
						// a clock change, within the same range.
						if (Math.Abs(span.TotalSeconds) <= TimespanFileNotFound) {
							return true;
						}
					}
				}
				
				if (filegroupID > 0) {
					Key key = new Key(server.ID, filegroupID);
					if (filegroupNotFound.ContainsKey(key)) {
						TimeSpan span = DateTime.Now - filegroupNotFound[key];
						if (Math.Abs(span.TotalSeconds) <= TimespanFilegroupNotFound) {
							return true;
						}
					}
				}

				return false;
			}
		}
	}
}
