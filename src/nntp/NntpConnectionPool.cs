/*
 * Pools NNTP connections per news server. Callers take a connection with GetConnection, which
 * either hands out an idle one or blocks until the background maintenance thread assigns one, and
 * they give it back with ReleaseConnection. The maintenance thread wakes every second, or sooner
 * on Notify. For each server it hands idle connections to waiters, starts one new connection on
 * its own thread when every connection is busy and there is demand, and closes connections idle
 * too long. Each ServerEntry is the lock and monitor for its server's state, while the pool
 * instance itself guards the server map and the wait-position counters. Failed connection attempts
 * back off with growing delays.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using NntpApp.util;

namespace NntpApp.nntp {

    public class NntpConnectionPool {

        /// <summary>
        /// A connection is shared by at most this many pipelined users; GetFreeConnection adds a
        /// second user only to a connection that already has exactly one.
        /// </summary>
        private const int MaxPipeliningRequests = 2;

        /// <summary>
        /// Runs once, through Instance. It subscribes to AccountChanged so a changed account resets
        /// that server's connections, and it starts the maintenance thread with StopThread as its
        /// stop callback.
        /// </summary>
        private NntpConnectionPool() {
            AppEvents.InitSingleton(this);
            AppEvents.AccountChanged += UpdatedServerConfig;
            ThreadUtil.StartThread("NntpConnectionPool", MaintainConnections, StopThread);
        }

        public static readonly NntpConnectionPool Instance = new NntpConnectionPool();

        bool stopped;
        Thread thread;

        /// <summary>
        /// Keyed by ConnectionID. GetServerEntry treats the indexer as returning null for an
        /// unknown key.
        /// </summary>
        Map<string, ServerEntry> serverMap = new Map<string, ServerEntry>();
        /// <summary>
        /// Copy-on-write: GetServerEntry replaces the list instead of changing it, so the
        /// maintenance thread, Exit and CloseOldConnections can enumerate it without holding the
        /// pool lock.
        /// </summary>
        volatile List<ServerEntry> serverList = new List<ServerEntry>();
        /// <summary>
        /// Start counts down from 0 (-1, -2, ...) and end counts up from 1 (2, 3, ...), so a
        /// position taken from the start always sorts before any taken from the end.
        /// </summary>
        int waitPositionStart;
        int waitPositionEnd = 1;

        DateTime remainingDownloadAge = DateTime.MinValue;

        TimeSpan timeoutCloseIdle = new TimeSpan(0, 15, 0);
        TimeSpan timeoutCreateConnection = new TimeSpan(0, 0, 60);
        /// <summary>
        /// Backoff after a network failure, indexed by ErrorRetries and clamped to the last value.
        /// </summary>
        TimeSpan[] delayOnNetworkError = new TimeSpan[] { new TimeSpan(0, 0, 5), new TimeSpan(0, 0, 10), new TimeSpan(0, 0, 20), new TimeSpan(0, 0, 30) };
        /// <summary>
        /// Longer backoff used when ErrorLogin is set, which covers login failures and
        /// download-limit errors.
        /// </summary>
        TimeSpan[] delayOnLoginError = new TimeSpan[] { new TimeSpan(0, 0, 5), new TimeSpan(0, 0, 10), new TimeSpan(0, 0, 20), new TimeSpan(0, 0, 40), new TimeSpan(0, 1, 0) };
        /// <summary>
        /// Minimum gap between two connection attempts to the same server.
        /// </summary>
        TimeSpan delayNextConnect = new TimeSpan(0, 0, 10);
        /// <summary>
        /// A request recorded by AskForConnection is honoured only for this long.
        /// </summary>
        TimeSpan timeoutAskConnection = new TimeSpan(0, 0, 60);
        /// <summary>
        /// Monitor that Notify pulses to wake the maintenance thread before its one-second timeout.
        /// </summary>
        object syncUpdated = new object();

        #region class Statistics

        public class Statistics {

            public int AllConnections;
            public int ActiveConnections;

        }

        #endregion

        #region class ThreadCloseConnection

        /// <summary>
        /// Closes clients on the thread pool, so callers holding an entry lock don't block on
        /// network shutdown. The work is queued as soon as it is constructed.
        /// </summary>
        class ThreadCloseConnection {

            public ThreadCloseConnection(NntpProtocol client, string closeInfo) {
                List<NntpProtocol> list = new List<NntpProtocol>();
                list.Add(client);
                Init(list, closeInfo);
            }

            public ThreadCloseConnection(List<NntpProtocol> clients, string closeInfo) {
                Init(clients, closeInfo);
            }

            private void Init(List<NntpProtocol> clients, string closeInfo) {
                this.clients = clients;
                this.closeInfo = closeInfo;
                ThreadPool.QueueUserWorkItem(Run);
            }

            List<NntpProtocol> clients;
            string closeInfo;

            void Run(object obj) {
                // Clients are closed one by one; a failure is logged and the remaining clients are
                // still closed.
                foreach (NntpProtocol client in clients)
                    try {
                        AppLog.Log("Closing nntp connection to " + client.GetServer().Name + " (" + closeInfo + ")");
                        client.Close();
                    }
                    catch (Exception e) {
                        AppLog.Log(e);
                    }
            }
        }

        #endregion

        #region class ThreadCreateConnection

        /// <summary>
        /// Builds one NntpProtocol on a dedicated thread. CreateNewConnections aborts it through
        /// Stop if it runs longer than timeoutCreateConnection.
        /// </summary>
        class ThreadCreateConnection {

            public ThreadCreateConnection(NntpConnectionPool pool, NewsServer server) {
                this.pool = pool;
                this.server = server;
                thread = ThreadUtil.StartThread("CreateNntpConnection", Run);
            }

            NntpConnectionPool pool;
            NewsServer server;
            Thread thread;
            volatile bool finished;
            DateTime started = DateTime.Now;

            public DateTime GetStarted() {
                return started;
            }

            /// <summary>
            /// Returns true when an abort was issued. It returns false once the connection has been
            /// constructed or if the abort threw, and CreateNewConnections then starts no new
            /// attempt in that cycle.
            /// </summary>
            public bool Stop() {
                if (!finished) {
                    try {
                        if (thread != null)
                            thread.Abort();
                        return true;
                    }
                    catch {
                        return false;
                    }
                }
                return false;
            }

            void Run() {
                try {
                    AppLog.Log("Creating new nntp connection to " + server.Name);
                    NntpProtocol client = new NntpProtocol(server);
                    // Set before AddConnection, so a late Stop returns false instead of aborting
                    // the thread while the connection is being registered.
                    finished = true;
                    pool.AddConnection(server, client);
                    AppLog.Log("Connected to " + server.Name);
                }
                catch (Exception e) {
                    AppLog.Log("Failed to connect to " + server.Name, e);
                    // An abort can only come from Stop, so it is recorded as a timeout in the
                    // entry's error state.
                    if (e is ThreadAbortException)
                        e = new Exception("Timeout while creating the connection.");
                    pool.SetConnectionFailure(server, e);
                }
            }
        }

        #endregion

        #region class ServerEntry

        /// <summary>
        /// All fields are read and written while holding a lock on the entry itself, and waiters in
        /// WaitForConnection wait on the same object.
        /// </summary>
        class ServerEntry {

            public NewsServer Server;
            public bool Exit;
            public bool AskForConnection;
            public DateTime LastConnect = DateTime.MinValue;

            public bool Error;
            public bool ErrorLogin;
            public int ErrorRetries;
            public DateTime ErrorLastAttempt;
            public Exception ErrorMessage;

            public ThreadCreateConnection ConnectionThread;
            public List<WaitEntry> WaitingList = new List<WaitEntry>();
            public List<ConnectionEntry> Connections = new List<ConnectionEntry>();
            public DateTime AskForConnectionTime = DateTime.Now;
            /// <summary>
            /// The maintenance thread stores the client it assigns to a particular waiter here; the
            /// waiter picks it up and removes the key.
            /// </summary>
            public Map<WaitEntry, NntpProtocol> ReturnConnections = new Map<WaitEntry, NntpProtocol>();

            /// <summary>
            /// True when the server has any connection at all, busy or idle.
            /// </summary>
            public bool IsActive() {
                return Connections.Count > 0;
            }
        }

        #endregion

        #region class ConnectionEntry

        /// <summary>
        /// Active means the connection is handed out. Close means it is dropped once it is released
        /// with no pipeline users left.
        /// </summary>
        class ConnectionEntry {
            public bool Close;
            public bool Active;
            public NntpProtocol Client;
            public DateTime Created = DateTime.Now;
            public DateTime LastUsed = DateTime.Now;
        }

        #endregion

        #region class WaitEntry

        class WaitEntry {
            public NntpClient.Priority Priority;
        }

        #endregion

        public NntpProtocol GetConnection(NewsServer server, NntpClient.Priority priority, int timeout, bool pipelining) {
            return WaitForConnection(server, priority, timeout, pipelining);
        }

        public void Init() { }

        /// <summary>
        /// The pipeline count is lowered first, so a shared connection becomes inactive only when
        /// its last pipelined user releases it. Notify then lets the maintenance thread pass it to
        /// a waiter.
        /// </summary>
        public void ReleaseConnection(NntpProtocol client, bool pipelining) {
            if (client.Closed) {
                RemoveConnection(client);
                return;
            }
            ServerEntry entry = GetServerEntry(client.GetServer());
            lock (entry) {
                if (pipelining)
                    client.RemovePipelineUser();
                foreach (ConnectionEntry c in entry.Connections) {
                    if (c.Client == client) {
                        // Connections flagged by a config change or an age limit are removed here.
                        // RemoveConnection locks the entry again, which Monitor allows on the same
                        // thread.
                        if (c.Close && c.Client.GetPipelineUsers() == 0)
                            RemoveConnection(client);
                        else if (c.Active) {
                            if (c.Client.GetPipelineUsers() == 0)
                                c.Active = false;
                            c.LastUsed = DateTime.Now;
                        }
                        break;
                    }
                }
            }
            Notify();
        }

        /// <summary>
        /// Connections are scanned in list order, and an idle one is taken. A busy one is shared
        /// only when pipelining and it has exactly one pipeline user: users=1 gives 1+1&lt;=2, so
        /// it is shared; users=2 is refused; users=0 means it is in use without pipelining.
        /// </summary>
        private NntpProtocol GetFreeConnection(NewsServer server, bool pipelining) {
            if (!Settings.EnablePipelining)
                pipelining = false;
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                if (entry.Exit)
                    return null;
                foreach (ConnectionEntry c in entry.Connections) {
                    if (c.Active) {
                        int pipelineUsers = c.Client.GetPipelineUsers();
                        if (pipelining && pipelineUsers >= 1 && pipelineUsers + 1 <= MaxPipeliningRequests) {
                            c.Client.AddPipelineUser();
                            c.LastUsed = DateTime.Now;
                            return c.Client;
                        }

                    }
                    else {
                        c.Active = true;
                        c.LastUsed = DateTime.Now;
                        if (pipelining)
                            c.Client.AddPipelineUser();
                        return c.Client;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Drops the client from its server's list and closes it in the background unless it is
        /// already closed.
        /// </summary>
        private void RemoveConnection(NntpProtocol client) {
            ServerEntry entry = GetServerEntry(client.GetServer());
            lock (entry) {
                for (int i = 0; i < entry.Connections.Count; i++) {
                    ConnectionEntry c = entry.Connections[i];
                    if (c.Client == client) {
                        entry.Connections.RemoveAt(i);
                        break;
                    }
                }
            }
            if (!client.Closed)
                new ThreadCloseConnection(client, "Removing connection");
        }

        /// <summary>
        /// Each call returns a fresh, lower value: -1, then -2, and so on.
        /// </summary>
        public int GetWaitListPositionStart() {
            lock (this)
                return --waitPositionStart;
        }

        public int GetWaitListPositionEnd() {
            lock (this)
                return ++waitPositionEnd;
        }

        public int GetCountConnections(NewsServer server) {
            ServerEntry entry = GetServerEntry(server);
            lock (entry)
                return entry.Connections.Count;
        }

        public int GetCountActive(NewsServer server) {
            int count = 0;
            ServerEntry entry = GetServerEntry(server);
            lock (entry)
                foreach (ConnectionEntry c in entry.Connections)
                    if (c.Active)
                        count++;
            return count;
        }

        /// <summary>
        /// Returns at once with a free connection if there is one. With no timeout, or no
        /// connection to the server at all, it only records a request and returns null. Otherwise
        /// it queues a waiter, High priority at the front, and waits on the entry, which releases
        /// the lock so the maintenance thread can assign a connection.
        /// </summary>
        private NntpProtocol WaitForConnection(NewsServer server, NntpClient.Priority priority, int timeout, bool pipelining) {
            NntpProtocol client = null;
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                client = GetFreeConnection(server, pipelining);
                if (client != null)
                    return client;

                if (timeout <= 0 || !entry.IsActive()) {
                    AskForConnection(server);
                    return null;
                }

                WaitEntry waitEntry = new WaitEntry();
                waitEntry.Priority = priority;
                if (priority == NntpClient.Priority.High)
                    entry.WaitingList.Insert(0, waitEntry);
                else
                    entry.WaitingList.Add(waitEntry);

                try {
                    DateTime end = DateTime.Now.AddMilliseconds(timeout);
                    while (true) {
                        // Example: with a 5000 ms timeout, after 4995 ms msTimeout is 5, which
                        // ends the wait.
                        int msTimeout = (int)end.Subtract(DateTime.Now).TotalMilliseconds;
                        if (msTimeout <= 10)
                            break;
                        // Waking the maintenance thread before each wait lets it assign an idle
                        // connection without waiting out its one-second timeout.
                        Notify();
                        Monitor.Wait(entry, msTimeout);
                        if (entry.ReturnConnections.ContainsKey(waitEntry) || entry.Exit)
                            break;
                    }

                }
                finally {
                    // The waiter may already have been taken off the list by
                    // GetFirstFromWaitingList; removing it again has no effect.
                    entry.WaitingList.Remove(waitEntry);
                    // Null when nothing was assigned before the timeout or Exit. The pipeline user
                    // is added here because NotifyIdleConnections only marks the connection
                    // Active.
                    if (client == null)
                        client = entry.ReturnConnections[waitEntry];
                    if (client != null) {
                        if (pipelining)
                            client.AddPipelineUser();
                    }
                    entry.ReturnConnections.Remove(waitEntry);
                }
            }
            Notify();
            return client;
        }

        /// <summary>
        /// The request makes CreateNewConnections open a connection even with nobody waiting, as
        /// long as it is younger than timeoutAskConnection.
        /// </summary>
        void AskForConnection(NewsServer server) {
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                entry.AskForConnection = true;
                entry.AskForConnectionTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Entries are shared by every server with the same ConnectionID, and the server object
        /// first seen is the one kept. A new entry is added by copying serverList, so enumerations
        /// already running are not disturbed.
        /// </summary>
        ServerEntry GetServerEntry(NewsServer server) {
            lock (this) {
                string id = server.ConnectionID;
                ServerEntry entry = serverMap[id];
                if (entry == null) {
                    entry = new ServerEntry();
                    entry.Server = server;
                    serverMap[id] = entry;

                    List<ServerEntry> newList = new List<ServerEntry>(serverList);
                    newList.Add(entry);
                    serverList = newList;
                }
                return entry;
            }
        }

        public Statistics GetStatistics(NewsServer server) {
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                Statistics s = new Statistics();
                s.AllConnections = 0;
                s.ActiveConnections = 0;
                foreach (ConnectionEntry c in entry.Connections) {
                    s.AllConnections++;
                    if (c.Active)
                        s.ActiveConnections++;
                }
                return s;
            }
        }

        /// <summary>
        /// Notifies the MaintainConnections thread
        /// that a change occured that may result in
        /// closing knowndead connections and
        /// creating new connections.
        /// </summary>
        void Notify() {
            lock (syncUpdated) {
                Monitor.PulseAll(syncUpdated);
            }
        }

        #region private stuff

        /// <summary>
        /// For each entry, under its lock: first idle connections go to waiters, then a new
        /// connection may be started, then idle ones are closed. Assigning first makes those
        /// connections Active before CreateNewConnections checks for idle ones. Exceptions are
        /// logged and the loop goes on.
        /// </summary>
        private void MaintainConnections() {
            Program.SetLanguage();
            while (!stopped) {
                try {
                    lock (syncUpdated) {
                        Monitor.Wait(syncUpdated, 1000);
                    }

                    foreach (ServerEntry entry in serverList) {
                        lock (entry) {
                            NotifyIdleConnections(entry);
                            CreateNewConnections(entry);
                            CloseUnusedConnections(entry);
                        }
                    }
                }
                catch (Exception e) {
                    AppLog.Log("ConnectionPool", e);
                }
            }
        }

        /// <summary>
        /// Interrupt wakes the thread from Monitor.Wait; the loop's catch logs the interrupt and
        /// then sees stopped.
        /// </summary>
        void StopThread(Thread thread) {
            stopped = true;
            thread.Interrupt();
        }

        /// <summary>
        /// Each idle connection goes to the highest-priority waiter. It is marked Active before the
        /// waiter wakes, so GetFreeConnection cannot hand it to anyone else.
        /// </summary>
        void NotifyIdleConnections(ServerEntry entry) {
            if (entry.WaitingList.Count == 0)
                return;

            foreach (ConnectionEntry c in entry.Connections) {
                if (!c.Active) {
                    WaitEntry w = GetFirstFromWaitingList(entry);
                    if (w == null) {
                        break;
                    }
                    c.Active = true;
                    entry.ReturnConnections[w] = c.Client;
                    Monitor.PulseAll(entry);
                }
            }
        }

        /// <summary>
        /// Checks in order and stops at the first that fails: no idle connection, no Exit, under
        /// the connection cap, demand from a waiter or a recent request, no creation already
        /// running (one over 60 s is aborted), error backoff over, and 10 s since the last attempt.
        /// </summary>
        void CreateNewConnections(ServerEntry entry) {
            foreach (ConnectionEntry c in entry.Connections) {
                if (!c.Active)
                    return;
            }

            if (entry.Exit)
                return;

            // Example: with MaxConnections at 4, up to 5 connections are opened.
            if (entry.Connections.Count >= Settings.MaxConnections + 1)
                return;

            // Flatrate servers that are not upload servers are held to two connections.
            if (entry.Server.Flatrate && !entry.Server.UploadServer && entry.Connections.Count >= 2)
                return;

            if (entry.WaitingList.Count == 0 && !AskedForConnection(entry))
                return;

            if (entry.ConnectionThread != null) {
                if (DateTime.Now - entry.ConnectionThread.GetStarted() > timeoutCreateConnection) {
                    bool success = entry.ConnectionThread.Stop();
                    entry.ConnectionThread = null;
                    if (!success)
                        return;
                }
                else
                    return;
            }

            if (entry.Error) {
                // Example: a login error with ErrorRetries 7 is clamped to index 4, giving a
                // one-minute wait; a first network error, with ErrorRetries 0, waits 5 seconds.
                TimeSpan[] delay = entry.ErrorLogin ? delayOnLoginError : delayOnNetworkError;
                int retries = entry.ErrorRetries;
                if (retries < 0)
                    retries = 0;
                else if (retries >= delay.Length)
                    retries = delay.Length - 1;

                TimeSpan timespan = delay[retries];
                if (DateTime.Now - entry.ErrorLastAttempt < timespan)
                    return;
            }

            if (DateTime.Now - entry.LastConnect < delayNextConnect)
                return;

            // This attempt answers the pending request.
            entry.AskForConnection = false;
            entry.LastConnect = DateTime.Now;
            entry.ConnectionThread = new ThreadCreateConnection(this, entry.Server);
        }

        bool AskedForConnection(ServerEntry entry) {
            if (!entry.AskForConnection)
                return false;

            if (DateTime.Now - entry.AskForConnectionTime > timeoutAskConnection)
                return false;

            return true;
        }

        /// <summary>
        /// Picks the entry with a strictly greater priority, so ties go to the earliest in the
        /// list. The choice depends on the numeric order of the Priority values, and the chosen
        /// entry is removed.
        /// </summary>
        WaitEntry GetFirstFromWaitingList(ServerEntry entry) {
            if (entry.WaitingList.Count == 0)
                return null;

            WaitEntry firstWaitEntry = null;
            NntpClient.Priority highestPrio = NntpClient.Priority.Low;
            foreach (WaitEntry e in entry.WaitingList) {
                if (firstWaitEntry == null || e.Priority > highestPrio) {
                    firstWaitEntry = e;
                    highestPrio = e.Priority;
                }
            }
            if (firstWaitEntry != null)
                entry.WaitingList.Remove(firstWaitEntry);
            return firstWaitEntry;
        }

        /// <summary>
        /// After RemoveAt the index steps back so the following connection is not skipped.
        /// </summary>
        void CloseUnusedConnections(ServerEntry entry) {
            for (int i = 0; i < entry.Connections.Count; i++) {
                ConnectionEntry c = entry.Connections[i];
                if (CheckCloseConnection(c)) {
                    entry.Connections.RemoveAt(i);
                    new ThreadCloseConnection(c.Client, "Idle connection");
                    i--;
                }
            }
        }

        /// <summary>
        /// Only connections that are not handed out and have been unused for over fifteen minutes
        /// are closed.
        /// </summary>
        bool CheckCloseConnection(ConnectionEntry con) {
            TimeSpan idleTime = DateTime.Now - con.LastUsed;
            if (!con.Active && idleTime > timeoutCloseIdle)
                return true;
            return false;
        }

        /// <summary>
        /// A new connection starts inactive so NotifyIdleConnections can hand it to a waiter.
        /// Success clears the error backoff and the creation thread.
        /// </summary>
        void AddConnection(NewsServer server, NntpProtocol client) {
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                ConnectionEntry cEntry = new ConnectionEntry();
                cEntry.Active = false;
                cEntry.Client = client;
                entry.Connections.Add(cEntry);
                entry.Error = false;
                entry.ErrorRetries = 0;
                entry.ConnectionThread = null;
            }
            Notify();
        }

        #endregion

        #region for configuration

        /// <summary>
        /// Setting Exit makes GetFreeConnection return null, stops new connections and wakes
        /// waiters, which then return null. Clients are closed synchronously while the entry is
        /// locked.
        /// </summary>
        public void Exit() {
            foreach (ServerEntry entry in serverList) {
                lock (entry) {
                    entry.Exit = true;
                    entry.AskForConnection = false;

                    foreach (ConnectionEntry c in entry.Connections) {
                        try {
                            c.Client.Close();
                        }
                        catch { }
                    }
                    entry.Connections.Clear();
                    entry.WaitingList.Clear();
                    Monitor.PulseAll(entry);
                }
            }
        }

        /// <summary>
        /// A server is included when any selected flag matches its type. The list is copied because
        /// idle connections are removed during the loop, while busy ones are only flagged and
        /// dropped on release.
        /// </summary>
        public void CloseOldConnections(TimeSpan maxAge, bool normalServers, bool flatrateServers, bool freezoneServers) {
            foreach (ServerEntry entry in serverList) {
                lock (entry) {
                    if (entry.Server.Flatrate && flatrateServers || entry.Server.UploadServer && freezoneServers || entry.Server.NormalServer && normalServers) {
                        foreach (ConnectionEntry c in new List<ConnectionEntry>(entry.Connections)) {
                            if (DateTime.Now - c.Created >= maxAge) {
                                if (c.Active)
                                    c.Close = true;
                                else {
                                    new ThreadCloseConnection(c.Client, "Connection time");
                                    entry.Connections.Remove(c);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes all connections and causes new connections to
        /// be created if wanted.
        /// </summary>
        private void UpdatedServerConfig(NewsServer server) {
            // Stops a pending creation, flags busy connections to close on release and closes idle
            // ones now. New connections follow from the next maintenance cycle when demand exists.
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                if (entry.ConnectionThread != null)
                    entry.ConnectionThread.Stop();

                List<ConnectionEntry> closing = new List<ConnectionEntry>();
                foreach (ConnectionEntry c in entry.Connections) {
                    if (c.Active)
                        c.Close = true;
                    else
                        closing.Add(c);
                }

                if (closing.Count > 0) {
                    foreach (ConnectionEntry c in closing) {
                        entry.Connections.Remove(c);
                        new ThreadCloseConnection(c.Client, "Updated config");
                    }
                }
            }
        }

        /// <summary>
        /// Applies the reset to every server known so far.
        /// </summary>
        public void UpdatedServerConfig() {
            foreach (ServerEntry entry in serverList)
                UpdatedServerConfig(entry.Server);
        }

        /// <summary>
        /// The first failure after a success sets ErrorRetries to 0, and each further consecutive
        /// failure raises it by one; AddConnection resets it.
        /// </summary>
        void SetConnectionFailure(NewsServer server, Exception error) {
            ServerEntry entry = GetServerEntry(server);
            lock (entry) {
                if (!entry.Error)
                    entry.ErrorRetries = 0;
                else
                    entry.ErrorRetries++;
                entry.Error = true;
                entry.ErrorMessage = error;
                entry.ErrorLastAttempt = DateTime.Now;

                entry.ErrorLogin = false;
                // Download-limit errors get the same longer backoff as failed logins.
                if (error is AppException && ((AppException)error).IsCode(ErrorCode.ErrLoginFailed))
                    entry.ErrorLogin = true;
                if (error is AppException && ((AppException)error).IsCode(ErrorCode.ErrDownloadLimit))
                    entry.ErrorLogin = true;

                // Clearing the thread lets CreateNewConnections try again once the backoff has
                // passed.
                entry.ConnectionThread = null;
            }
        }
        #endregion
    }

}
