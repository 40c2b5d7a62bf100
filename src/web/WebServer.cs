/*
 * Singleton that keeps the embedded HTTP server in line with the webserver settings. The
 * constructor wires the settings-changed event to a DelayedTask that calls Update, and runs that
 * task once. Update compares the enabled flag, network access and port with the running
 * WebServerThread, cancels it when any differ, and starts a new one when the server is enabled.
 * The thread registers servlets by path prefix, binds to loopback or all addresses, and moves to
 * the next port, saving it to the config, whenever binding fails. It then writes the port and
 * control code to webserver.dat and runs the server. Cancel and Run share a lock on the thread
 * object, so a cancel that arrives before startup stops the server from starting.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using NntpApp.nntp;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
    // -----------------------------------------------------------------
    // WebServer
    // -----------------------------------------------------------------
    public class WebServer
    {
        // Singleton instance
        public static readonly WebServer Instance = new WebServer();

        // Instance data
        private WebServerThread thread;
        /// <summary>
        /// Update is always called through this task, both at construction and on each settings
        /// change.
        /// </summary>
        private DelayedTask delayedUpdate;


        // -------------------------------------------------------------
        // WebServer
        // -------------------------------------------------------------
        private WebServer()
        {
            // Register event listeners
            delayedUpdate = new DelayedTask(250, () => Update());
            // Settings changes do not call Update directly. They go through the DelayedTask
            // created with 250.
            AppEvents.WebserverSettingsChanged += () => delayedUpdate.Run();

            // Update webserver settings
            delayedUpdate.Run();
        }

        // -------------------------------------------------------------
        // init
        // -------------------------------------------------------------
        public void Init()
        {
            // NOP
        }

        // -------------------------------------------------------------
        // Update
        // -------------------------------------------------------------
        private void Update()
        {
            // Read config
            bool enableWebserver = AppConfig.Instance.GetWebserverEnabled();
            // All three settings are read once, so the stop and start decisions below see the same
            // values.
            bool allowAccessFromNetwork = AppConfig.Instance.GetWebserverNetwork();
            int port = AppConfig.Instance.GetWebserverPort();

            // Stop?
            if (thread != null) {
                // Any difference in the enabled flag, network access or port cancels the current
                // thread. If the server is still enabled, a new thread is created below in the
                // same call.
                if (!enableWebserver || thread.AllowNetworkAccess != allowAccessFromNetwork || thread.Port != port) {
                    thread.Cancel();
                    thread = null;
                }
            }

            // Start
            if (thread == null) {
                if (enableWebserver) {
                    // Run and StopServer are both handed to ThreadUtil with the thread name
                    // "WebServer".
                    thread = new WebServerThread(allowAccessFromNetwork, port);
                    ThreadUtil.StartThread("WebServer", thread.Run, thread.StopServer);
                }
            }
        }

        // -------------------------------------------------------------
        // WriteInfoFile
        // -------------------------------------------------------------
        private static void WriteInfoFile(int port, ControlServlet controlServlet)
        {
            // Any failure while building or writing the info file is logged or ignored, never
            // thrown, so server startup continues.
            try {
                StringBuilder sb = new StringBuilder();
                // The file content is the port, a tab, and the control servlet's magic code,
                // written in ASCII.
                sb.Append(port);
                sb.Append("\t");
                sb.Append(controlServlet.GetMagicCode());

                String filename = Path.Combine(Program.CfgPath, "webserver.dat");
                try {
                    // The old file is deleted first. Failures in this step and in the write below
                    // are silently ignored.
                    if (File.Exists(filename)) {
                        File.Delete(filename);
                    }
                }
                catch {
                }
                try {
                    File.WriteAllText(filename, sb.ToString(), Encoding.ASCII);
                }
                catch {
                }
            }
            catch (Exception exp) {
                AppLog.Log(exp);
            }
        }

        // --------------------------------------------------------------
        // WebServerThread
        // --------------------------------------------------------------
        private class WebServerThread
        {
            // Settings
            public bool AllowNetworkAccess;
            /// <summary>
            /// Port is not read-only because Run moves it to the next number when binding fails.
            /// </summary>
            public int Port;

            // Instance data
            private HttpServer server;
            /// <summary>
            /// Guarded by lock(this). Once set, Run returns at its next check.
            /// </summary>
            private bool cancel;

            // ----------------------------------------------------------
            // WebServerThread
            // ----------------------------------------------------------
            public WebServerThread(bool allowNetworkAccess, int port)
            {
                AllowNetworkAccess = allowNetworkAccess;
                Port = port;
            }

            // ----------------------------------------------------------
            // cancel
            // ----------------------------------------------------------
            public void Cancel()
            {
                try {
                    lock (this) {
                        // Setting the flag and cancelling the server under one lock means Run
                        // either sees the flag before creating the server, or has already stored a
                        // server here to cancel.
                        this.cancel = true;
                        if (this.server != null) {
                            this.server.Cancel();
                            // Cleared so the server is cancelled only once.
                            this.server = null;
                        }
                    }
                }
                catch (System.Exception exp) {
                    AppLog.Log(exp);
                }
            }

            // ----------------------------------------------------------
            // run
            // ----------------------------------------------------------
            public void Run()
            {
                // Create control servlet
                ControlServlet controlServlet = new ControlServlet();

                // The cancel check and the server creation happen under the same lock as Cancel,
                // so a cancel cannot slip in between them.
                lock (this) {
                    if (cancel) {
                        return;
                    }

                    // Create webserver and servlets
                    server = new HttpServer();
                    server.AddServlet("/res/", new ResourceServlet());
                    server.AddServlet("/t/", ThumbnailServlet.Instance);
                    server.AddServlet("/redirect/", new RedirectServlet());
                    server.AddServlet("/link/", new LinkServlet());
                    server.AddServlet("/view/", new ViewServlet());
                    server.AddServlet("/ctl/", controlServlet);
                    server.AddServlet("/imgrss", new ImageRssServlet());
                    // Registered last, after all the more specific prefixes.
                    server.AddServlet("/", new ZalraDorServlet());
                }

                // Entry: Bind the port
                IPAddress bindAddress = !this.AllowNetworkAccess ? IPAddress.Loopback : IPAddress.Any;
                // Retries until a bind succeeds or the thread is cancelled. There is no upper
                // limit on the number of ports tried.
                for (;;) {
                    lock (this) {
                        if (cancel) {
                            return;
                        }
                    }
                    try {
                        server.Bind(bindAddress, Port);
                    }
                    catch (Exception exp) {
                        AppLog.Log(exp);
                        Thread.Sleep(250);
                        // For example, if 8080 is busy, 8081 is tried next after 250 ms and saved
                        // as the configured port.
                        Port++;
                        AppConfig.Instance.SetWebserverPort(Port);
                        // Retry with incremented port
                        continue;
                    }
                    break;
                }

                // Info file
                WebServer.WriteInfoFile(Port, controlServlet);

                // Entry: Run the webserver
                try {
                    // Blocks while the server runs. An exception is logged, and the thread then
                    // ends.
                    server.Run();
                }
                catch (Exception exp) {
                    AppLog.Log(exp);
                }
            }

            // ----------------------------------------------------------
            // StopServer
            // ----------------------------------------------------------
            public void StopServer(Thread thread)
            {
                // The thread argument is not used. This method only stops a server that exists.
                if (server != null) {
                    server.Stop();
                }
            }
        }
    }
}
