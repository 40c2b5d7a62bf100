/*
 * Collects file IDs reported as not found and sends them in batches to the edit server. Add queues
 * each positive ID once per process lifetime and starts a worker thread if none runs; the worker
 * wakes every 30 seconds, swaps out the pending list under the lock, sends it outside the lock,
 * and exits once a wake finds nothing pending.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class FileNotFound
	{
		public static readonly FileNotFound Instance = new FileNotFound();
		
		private volatile bool threadRunning = false;
		private List<long> fileIDs = new List<long>();
		private Set<long> seenFileIDs = new Set<long>();

		private FileNotFound()
		{
		}

		public void Add(long fileID) {
			if (AppConfig.Instance.GetFlatrateActivated())
				// Not needed in flatrate users
				return;
			
			lock (this) {
				if (fileID <= 0)
					return;
				if (!seenFileIDs.Add(fileID))
					return;
				fileIDs.Add(fileID);
				// threadRunning only changes under this lock, here and when Run exits, so an Add
				// racing the exit either lands before the final empty check or starts a new
				// thread.
				if (!threadRunning) {
					threadRunning = true;
					ThreadUtil.StartThread("FileNotFound", Run);
				}
			}
		}
		
		private void Run() {
			while (true) {
				Thread.Sleep(new TimeSpan(0, 0, 30));
				
				List<long> files;
				lock (this) {
					if (fileIDs.Count == 0) {
						threadRunning = false;
						break;
					}
					
					files = fileIDs;
					fileIDs = new List<long>();
				}
				
				try {
					using (RpcClient client = new RpcClient(RpcClient.ServerType.Edit)) {
						client.NotifyFileNotFound(files);
					}
				} catch (Exception x) {
					AppLog.Log("FileNotFound", x);
				}
			}
		}
	}
}
