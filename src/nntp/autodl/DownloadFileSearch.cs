/*
 * Searches a remote search service for the files a download still lacks and feeds every returned
 * article into the task's SearchResultDatabase. Run builds the list of unfinished files, then
 * tries five strategies in a fixed order: articles handed in by the caller, known thread IDs,
 * keywords, the base name, and quoted file names. Every remote call first passes through
 * DelayRPCRequest, and static fields space requests out across all instances. When any call
 * succeeds, Run records the time of the next allowed search on the task, with the gap growing as
 * the search count rises.
 */
using System;
using System.Collections.Generic;
using System.Text;

using NntpApp.par;
using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp.autodl
{
    /// <summary>
    /// Worker class to search for missing files of a download on the server.
    /// </summary>
	public class DownloadFileSearch
	{
        /// <summary>
        /// Set to true once any remote call completes, or on one of the error codes HandleError
        /// treats as final; Run then advances the task's search schedule.
        /// </summary>
        public bool SearchSuccess;
        /// <summary>
        /// Becomes true when db.ProcessArticle reports that at least one result article was new to
        /// the database.
        /// </summary>
        public bool FoundNewArticles;

		private Random rnd = new Random();

		private DownloadTask task;
        private List<Article> articles;
        private List<Article> otherArticles;
        private List<FileDescription> allFiles;
        private List<FileDescription> missingFiles;

        private SearchResultDatabase db;

        private ArticleStatusStore statusStore;

        /// <summary>
        /// otherArticles may be null, in which case SearchOtherArticles does nothing.
        /// </summary>
        public DownloadFileSearch( DownloadTask task, List<Article> articles, List<Article> otherArticles, ArticleStatusStore store )
        {
            statusStore = store;
            this.task = task;
            this.articles = articles;
            this.otherArticles = otherArticles;
        }

        public void Run()
        {
            try
            {
                allFiles = task.ParRepairStatus.FileDescriptions;
                // Files whose status is Complete or Renamed are dropped, so the direct file name
                // search only asks for what is still needed.
                missingFiles = RemoveAlreadyExistingFiles( allFiles );

                // The database is created once per task and kept on it, so located files and known
                // thread IDs carry over between runs.
                if ( task.SearchDatabase == null )
                    task.SearchDatabase = new SearchResultDatabase( task, articles ); 
                db = task.SearchDatabase;

                task.Log( "status_Search" );

                // This step comes first because it needs no remote request. Its results may add
                // thread IDs for SearchKnownThreads to use.
                SearchOtherArticles();

                SearchKnownThreads();

                SearchKeywords();

                SearchBasename();

                SearchDirectFilenames();
            }
            finally
            {
                // The finally block still runs when a step throws. The schedule moves only if some
                // request succeeded, so a run where every request failed can be retried without
                // waiting.
                LastSearchTime = DateTime.Now;
                if ( SearchSuccess )
                {
                    task.NumSearches++;
                    task.SearchLastTime = DateTime.Now;
                    task.SearchNextTime = DateTime.Now + GetNextWaitTime();
                }
            }
        }

        /// <summary>
        /// Used for singleton action to delay the next search by a few minutes.
        /// Returns TimeSpan.MinValue, if search can be started immediately.
        /// </summary>
        public TimeSpan GetWaitTime()
        {
            DateTime now = DateTime.Now;

            if ( LastSearchTime != DateTime.MinValue )
            {
                // Example: the last search finished 10 s ago, so wait = 15 − 10 = 5 s, which is
                // returned. A value above 15 s means LastSearchTime lies in the future; it fails
                // the range check and is ignored.
                TimeSpan wait = LastSearchTime + new TimeSpan( 0, 0, WaitSecondsBetweenSearches ) - now;
                double id = wait.TotalSeconds;
                if ( id > 0 && id < WaitSecondsBetweenSearches ) 
                    return wait;
            }

            // This is the per-task schedule set at the end of Run. It applies only while the
            // current time lies between the last search and the next one.
            if ( task.NumSearches > 0 )
                if ( now > task.SearchLastTime && now < task.SearchNextTime )
                    return task.SearchNextTime - now;

            return TimeSpan.MinValue;
        }

        /// <summary>
        /// NumSearches has already been incremented when this runs, so the first successful search
        /// gives 1 → 1 minute. The 12th gives 1 hour, and anything beyond 50 gives 360 hours.
        /// </summary>
        private TimeSpan GetNextWaitTime()
        {
            int search = task.NumSearches;
            if ( search <= 5 )
                return new TimeSpan( 0, 1, 0 );
            if ( search <= 10 )
                return new TimeSpan( 0, 15, 0 );
            if ( search <= 20 )
                return new TimeSpan( 1, 0, 0 );
            if ( search <= 30 )
                return new TimeSpan( 4, 0, 0 );
            if ( search <= 40 )
                return new TimeSpan( 12, 0, 0 );
            if ( search <= 50 )
                return new TimeSpan( 24, 0, 0 );

            return new TimeSpan( 360, 0, 0 );
        }



        private void SearchKeywords()
        {
            // AvailablePercent is compared against 105 here, while SearchDirectFilenames stops
            // above 100.
            if ( task.AvailablePercent >= 105 )
                return;

            // When more than three files are missing, the missing list is used half the time and
            // the full list the rest of the time. This varies which keywords are extracted from
            // one run to the next.
            List<FileDescription> list = missingFiles.Count > 3 && rnd.Next(2) == 0 ? missingFiles : allFiles;

            string[] filenames = new string[ list.Count ];
            for ( int i=0; i<list.Count; i++ )
            {
                FileDescription fileDesc = list[i];
                filenames[i] = fileDesc.FileName;
            }

            if ( filenames.Length == 0 )
                return;

            List<string> found = FindMoreFilesUtil.FindKeywords( filenames, 4 );
            if ( found.Count == 0 )
                return;
            string query = ListUtil.Join( found, " " );
            // A query made only of the word "mp3" or "rar" is not sent.
            if ( query == "mp3" || query == "rar" )
                return;

            Search( query );
        }

        private void SearchBasename()
        {
            if ( task.AvailablePercent >= 105 )
                return;

            string basename = task.BaseName;
            // A base name shorter than three characters is skipped. Otherwise it is sent as a
            // quoted phrase.
            if ( StringUtil.IsEmpty( basename ) || basename.Length < 3 )
                return;

            Search( "\"" + basename + "\"" );
        }


        private void SearchDirectFilenames()
        {
            if ( task.AvailablePercent > 100 )
                return;

            // Up to five rounds. Each round only asks for files the database has not located yet.
            for ( int j=0; j<5; j++ )
            {
                int availablePercent = task.AvailablePercent;

                List<FileDescription> missingList = new List<FileDescription>();
                foreach ( FileDescription fileDesc in missingFiles )
                    if ( ! db.IsFileLocated( fileDesc ) )
                        missingList.Add( fileDesc );

                if ( missingList.Count == 0 )
                    return;

                // Sending at most three names per query keeps it short. Random selection spreads
                // the names over successive rounds and runs.
                missingList = SelectRandomFiles( missingList, 3 );
                if ( missingList.Count == 0 )
                    return;

                //
                // Join the file names to one query string
                //
                StringBuilder query = new StringBuilder();
                foreach ( FileDescription missing in missingList )
                {
                    if ( query.Length > 0 )
                        query.Append( " OR " );

                    // Example query for two files: "a.part1.rar" OR "a.part2.rar". The names are
                    // lowercased and each is quoted.
                    string n = missing.FileNameOriginal.ToLower();
                    query.Append( "\""+ n +"\"" );
                }

                Search( query.ToString() );

                // Repeats while the available percentage keeps increasing
                if ( task.AvailablePercent > availablePercent )
                    continue;

                return;
            }
        }


        private void SearchOtherArticles()
        {
            try
            {
                if ( otherArticles != null )
                {
                    ProcessSearchResults( otherArticles );
                }
            }
            catch ( Exception e )
            {
                HandleError( e );
            }
        }


        private void SearchKnownThreads()
        {
            List<long> threadIds = new List<long>( db.GetKnownThreadIDs() );
            if ( threadIds.Count == 0 )
                return;

            task.Log( "log_search_thread" );

            try
            {
                List<Article> results = new List<Article>();

                using ( RpcClient client = new RpcClient( RpcClient.ServerType.SearchAnonymous ) )
                {
                    Set<long> threads = new Set<long>();

                    // Picks up to min(5, count) distinct random thread IDs. A repeated pick is
                    // rejected by the set and retried without a request or a delay.
                    while ( threads.Count < Math.Min( 5, threadIds.Count ) )
                    {
                        if ( threadIds.Count == 0 )
                            break;

                        long threadid = ListUtil.SelectRandom( threadIds );
                        if ( ! threads.Add( threadid ) )
                            continue;

                        DelayRPCRequest();

                        Filegroup fg;
                        List<Article> threadfiles = client.GetThreadFiles( threadid, out fg, statusStore );

                        results.AddRange( threadfiles );
                    }

                    // Set only after every thread fetch returns without throwing. The gathered
                    // results are processed afterwards, outside the client's using block.
                    SearchSuccess = true;
                }

                ProcessSearchResults( results );
            }
            catch ( Exception e )
            {
                HandleError( e );
            }
        }

        private List<FileDescription> SelectRandomFiles( List<FileDescription> list, int num )
        {
            var selected = new Set<FileDescription>();

            num = Math.Min( list.Count, num );
            while ( selected.Count < num )
            {
                FileDescription fileDescr = ListUtil.SelectRandom( list ) ;
                if ( fileDescr != null && ! selected.Contains( fileDescr ) )
                    selected.Add( fileDescr );
            }

   			// A null entry is never selected, and num is capped at the list size.
   			return new List<FileDescription>( selected.GetEntries() );
        }

        private void Search( string query )
        {
            try
            {
                task.Log( "log_search_query", query );

                DelayRPCRequest();

                List<Article> results;
                using ( RpcClient client = new RpcClient( RpcClient.ServerType.SearchAnonymous ) )
                {
                    results = client.SearchFiles( query, 
                        ServerCategory.ALL.Code, true, true );
                }

                SearchSuccess = true;

                task.Log( "log_search_results", results.Count );

                ProcessSearchResults( results );
            }
            catch ( Exception e ) 
            {
                HandleError( e );
            }
        }


        private void ProcessSearchResults( List<Article> articles )
        {
            // An empty or null result list neither touches the database nor triggers a progress
            // update.
            if ( ListUtil.IsEmpty( articles ) )
                return;

            foreach ( Article article in articles )
                if ( db.ProcessArticle( article ) )
                    FoundNewArticles = true;

            task.UpdateProgress();
        }

        private void HandleError( Exception e )
        {
            // Only the listed codes are logged and end further scheduling for this run. Every
            // other RpcException code is ignored without a log entry, while non-RPC errors are
            // logged and reported to the user.
            if ( e is RpcException )
            {
                int code = ( (RpcException) e ).ErrorCode;
                switch ( code )
                {
                    case 2:
                    case 4:
                    case 5:
                    case 6:
                    case 12:
                        task.LogError( e );
                        // no more searches
                        SearchSuccess = true;
                        break;
                }
            }
            else
            {
                AppLog.Log( e );
                AppEvents.ErrorWithNotification( e, false );
            }
        }


        private List<FileDescription> RemoveAlreadyExistingFiles( List<FileDescription> fileDescriptions )
        {
            List<FileDescription> result = new List<FileDescription>();

            foreach ( FileDescription desc in fileDescriptions )
                if ( desc.Status != FileStatus.Complete
                    && desc.Status != FileStatus.Renamed )
                    result.Add( desc );

            return result;
        }

        // Static state shared by all download tasks to space out searches
        // and RPC requests, to prevent the creation of many simultaneous requests.
        private static DateTime LastSearchTime = DateTime.MinValue;
        /// <summary>
        /// Guards LastRPCRequest, because instances on different threads share it.
        /// </summary>
        private static object LastRPCSync = new object();
        private static DateTime LastRPCRequest = DateTime.MinValue;

        private static int WaitSecondsBetweenSearches = 15;
        private static int WaitSecondsRPCRequest = 2;

        private void DelayRPCRequest()
        {
            long wait = 0;

            lock ( LastRPCSync )
            {
                if ( LastRPCRequest != DateTime.MinValue )
                {
                    // Example: the previous request was 500 ms ago, so wait = 2000 − 500 = 1500
                    // ms. The Min caps the wait at 2000 ms if the stored time lies in the future.
                    wait = (long) ( WaitSecondsRPCRequest*1000 - (DateTime.Now - LastRPCRequest).TotalMilliseconds );
                    wait = Math.Min( WaitSecondsRPCRequest*1000, wait );
                }

                // The timestamp is taken inside the lock, before sleeping. The next caller
                // measures its wait from this moment.
                LastRPCRequest = DateTime.Now;
            }

            if ( wait > 0 )
                System.Threading.Thread.Sleep( (int) wait );
        }

 	}
}
