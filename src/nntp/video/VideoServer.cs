/*
 * Runs one local HTTP server on a background thread to serve video and file streams. Start sets
 * the state to Starting, launches Run and waits up to half a second on the instance monitor. Run
 * binds to loopback on the first free port from 42000 to 42005, then sets Running or Failed.
 * SetState pulses the waiters so that Start and GetPort wake early.
 */
using System;
using NntpApp.util.httpd;
using System.Net;
using NntpApp.util;
using System.Threading;

namespace NntpApp.nntp.video
{
	public class VideoServer
	{
        private VideoServer() { }
        public static readonly VideoServer Instance = new VideoServer();
        private const int PortRangeStart = 42000;
        private const int PortRangeEnd = 42005;

        HttpServer server;
        StateEnum state;
        int port = PortRangeStart;
        public Exception Error;

        public event StateChangedHandler StateChanged;
        public delegate void StateChangedHandler();

        public enum StateEnum { NotRunning, Starting, Failed, Running }; 
		
        public StateEnum State
        {
            get
            {
                lock (this)
                {
                    return state;
                }
            }
        }

        public bool Start()
        {
            lock (this)
            {
                // Only a stopped or failed server starts again; in other states the call just
                // reports whether it is running.
                if (state == StateEnum.NotRunning || state == StateEnum.Failed)
                {
                    SetState(StateEnum.Starting);
                    ThreadUtil.StartThread("VideoServer", Run, StopThread);                    
                    // Wait releases the lock so Run can call SetState. If binding takes longer
                    // than 500 ms, Start returns false while the state is still Starting.
                    Monitor.Wait(this, 500);
                }

                return state == StateEnum.Running;
            }
        }

        public string GetURL()
        {
            return "http://localhost:" + GetPort() + "/stream";
        }

        public int GetPort()
        {
            lock (this)
            {
                // While starting, this waits up to one second, then returns the current port even
                // if binding is still going on.
                if (state == StateEnum.Starting) Monitor.Wait(this, 1000);
                return port;
            }
        }

		private void Run()
		{
            try
        {
            server = new HttpServer();
            server.AddServlet("/stream", VideoServlet.Instance);
            server.AddServlet("/file", nntp.audio.FileStreamServlet.Instance);

            bool success = false;

            port = PortRangeStart;
            while (port <= PortRangeEnd)
            {
                try
                {
                    server.Bind(IPAddress.Loopback, port);
                    success = true;
                    break;
                }
                catch (Exception x)
                {
                    // Each failed bind stores its exception, so after all six ports fail, Error
                    // holds the last one.
                    Error = x;
                }
                port++;
            }

            if (success)
            {
                SetState(StateEnum.Running);
                server.Run();
            }
            else
            {
                SetState(StateEnum.Failed);
            }
       }
       catch (Exception x)
       {
           lock(this)
           {
               Error = x;
               SetState(StateEnum.Failed);
           }          
       }        
		}

        private void StopThread(Thread thread)
        {
            if (server != null) server.Stop();
        }

        private void SetState(StateEnum state)
        {
            lock (this)
            {
                if (this.state != state)
                {
                    this.state = state;
                    Monitor.PulseAll(this);
                    if (StateChanged != null) StateChanged();
                }
            }
        }

	    
	}
}
