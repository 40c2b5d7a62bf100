/*
 * Prefetches article parts on background worker threads so readers can take them later without
 * waiting on the network. A caller opens a Request with Begin, queues parts with Preload, takes
 * each part's lines with GetArticle and closes with End. Each worker loops on GetNextTask, which
 * picks a New task from the highest-priority eligible request, downloads it through NntpClient,
 * then publishes the result and pulses. The request list, task statuses and per-request counters
 * are guarded by the static lockObject, and Monitor.Wait and PulseAll on it link producers,
 * workers and readers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NntpApp.task;
using NntpApp.util;

namespace NntpApp.nntp {
	public class ArticlePreloader {
		
		public delegate void ProgressHandlerDlg( int percent );
		/// <summary>
		/// Task lifecycle: New when queued by Preload, Requested when a worker takes it, then
		/// Finished or Error when the download ends.
		/// </summary>
		public enum RequestStatus { New, Requested, Error, Finished }
		
		/// <summary>
		/// Snapshot built by GetStatistics by summing the per-request counters over all scheduled
		/// requests.
		/// </summary>
		public class Statistics {
			
			public int ActiveConnections;
			public int NumMissingParts;
			public int NumRequests;
			public int NumRequestTasks;
		}
		
		private class PreloadThread {
			
			private static int sID;
			
			private int ID = sID++;
			
			/// <summary>
			/// Request of the task being downloaded, read by Progress; it is reset to null between
			/// tasks.
			/// </summary>
			private Request request;
			
			/// <summary>
			/// lastSize is the byte count of the current part already credited to the request, so
			/// Progress adds only the difference.
			/// </summary>
			private int lastSize;
			private int currentSize;
			
			private Thread thread;
			private bool stopped;
			
			/// <summary>
			/// The thread starts at once, and StopThread is passed to ThreadUtil as its stop
			/// callback.
			/// </summary>
			public PreloadThread() => thread = ThreadUtil.StartThread( "PreloadThread " + ID, Run, StopThread );
			
			private void Run() {
				while( !stopped ) {
					AppLog.Trace( "articlepreloader", Thread.CurrentThread.Name + ": waiting for next task " );
					RequestTask task = Instance.GetNextTask( this );
					AppLog.Trace( "articlepreloader", Thread.CurrentThread.Name + ": got next task " );
					// A null task means GetNextTask removed this thread from the pool, so the
					// thread ends.
					if ( task == null ) return;
					Run( task );
				}
			}
			
			private void Run( RequestTask task ) {
				request = task.Request;
				currentSize = task.PartSize;
				lastSize = 0;
				
				RequestStatus status;
				string[] result = null;
				Exception error = null;
				
				NntpClient client;
				try {
					// Each task gets its own client created with its request's priority.
					client = new NntpClient( task.Request.Priority );
					AppLog.Trace( "articlepreloader", thread.Name + ": load article " + task.MessageID );
					result = client.GetArticleLines( task.Newsgroup, task.MessageID, task.IsUpload, task.PartSize, Progress, task.FirstPart, task.FileID, task.FilegroupID, task.UseFlatrate, task.UseStreaming, task.ArticleDate );
					status = RequestStatus.Finished;
					AppLog.Trace( "articlepreloader", thread.Name + ": article " + task.MessageID + " Status:" + status );
				} catch( Exception e ) {
					AppLog.Log( thread.Name + " ArticlePreloader", e );
					// A missing first part marks the whole file as not found.
					if ( task.FirstPart && AppException.IsCode( e, ErrorCode.ErrArticleNotFound ) ) FileNotFound.Instance.Add( task.FileID );
					status = RequestStatus.Error;
					error = e;
				}
			
				try {
					// A final report at the full part size credits any bytes not yet reported, so
					// the request's DoneBytes grows by the part's size even when the download
					// failed.
					Progress( null, task.PartSize );
				} catch( Exception e ) {
					AppLog.Log( "ArticlePreloader", e );
				}
				
				AppLog.Trace( "articlepreloader", thread.Name + ": about to pulse... " );
				// Status and results are set and waiters woken under the lock, so GetArticle never
				// sees Finished or Error without the matching ResultArticle or ResultError.
				lock( lockObject ) {
					task.Status = status;
					task.ResultArticle = result;
					task.ResultError = error;
					Instance.UpdateStatistics(task.Request);
					Monitor.PulseAll(lockObject);
					AppLog.Trace( "articlepreloader", thread.Name + ": pulsed... " );
				}
				
				request = null;
			}
			
			private void StopThread( Thread thread ) {
				stopped = true;
				thread.Interrupt();
				thread.Interrupt();
				thread.Interrupt();
				thread.Interrupt();
			}
			
			/// <summary>
			/// Turns a cumulative byte count for the current part into a delta for the request.
			/// Example: a 1000-byte part reported at 400 and then 1000 adds 400 and then 600, and a
			/// report above PartSize is clamped to it. With TotalBytes 2000 and DoneBytes 500 the
			/// percent is 25; the handler fires only when the integer percent changes.
			/// </summary>
			private void Progress( List<string> lines, int size ) {
				int percentChange = -1;

				if ( size > currentSize ) size = currentSize;
				int bytesProcessed = size - lastSize;
				lastSize = size;
				
				if ( request != null ) {
					request.DoneBytes += bytesProcessed;
					// Using 100L makes the multiplication 64-bit before the division.
					int percent = (int)(request.DoneBytes * 100L / request.TotalBytes);
					
					if ( percent != request.Percent ) {
						request.Percent = percent;
						percentChange = percent;
					}
				}
				
				if ( request != null && percentChange != -1 ) {
					AppLog.Trace( "articlepreloader", "request " + request.ID + ": Progress " + percentChange );
					if ( request.ProgressHandler != null ) request.ProgressHandler(percentChange);
				}
			}
		}
		
		public class Request {
			
			public NntpClient.Priority Priority;
			/// <summary>
			/// Limit on tasks taken by workers but not yet consumed through GetArticle; Begin
			/// clamps it to at most 25.
			/// </summary>
			public int MaxCountPreload;
			public bool CheckPause;
			public bool RotateDownloads;
			public ProgressHandlerDlg ProgressHandler;
			
			public int Percent;
			public long TotalBytes;
			public long DoneBytes;
			
			private static int sID;
			
			public int ID = sID++;
			
			public List<RequestTask> Tasks = new List<RequestTask>();
			/// <summary>
			/// Used by GetArticle to find a part's task and by Preload to skip parts already
			/// queued.
			/// </summary>
			public Map<string, RequestTask> MessageIDToTask = new Map<string, RequestTask>();
			/// <summary>
			/// Raised when a worker takes a task, lowered when GetArticle consumes it or rethrows
			/// its error.
			/// </summary>
			public int CurCountPreload;
			
			public int ActiveConnections;
			public int NumMissingParts;
		}
		
		public class RequestTask {
			
			public RequestStatus Status;
			
			public Request Request;
			public string Newsgroup;
			public string MessageID;
			public bool FirstPart;
			
			public string[] ResultArticle;
			public Exception ResultError;
			/// <summary>
			/// Set once GetArticle has consumed the task; fetching a Finished task again after that
			/// throws.
			/// </summary>
			public bool Done;
		
			public int PartSize;
			public long FileID;
			public long FilegroupID;
			public bool IsUpload;
			public bool UseStreaming;
			public bool UseFlatrate = true;
			public DateTime ArticleDate = DateTime.MinValue;
		}

		public static readonly ArticlePreloader Instance = new ArticlePreloader();
		
		private static object lockObject = new object();
		/// <summary>
		/// Round-robin position across calls to GetNextTask, shared by all rotating requests.
		/// </summary>
		private int requestIndex;
		
		private List<PreloadThread> threads = new List<PreloadThread>();
		private List<Request> requests = new List<Request>();
			
		/// <summary>
		/// Subscribes so that a pause toggle wakes waiting workers.
		/// </summary>
		private ArticlePreloader() => AppEvents.PauseChanged += AppEvents_PauseChanged;
		
		/// <summary>
		/// Tops the worker pool up to GetMaxConnections. The new request is scheduled only on its
		/// first Preload call.
		/// </summary>
		public Request Begin( NntpClient.Priority priority, int countPreloadArticles, bool checkPause, bool rotateDownloads ) {
			CheckStartThreads();
			
			var request = new Request();
			request.Priority = priority;
			request.MaxCountPreload = System.Math.Min( countPreloadArticles, 25 );
			request.CheckPause = checkPause;
			request.RotateDownloads = rotateDownloads;
			return request;
		}
		
		/// <summary>
		/// Sums the counters across every scheduled request.
		/// </summary>
		public Statistics GetStatistics() {
			var stats = new Statistics();
			stats.NumRequests = requests.Count;
			foreach( Request r in requests ) {
				stats.ActiveConnections += r.ActiveConnections;
				stats.NumMissingParts += r.NumMissingParts;
				stats.NumRequestTasks += r.Tasks.Count;
			}
			return stats;
		}

		public int GetActiveConnections( Request request ) {
			if ( request == null ) return 0;
			return request.ActiveConnections;
		}

		public int GetNumMissingParts( Request request ) {
			if ( request == null ) return 0;
			return request.NumMissingParts;
		}

		/// <summary>
		/// NumMissingParts counts tasks still New or Requested, and ActiveConnections only the
		/// Requested ones. Example: 3 New, 2 Requested and 5 Finished give 5 missing and 2 active.
		/// Callers that already hold lockObject can enter again because Monitor locks are
		/// re-entrant.
		/// </summary>
		private void UpdateStatistics( Request request ) {
			lock ( lockObject ) {
				int numRequested = 0;
				int numNew = 0;
				foreach( RequestTask task in request.Tasks ) {
					if ( task.Status == RequestStatus.Requested ) numRequested++;
					else if ( task.Status == RequestStatus.New ) numNew++;
				}
			
				request.NumMissingParts = numNew + numRequested;
				request.ActiveConnections = numRequested;
			}
		}

		/// <summary>
		/// Parts are numbered from 1, and start lets the caller skip leading parts; a task counts
		/// as the first part only when i is 1. Parts whose MessageID is already queued are skipped,
		/// so calling Preload again for the same article adds nothing.
		/// </summary>
		public void Preload( Request request, Article article, string newsgroup, int start, bool useFlatrate, bool useStreaming ) {
			newsgroup = article.GetNewsgroup(newsgroup);
			AppLog.Trace( "articlepreloader", "Preload(request ID " + request.ID + ",article: " + article.MessageID + "parts: " + article.CountParts() + ")" );
			
			for( int i = start; i <= article.CountParts(); i++ ) {
				var p = article.GetPart(i);
				if ( p == null ) continue;
				if ( request.MessageIDToTask.ContainsKey(p.MessageID) ) continue;

				var task = new RequestTask();
				task.Request = request;
				task.MessageID = p.MessageID;
				task.Newsgroup = newsgroup;
				task.FirstPart = i == 1;
				task.PartSize = p.Size;
				task.UseFlatrate = useFlatrate;
				task.IsUpload = article.IsUploadFile;
				task.ArticleDate = article.Date;
				// Server articles also carry file and thread IDs, which are passed on to the
				// download.
				if ( article is NntpApp.nntp.server.ServerArticle ) {
					var serverArticle = (NntpApp.nntp.server.ServerArticle)article;
					task.FileID = serverArticle.FileID;
					task.FilegroupID = serverArticle.ThreadID;
				}
				
				lock( lockObject ) {
					request.TotalBytes += p.Size;
					request.Tasks.Add( task );
					request.MessageIDToTask[p.MessageID] = task;
				}
				
				// Once a part is added, TotalBytes is at least 1, so the percent division in
				// Progress doesn't divide by zero for zero-size parts.
				if ( request.TotalBytes < 1 ) request.TotalBytes = 1;
			}
			
			AppLog.Trace( "articlepreloader", "Preload: request prepared. About to add request..." );
			
			lock( lockObject ) {
				UpdateStatistics(request);
				AppLog.Trace( "articlepreloader", "request ID " + request.ID + ": added tasks. Now " + request.NumMissingParts + " missing parts" );
				// Adding the request happens only once, and PulseAll wakes idle workers to take
				// the new tasks.
				if ( !requests.Contains( request ) ) requests.Add( request );
				Monitor.PulseAll( lockObject );
			}
			
			AppLog.Trace( "articlepreloader", "Preload: pulsed..." );
		}
		
		public void End( Request request ) => RemoveRequest(request);

		public string[] GetArticle( Request request, string messageID ) => GetArticle( request, messageID, false );
		/// <summary>
		/// Blocks until the part's task is Finished or Error. On error the task is marked Done, its
		/// preload slot is freed and waiters are pulsed before the error is rethrown to the reader.
		/// On success the same happens unless keepArticle is set, in which case the lines and the
		/// slot stay held so a later call can fetch them again.
		/// </summary>
		public string[] GetArticle( Request request, string messageID, bool keepArticle ) {
			lock( lockObject ) {
				RequestTask task = request.MessageIDToTask[messageID];
				if ( task == null ) throw new Exception( "Internal error: Request for non preloaded article." );
				while( true ) {
					if ( task.Status == RequestStatus.Error ) {
						task.Done = true;
						task.Request.CurCountPreload--;						
						Monitor.PulseAll( lockObject );
						throw task.ResultError;
					} else if ( task.Status == RequestStatus.Finished ) {
						if ( task.Done ) throw new Exception( "Internal error: Requested preloaded article a second time." );						
						var lines = task.ResultArticle;
						if ( !keepArticle ) {
							task.ResultArticle = null;
							task.Done = true;
							task.Request.CurCountPreload--;						
							Monitor.PulseAll( lockObject );
						}
						return lines;
					}
					// Wait releases lockObject until a worker or another reader pulses, then the
					// status is checked again.
					Monitor.Wait(lockObject);
				}
			}
		}

		/// <summary>
		/// Only grows the pool; surplus threads leave by themselves in GetNextTask.
		/// </summary>
		private void CheckStartThreads() {
			lock( lockObject ) {
				while( threads.Count < GetMaxConnections() ) {
					var thread = new PreloadThread();
					threads.Add( thread );
				}
			}
		}
		
		/// <summary>
		/// Flatrate mode fixes the pool at 3 threads; otherwise pipelining adds two threads beyond
		/// MaxConnections, e.g. 4 becomes 6.
		/// </summary>
		public int GetMaxConnections() {
			if ( AppConfig.Instance.GetFlatrateActivated() ) return 3;
			return Settings.EnablePipelining ? ( Settings.MaxConnections + 2 ) : Settings.MaxConnections;
		}

		private RequestTask GetNextTask( PreloadThread thread ) {
			lock( lockObject ) {
				while( true ) {
					// Surplus threads leave one at a time, each as it asks for work.
					if ( threads.Count > GetMaxConnections() ) {
						// In case 'maxconnections' setting has been decreased
						threads.Remove( thread );
						AppLog.Trace( "articlepreloader", "close thread..." );
						return null;
					}
				
					bool isPaused = AppEvents.IsPaused;
					
					List<Request> usedRequests = new List<Request>();
					
					// A request qualifies if it has tasks and a free preload slot, and is not
					// blocked by pause; pause only applies to requests with CheckPause set.
					foreach( Request r in requests ) {
						AppLog.Trace( "articlepreloader", Thread.CurrentThread.Name + ": request ID " + r.ID + ": Tasks:" + r.Tasks.Count + " MaxCountPreload: " + r.MaxCountPreload + " CurCountPreload: " + r.CurCountPreload );
						if ( r.Tasks.Count > 0 ) {
							if ( r.CurCountPreload < r.MaxCountPreload ) {
								if ( !r.CheckPause || !isPaused ) {
									usedRequests.Add(r);								
								}							
							}						
						}					
					}
					
					// Priorities are compared by their enum values, and only requests tied at the
					// highest value remain candidates.
					NntpClient.Priority highestPriority = NntpClient.Priority.Low;
					foreach( Request r in usedRequests ) {
						if ( r.Priority > highestPriority ) highestPriority = r.Priority;
					}
					
					List<Request> highestPriorityRequests = new List<Request>();
					foreach( Request r in usedRequests ) {
						if ( r.Priority == highestPriority ) highestPriorityRequests.Add( r );
					}
					
					// With nothing eligible, the worker notifies the download scheduler and waits
					// up to one second, or until pulsed, before checking again.
					if ( highestPriorityRequests.Count == 0 ) {
						AppLog.Trace( "articlepreloader", Thread.CurrentThread.Name + ": no more current requests. Wait..." );
						TaskDownloadScheduler.Instance.Notify();
						Monitor.Wait(lockObject, 1000);
						continue;
					}
					
					bool rotateDownloads = false;
					// If any candidate asks for rotation, all candidates are served round robin;
					// otherwise the first in list order is always chosen.
					foreach( Request r in highestPriorityRequests ) if ( r.RotateDownloads ) rotateDownloads = true;
					
					Request request;
					if ( rotateDownloads ) {
						// Round robin
						if ( requestIndex >= highestPriorityRequests.Count ) requestIndex = 0;
						request = highestPriorityRequests[requestIndex];
						requestIndex++;
					} else {
						request = highestPriorityRequests[0];
					}
					
					AppLog.Trace( "articlepreloader", "current request: ID" + request.ID );
					// The first New task in list order is taken, so parts start downloading in the
					// order they were queued.
					foreach( RequestTask task in request.Tasks ) if ( task.Status == RequestStatus.New ) {
						request.CurCountPreload++;
						task.Status = RequestStatus.Requested;
						Instance.UpdateStatistics(request);
						return task;
					}
					
					AppLog.Trace( "articlepreloader", Thread.CurrentThread.Name + ": no task left to request" );
					// A candidate with no New task left is unscheduled; its tasks stay reachable
					// through GetArticle because the Request object still holds them.
					RemoveRequest( request );
					AppLog.Trace( "articlepreloader", Thread.CurrentThread.Name + ": continue" );
				}
			}
		}
		
		private void RemoveRequest( Request request ) {
			lock( lockObject ) {
				requests.Remove(request);
			}
		}

		/// <summary>
		/// Wakes all waiters so workers re-evaluate CheckPause at once instead of after their
		/// one-second timeout.
		/// </summary>
		private void AppEvents_PauseChanged( bool paused ) {
			AppLog.Trace( "articlepreloader", "about to pulse...." );
			lock( lockObject ) {
				Monitor.PulseAll(lockObject);
			}
			AppLog.Trace( "articlepreloader", "pulsed...." );
		}
	}
}
