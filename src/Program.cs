/*
 * Holds process-wide permission flags and application lifecycle helpers. RunWebGUI blocks the
 * calling thread until DoExit sets the exit flag under the shared lock and wakes it. The class
 * also rebuilds the raw command-line argument text, logs unhandled exceptions, and applies
 * Settings.Language to thread cultures. On Windows, CreateMutex and ReleaseMutex use a named mutex
 * to detect whether another instance already holds it.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using NntpApp.nntp;
using NntpApp.nntp.server;

namespace NntpApp
{
    public static class Program
    {
    	private static string appPath = String.Empty;
    	public static string AppPath  { get { return appPath; } set { appPath = value; } }
        
    	private static string cfgPath = String.Empty;
    	public static string CfgPath { get { return cfgPath; } set { cfgPath = value; } }
    	
    	/// <summary>
    	/// Read and written only while holding syncExit, so a DoExit call cannot slip in between
    	/// RunWebGUI's check and its wait.
    	/// </summary>
    	private static volatile bool doExit = false;
    	private static object syncExit = new object();
    	
    	private static bool renameAllowed = false;
    	/// <summary>
    	/// An admin always gets true here, whatever the stored flag says; the setter changes only
    	/// the stored flag.
    	/// </summary>
    	public static bool RenameAllowed { get { return renameAllowed || IsAdmin; } set { renameAllowed = value; } }
    	
    	private static bool uploadAllowed = true;
    	/// <summary>
    	/// True for a full or freezone admin even after uploads are switched off.
    	/// </summary>
    	public static bool UploadAllowed { get { return uploadAllowed || IsAdmin || IsFreezoneAdmin; } set { uploadAllowed = value; } }
    	
    	public static bool IsAdmin = false;
    	public static bool IsChatAdmin = false;
    	public static bool IsFreezoneAdmin = false;
    	
    	private static System.Threading.Mutex mutex = null;

        
        #region run
        
        public static void RunWebGUI()
        {
            while (true)
            {
            	lock (syncExit)
            	{
            		if (doExit)
            			break;
            		// The one-second timeout makes the loop recheck the flag even if no pulse
            		// arrives.
            		Monitor.Wait(syncExit, 1000);
            	}
            }
        }
        
        /// <summary>
        /// With two or more arguments, the text after ".exe" is taken from the raw command line so
        /// that the original quoting and spacing survive. For example, "C:\app\x.exe" "a b" c
        /// becomes "a b" c. Without ".exe" in the raw command line, the arguments are joined with
        /// single spaces.
        /// </summary>
        public static string GetCommandLineParam(string[] arg)
    	{
    		if (arg == null)
    			return String.Empty;
			if (arg.Length == 0)
    			return String.Empty;
    		if (arg.Length == 1)
    			return arg[0];
    		
    		
    		string cmd = Environment.CommandLine;
    		string lcmd = cmd.ToLower();
    		// The lowercased copy is used only to find the position, and the substring is then cut
    		// from the original text.
    		int idx = lcmd.IndexOf(".exe");
			if (idx != -1)
			{
				cmd = cmd.Substring(idx + ".exe".Length);
				// Drops the closing quote of a quoted executable path.
				if (cmd.StartsWith("\""))
					cmd = cmd.Substring(1);
				return cmd.Trim();
			}
			
			return util.StringUtil.Join(arg, " ");
    	}
        
        public static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
        	// Logging failures are swallowed so the handler itself never throws.
        	try
        	{
        		AppLog.Log("Unhandled thread exception", e.Exception);
        	}
        	catch {}
		}
        
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
        	try
        	{
				// ExceptionObject need not be an Exception, so other objects are logged as text.
				if (e.ExceptionObject is Exception)
					AppLog.Log("Unhandled domain exception", (Exception)e.ExceptionObject);
				else
					AppLog.Log("Unhandled domain exception: " + e);
        	}
        	catch {}
		}
        public static void SetLanguage()
        {
        	SetLanguage(Thread.CurrentThread);
        }

        /// <summary>
        /// An invalid culture name throws, is logged, and leaves the thread's cultures unchanged.
        /// </summary>
        public static void SetLanguage(Thread thread)
        {
        	try
        	{
				CultureInfo info = new CultureInfo(Settings.Language);
                thread.CurrentUICulture = info;
                thread.CurrentCulture = info;
        	}
        	catch (Exception e)
        	{
        		AppLog.Log(e);
        	}
        }
        
		/// <summary>
		/// All three flags are false unless an account is configured. "admin" grants all three;
		/// "chat_admin" sets only IsChatAdmin; any other mode clears all three.
		/// </summary>
		public static void SetAdminPermissions(string mode)
		{
			bool configured = AppConfig.Instance.IsAccountConfigured;
			IsAdmin = configured && mode == "admin";
			IsChatAdmin = configured && (mode == "admin" || mode == "chat_admin");
			IsFreezoneAdmin = configured && (mode == "admin" || mode == "freezone_admin");
		}
        #endregion
        #region exit
        
        public static void DoExit()
        {
            lock (syncExit) 
            {
		        doExit = true;
		        Monitor.PulseAll(syncExit);
            }
        }
        
        #endregion
        #region mutex
        
        /// <summary>
        /// Returns true when this process may proceed. On Windows that means this call created the
        /// initially owned named mutex. Without platform info, off Windows, or on any failure, it
        /// also returns true.
        /// </summary>
        public static bool CreateMutex()
        {
        	try
        	{
        		if (NntpApp.util.PlatformSpecific.Instance == null)
        			return true;
        		if (!NntpApp.util.PlatformSpecific.Instance.IsWindows)
        			return true;
        		bool created;
        		mutex = new Mutex(true , Partner.Instance.GetAppNameLink(), out created);
        		return created;
        	}
        	catch (Exception e)
        	{
        		AppLog.Log(e);
        		return true;
        	}
        }
        
        public static void ReleaseMutex()
        {
        	try
        	{
        		if (NntpApp.util.PlatformSpecific.Instance == null)
        			return;
        		if (!NntpApp.util.PlatformSpecific.Instance.IsWindows)
        			return;
        		if (mutex != null)
        		{
	        		// Releasing from a thread that does not own the mutex throws; that is logged,
	        		// and the field is still cleared.
	        		try { mutex.ReleaseMutex(); }
	        		catch (Exception e) { AppLog.Log(e); }
	        		mutex = null;
        		}
        	}
        	catch (Exception e)
        	{
        		AppLog.Log(e);
        	}
        }
        #endregion
    }
}
